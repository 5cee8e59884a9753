using System.Collections;

namespace Elvatec.Dev
{
    // Die ältere Fassung von Run (vier Prüfungen); gebaut wird die neuere in WorldTestGuest.Run.cs.
    internal static partial class WorldTestGuest
    {
        /// <summary>Runs the guest's checks.</summary>
        public static IEnumerator Run(Player player)
        {
            CheckPrefab();
            CheckTexts();
            CheckClock();
            CheckChance();
            yield break;
        }
    }
}
