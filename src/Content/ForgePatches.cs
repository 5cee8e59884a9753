/*
 * Connects game methods to Forge and ForgeYield through Harmony patches. Postfixes replace upgrade
 * costs and station levels when Forge supplies a value, scale swing stamina, and extend tooltips.
 * Prefix and finalizer pairs wrap the damage RPCs of rocks, vein rocks, destructibles, trunks and
 * logs: each prefix opens a ForgeYield scope and its finalizer closes it. The drop-list postfix
 * hands every generated list to ForgeYield.Apply. Most hooks catch exceptions and pass them to
 * ForgeYield.Report with a label, so the failure is logged instead of reaching the patched game
 * method.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>Hooks for the forge tools and the vanilla pickaxe: upgrade costs,
    /// station levels, swing stamina, shattering, the felling axe's sweep, yield
    /// and tooltips.</summary>
    [HarmonyPatch]
    internal static class ForgePatches
    {
        /// <summary>
        /// Only qualities above 1 are considered, so first-level crafting costs always keep the
        /// vanilla amount; above that, Forge.TryCost decides whether to replace it.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount)), HarmonyPostfix]
        private static void UpgradeCost(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            if (qualityLevel > 1 && Forge.TryCost(__instance, qualityLevel, out var amount))
                __result = amount;
        }

        /// <summary>
        /// Unlike the cost hook, this one consults Forge at every quality, including the first.
        /// </summary>
        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel)), HarmonyPostfix]
        private static void StationLevel(Recipe __instance, int quality, ref int __result)
        {
            if (Forge.TryStation(__instance, quality, out var level))
                __result = level;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina)), HarmonyPostfix]
        private static void SwingStamina(Attack __instance, ref float __result)
        {
            try
            {
                var weapon = __instance?.m_weapon;
                // Forge is only asked when the swing costs stamina, so a zero-cost attack stays at
                // zero.
                var tool = __result > 0f ? Forge.Find(weapon) : null;
                // The saving is a fraction of the cost: for example, a 20-point swing with
                // StaminaSave of 0.25 drops to 20 × 0.75 = 15.
                if (tool is not null) __result *= 1f - tool.StaminaSave(weapon.m_quality);
            }
            catch (Exception e) { ForgeYield.Report("Ausdauer", e); }
        }

        /// <summary>
        /// A postfix, so shattering runs after the vanilla damage has been applied to the vein.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage)), HarmonyPostfix]
        private static void Shatter(MineRock5 __instance, HitData hit)
        {
            try { ForgeYield.Shatter(__instance, hit); }
            catch (Exception e) { ForgeYield.Report("Zertrümmern", e); }
        }

        /// <summary>
        /// A prefix, so the sweep over nearby trees runs before the struck tree handles its own
        /// damage.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage)), HarmonyPrefix]
        private static void AxeSweep(TreeBase __instance, HitData hit)
        {
            try { ForgeYield.FellNearbyTrees(__instance, hit); }
            catch (Exception e) { ForgeYield.Report("Baum-AOE", e); }
        }

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.CheckSupport)), HarmonyPrefix]
        private static bool SupportOnce(MineRock5 __instance)
        {
            // Returning false skips the vanilla support check. On an exception it returns true, so
            // the vanilla check still runs.
            try { return ForgeYield.AllowSupportCheck(__instance); }
            catch (Exception e) { ForgeYield.Report("Halt-Prüfung", e); return true; }
        }

        /// <summary>
        /// Falls back to half a metre above the target when there is no hit or its point is the
        /// zero vector.
        /// </summary>
        private static Vector3 Point(HitData hit, Component target) =>
            hit is null || hit.m_point == Vector3.zero ? target.transform.position + Vector3.up * 0.5f : hit.m_point;

        /// <summary>
        /// The scope from Enter travels in __state to the matching finalizer. A finalizer runs even
        /// if the RPC throws, so every Enter here is paired with an Exit.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage)), HarmonyPrefix]
        private static void VeinStart(MineRock5 __instance, HitData hit, out ForgeYield.Scope __state) =>
            __state = ForgeYield.Enter(__instance.m_nview, hit, Point(hit, __instance), ForgeYield.Target.Rock, null);

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage)), HarmonyFinalizer]
        private static void VeinEnd(ForgeYield.Scope __state) => ForgeYield.Exit(__state);

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit)), HarmonyPrefix]
        private static void RockStart(MineRock __instance, HitData hit, out ForgeYield.Scope __state) =>
            __state = ForgeYield.Enter(__instance.m_nview, hit, Point(hit, __instance), ForgeYield.Target.Rock, null);

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit)), HarmonyFinalizer]
        private static void RockEnd(ForgeYield.Scope __state) => ForgeYield.Exit(__state);

        /// <summary>
        /// Destructibles always use their own position rather than the hit point, and they are the
        /// only targets passed to Enter as the last argument.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage)), HarmonyPrefix]
        private static void DestructibleStart(Destructible __instance, HitData hit, out ForgeYield.Scope __state) =>
            __state = ForgeYield.Enter(__instance.m_nview, hit, __instance.transform.position + Vector3.up * 0.5f, ForgeYield.Target.Destructible, __instance);

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage)), HarmonyFinalizer]
        private static void DestructibleEnd(ForgeYield.Scope __state) => ForgeYield.Exit(__state);

        /// <summary>
        /// Standing trunks and fallen logs both enter with Target.Tree.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage)), HarmonyPrefix]
        private static void TrunkStart(TreeBase __instance, HitData hit, out ForgeYield.Scope __state) =>
            __state = ForgeYield.Enter(__instance.m_nview, hit, __instance.transform.position + Vector3.up * 0.5f, ForgeYield.Target.Tree, null);

        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage)), HarmonyFinalizer]
        private static void TrunkEnd(ForgeYield.Scope __state) => ForgeYield.Exit(__state);

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.RPC_Damage)), HarmonyPrefix]
        private static void LogStart(TreeLog __instance, HitData hit, out ForgeYield.Scope __state) =>
            __state = ForgeYield.Enter(__instance.m_nview, hit, __instance.transform.position + Vector3.up * 0.5f, ForgeYield.Target.Tree, null);

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.RPC_Damage)), HarmonyFinalizer]
        private static void LogEnd(ForgeYield.Scope __state) => ForgeYield.Exit(__state);

        /// <summary>
        /// The empty type array selects the parameterless GetDropList overload.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { }), HarmonyPostfix]
        private static void Bonus(List<GameObject> __result)
        {
            try { ForgeYield.Apply(__result); }
            catch (Exception e) { ForgeYield.Report("Ertrag", e); }
        }

        /// <summary>
        /// The six-type array picks the static GetTooltip overload with these parameters.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }),
         HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, bool appending, ref string __result)
        {
            try
            {
                // Nothing is added while appending or when there is no text. Forge tools get
                // Forge's tooltip and return early, so the vanilla pickaxe line is never added to
                // them.
                var tool = !appending && __result is not null ? Forge.Find(item) : null;
                if (tool is not null)
                {
                    __result += Forge.Tooltip(tool, qualityLevel, crafting);
                    return;
                }

                // Vanilla pickaxes show how far they shatter nearby vein pieces.
                if (appending || __result is null
                    || item?.m_shared is not { m_skillType: Skills.SkillType.Pickaxes } shared
                    || shared.m_damages.m_pickaxe <= 0f) return;

                // The shatter line is added only when the distance is positive. It is written with
                // two decimals and the invariant culture, so it always uses a dot as the decimal
                // point.
                var shatter = Forge.VanillaPickaxeShatter(qualityLevel);
                if (shatter > 0f)
                    __result += "\n\n$km_forge_vanilla_shatter: <color=orange>"
                              + shatter.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m</color>";
            }
            catch (Exception e) { ForgeYield.Report("Tooltip", e); }
        }
    }
}
