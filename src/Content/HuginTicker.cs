using System;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Hugin's watch: checks the local player every two seconds.
    /// </summary>
    internal sealed class HuginTicker : MonoBehaviour
    {
        private void Start()
        {
            // First check two seconds after Start, then one every two seconds.
            InvokeRepeating(nameof(Tick), Hugin.Interval, Hugin.Interval);
        }

        private void Tick()
        {
            // An exception from Hugin.Check is caught so it does not escape the invoked method.
            try
            {
                Hugin.Check(Player.m_localPlayer);
            }
            catch (Exception ex)
            {
                Hugin.LogOnce(ex);
            }
        }
    }
}
