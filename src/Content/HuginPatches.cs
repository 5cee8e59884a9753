/*
 * Two Harmony postfixes let game events trigger Hugin's tips. One fires after the local player
 * successfully consumes one of the family's drinks, and the other after the local player opens a
 * trader whose object name starts with "Hildir". Each one catches its own exceptions and hands
 * them to Hugin.LogOnce, so an error never reaches the patched game method.
 */
using System;
using HarmonyLib;

namespace Elvatec.Content
{
    /// <summary>
    /// The two triggers that only events announce, as postfixes: a drink is consumed,
    /// Hildir's shop is opened.
    /// </summary>
    [HarmonyPatch]
    internal static class HuginPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        [HarmonyPostfix]
        private static void AfterDrink(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                // __result is the return value of ConsumeItem, so a failed consume shows no tip.
                if (__result && __instance != null && __instance == Player.m_localPlayer
                    && Hugin.IsFamilyDrink(item))
                {
                    Hugin.Show(Hugin.Keys.Drinks);
                }
            }
            catch (Exception ex)
            {
                Hugin.LogOnce(ex);
            }
        }

        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        [HarmonyPostfix]
        private static void AfterShopOpened(Trader __instance, Humanoid character, bool hold)
        {
            try
            {
                // A held interaction is skipped. The name check is case-sensitive and matches any
                // name that begins with Hildir.
                if (!hold && __instance != null && character != null
                    && character == Player.m_localPlayer
                    && __instance.name.StartsWith("Hildir", StringComparison.Ordinal))
                {
                    Hugin.Show(Hugin.Keys.Hildir);
                }
            }
            catch (Exception ex)
            {
                Hugin.LogOnce(ex);
            }
        }
    }
}
