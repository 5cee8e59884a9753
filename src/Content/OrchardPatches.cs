/*
 * Harmony prefixes and postfixes on game classes that change behaviour only for objects carrying
 * an OrchardTree, and let every other object run the original code by returning true. While a tree
 * is young (IsMature false), it spawns no log, drops nothing and shows a "young" hover line.
 * Damage to its Destructible is passed on to its TreeBase. Plant.Grow marks trees grown from
 * saplings as planted. Errors fall back to the original method and are logged once through Report.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>Verhalten der Obstbäume: kein eigenes Destructible.Awake, Schaden geht an den
    /// TreeBase, junge Bäume geben weder Stamm noch Drops, und der Hovertext zeigt, ob und
    /// womit der Baum gefällt werden kann.</summary>
    [HarmonyPatch]
    internal static class OrchardPatches
    {
        /// <summary>
        /// The flag is static and shared by every patch, so only the first error in the whole
        /// session is logged. All later ones are dropped silently.
        /// </summary>
        private static void Report(string where, Exception e)
        {
            // nur der erste Fehler wird gemeldet
            if (!errorLogged)
            {
                errorLogged = true;
                global::Jotunn.Logger.LogWarning("Obstholz (" + where + "): " + e);
            }
        }

        private static bool errorLogged;

        [HarmonyPatch(typeof(Destructible), "Awake")]
        [HarmonyPrefix]
        private static bool SkipFruitTreeDestructibleAwake(Destructible __instance)
        {
            if (!(bool)__instance) return true;
            // Returning false skips Destructible.Awake completely for orchard trees.
            if ((bool)__instance.GetComponent<OrchardTree>()) return false;
            return true;
        }

        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        [HarmonyPrefix]
        private static bool NoLogFromYoungTree(TreeBase __instance)
        {
            var tree = (bool)__instance ? __instance.GetComponent<OrchardTree>() : null;
            // Non-orchard trees and mature orchard trees spawn their log as usual. Young orchard
            // trees spawn none.
            return !tree || tree.IsMature();
        }

        [HarmonyPatch(typeof(Destructible), "Damage")]
        [HarmonyPrefix]
        private static bool RouteFruitTreeDamage(Destructible __instance, HitData hit)
        {
            // For an orchard tree, the hit is applied through TreeBase.Damage and the original
            // Destructible.Damage is skipped, so the hit is counted once.
            var tree = (bool)__instance ? __instance.GetComponent<OrchardTree>() : null;
            if (!tree)
            {
                return true;
            }

            try
            {
                var trunk = __instance.GetComponent<TreeBase>();
                if (!trunk)
                {
                    // Without a TreeBase, the original Destructible.Damage still runs after the
                    // report.
                    Report("Fällen", new InvalidOperationException("Obstbaum ohne TreeBase"));
                    return true;
                }

                trunk.Damage(hit);
                return false;
            }
            catch (Exception e)
            {
                Report("Fällen", e);
                return true;
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Shake")]
        [HarmonyPrefix]
        private static bool SkipInactiveFruitTreeShake(TreeBase __instance)
        {
            var tree = (bool)__instance ? __instance.GetComponent<OrchardTree>() : null;
            // Skips the shake RPC only for an orchard tree that is not active in the hierarchy.
            return !tree || __instance.gameObject.activeInHierarchy;
        }

        /// <summary>Ein aus einem Setzling gewachsener Baum merkt sich, dass er gepflanzt wurde.</summary>
        [HarmonyPatch(typeof(Plant), "Grow")]
        [HarmonyPostfix]
        private static void SaplingGrown(GameObject __result)
        {
            try
            {
                // __result is the object the sapling grew into. Only orchard trees are marked.
                var tree = (bool)__result ? __result.GetComponent<OrchardTree>() : null;
                if (tree) tree.MarkPlanted();
            }
            catch (Exception e)
            {
                Report("Setzling", e);
            }
        }

        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        [HarmonyPrefix]
        private static bool YoungTreesDropNothing(DropOnDestroyed __instance)
        {
            try
            {
                var tree = (bool)__instance ? __instance.GetComponent<OrchardTree>() : null;
                // Same maturity rule as for SpawnLog, so felling a young tree yields neither log
                // nor drops.
                return !tree || tree.IsMature();
            }
            catch (Exception e)
            {
                Report("Fällen", e);
                return true;
            }
        }

        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        [HarmonyPostfix]
        private static void YoungTreeHover(Pickable __instance, ref string __result)
        {
            try
            {
                var tree = (bool)__instance ? __instance.GetComponent<OrchardTree>() : null;
                // Adds nothing for non-orchard pickables, for trees without a wood, or when
                // localization is not ready.
                if (!tree || tree.Wood == null || Localization.instance == null)
                {
                    return;
                }

                string line;
                if (!tree.IsMature())
                {
                    line = Localization.instance.Localize("<color=#aaaaaa>$km_orchard_young</color>");
                }
                else
                {
                    // nur mit einer Axt in der Hand
                    var weapon = (bool)Player.m_localPlayer ? Player.m_localPlayer.GetCurrentWeapon() : null;
                    if (weapon == null || weapon.m_shared.m_skillType != Skills.SkillType.Axes
                        || weapon.m_shared.m_damages.m_chop <= 0f)
                    {
                        return;
                    }

                    var wood = tree.Wood;
                    // Compares the held tool tier with wood.ToolTier. For example, a tier 1 axe
                    // against wood tier 2 shows the "too hard" line, and otherwise the felling
                    // line with the wood item's name.
                    line = weapon.m_shared.m_toolTier < wood.ToolTier
                        ? Localization.instance.Localize("<color=orange>$km_orchard_toohard</color>")
                        : Localization.instance.Localize(string.Format("<color=#aaaaaa>$km_orchard_fell: {0} ${1}</color>",
                            10, ContentLoader.Token(wood.Item)));
                }

                // When the original text is empty, the localized hover name is used as the first
                // line, so the added line always has a heading.
                __result = string.IsNullOrEmpty(__result)
                    ? Localization.instance.Localize(__instance.GetHoverName()) + "\n" + line
                    : __result + "\n" + line;
            }
            catch (Exception e)
            {
                Report("Hover", e);
            }
        }
    }
}
