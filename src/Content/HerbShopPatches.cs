/*
 * Harmony postfix that adds herb offers to the list a trader returns from GetAvailableItems. It
 * does so only for the herb trader prefab, only while its herbalist visitor is waiting and only
 * when a local player exists.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content
{
    [HarmonyPatch]
    internal static class HerbShopPatches
    {
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        [HarmonyPostfix]
        private static void AddShopStock(Trader __instance, List<Trader.TradeItem> __result)
        {
            // The clone suffix is stripped before the name is compared with the prefab id.
            if (__result == null || !Player.m_localPlayer || __instance.name.Replace("(Clone)", string.Empty).Trim() != HerbTrade.PrefabId)
            {
                return;
            }

            GuestVisitor visitor = __instance.GetComponent<GuestVisitor>();
            if (!visitor || !visitor.Herbalist || visitor.State != GuestVisitor.Waiting)
            {
                return;
            }

            foreach (Trader.TradeItem offer in HerbTrade.ShopStock(Player.m_localPlayer, visitor.Tier, visitor.PriceSeed))
            {
                // Skips offers whose buy key the player already holds or that the list already
                // contains.
                if (!Player.m_localPlayer.HaveUniqueKey(offer.m_buyKey) &&
                    __result.TrueForAll(existing => existing.m_buyKey != offer.m_buyKey))
                {
                    __result.Add(offer);
                }
            }
        }
    }
}
