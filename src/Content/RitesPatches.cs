/*
 * Forwards game events into Rites through Harmony patches: item use on traders, fireplaces,
 * pickables and plants, a plant's age, the hostility check, incoming damage, finished consumption
 * and game start. Each patch wraps its call in try/catch and hands any exception to Rites.Report
 * under a short label. On failure, a prefix returns true, so the game's own method runs as if
 * nothing had been patched. A plant's age is raised by a float kept on its ZDO under
 * Rites.GrowthBonusKey.
 */
using System;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Harmony-Einstiege für die Rituale: Kopfgeld beim Händler, Gabe am Feuer,
    /// Knochenmehl an Pflanzen, Tarnung vor Feinden und der Verzehr. Die Logik liegt in Rites;
    /// jeder Fehler wird gemeldet und lässt das Spiel weiterlaufen.
    /// </summary>
    [HarmonyPatch]
    internal static class RitesPatches
    {
        [HarmonyPatch(typeof(Trader), nameof(Trader.UseItem))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool Bounty(Trader __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // TryBounty's answer is the prefix's answer: false skips the original
                // Trader.UseItem, and __result then stands as that method's return value.
                return Rites.TryBounty(__instance, user, item, ref __result);
            }
            catch (Exception e)
            {
                Rites.Report("Kopfgeld", e);
                // Returning true after an exception lets the original UseItem run, so the trader
                // keeps its normal behaviour.
                return true;
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void RegisterRpc()
        {
            try
            {
                // As a postfix, this runs only after Game.Start has finished.
                Rites.RegisterRpc();
            }
            catch (Exception e)
            {
                Rites.Report("RPC", e);
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
        [HarmonyPrefix]
        private static bool Offer(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                return Rites.TryOffer(__instance, user, item, ref __result);
            }
            catch (Exception e)
            {
                Rites.Report("Gabe", e);
                return true;
            }
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.UseItem))]
        [HarmonyPrefix]
        private static bool Fertilize(Pickable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                return Rites.TryFertilize(__instance, user, item, ref __result);
            }
            catch (Exception e)
            {
                Rites.Report("Knochenmehl", e);
                return true;
            }
        }

        /// <summary>Der gepflanzte Samen entscheidet mit <see cref="Plant.TimeSincePlanted"/>:
        /// jede Sekunde Knochenmehl ist eine Sekunde älter.</summary>
        [HarmonyPatch(typeof(Plant), nameof(Plant.TimeSincePlanted))]
        [HarmonyPostfix]
        private static void IncludeBoneMealGrowth(Plant __instance, ref double __result)
        {
            try
            {
                // Unity's bool conversion also treats a destroyed plant as missing, so view stays
                // null for it.
                ZNetView view = __instance ? __instance.m_nview : null;
                if (view && view.IsValid())
                {
                    // Math.Max ignores negative stored values, so the bonus can only make the
                    // plant older. For example, 100 s since planting plus a stored 30 gives 130 s.
                    // A plant without the key reads 0 and is unchanged.
                    __result += Math.Max(0f, view.GetZDO().GetFloat(Rites.GrowthBonusKey));
                }
            }
            catch (Exception e)
            {
                Rites.Report("Knochenmehl-Wachstum", e);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool AcceleratePlantGrowth(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                // The result is inverted: when TryAccelerateGrowth reports it used the item on the
                // hovered object, the prefix returns false and the original Humanoid.UseItem is
                // skipped.
                return !Rites.TryAccelerateGrowth(__instance.GetHoverObject(), __instance, item);
            }
            catch (Exception e)
            {
                Rites.Report("Knochenmehl-Wachstum", e);
                return true;
            }
        }

        // ------------------------------------------------------------------ Tarnung

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        [HarmonyPostfix]
        private static void Disguise(Character a, Character b, ref bool __result)
        {
            // Only an existing hostility can be lifted: the check stops unless a non-player a
            // currently counts a player b as an enemy.
            if (!__result || !b || !b.IsPlayer() || !a || a.IsPlayer())
            {
                return;
            }

            try
            {
                if (Rites.Fooled(a, b))
                {
                    // __result is only ever set to false here, never to true.
                    __result = false;
                }
            }
            catch (Exception e)
            {
                Rites.Report("Tarnung", e);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void EndDisguise(Character __instance, HitData hit)
        {
            try
            {
                // A void prefix, so Character.Damage always runs afterwards; Struck sees the hit
                // before it is applied.
                Rites.Struck(__instance, hit);
            }
            catch (Exception e)
            {
                Rites.Report("Treffer", e);
            }
        }

        // ------------------------------------------------------------------ Verzehr

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        [HarmonyPostfix]
        private static void Consumed(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                // Only successful consumption of an item with a drop prefab counts. The ?. and
                // Unity's bool check cover a null item and a missing prefab.
                if (__result && item?.m_dropPrefab)
                {
                    // The prefab name is passed, not the item.
                    Rites.Consumed(__instance, item.m_dropPrefab.name);
                }
            }
            catch (Exception e)
            {
                Rites.Report("Verzehr", e);
            }
        }
    }
}
