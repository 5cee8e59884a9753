using System;
using HarmonyLib;

namespace Elvatec.Content
{
    /// <summary>
    /// Nach jedem Feuer-Tick die Ankunft probieren, sofern aktiviert — kein eigener Timer.
    /// </summary>
    [HarmonyPatch]
    internal static class GuestPatches
    {
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        [HarmonyPostfix]
        private static void EveningGuest(Fireplace __instance)
        {
            try
            {
                // Runs on every fire update of every fireplace, so TryArrive carries the arrival
                // rules and AutoArrive switches the whole hook off.
                if (Guest.AutoArrive) Guest.TryArrive(__instance);
            }
            catch (Exception ex) { Guest.Report("Ankunft", ex); }
        }
    }
}
