/*
 * Harmony patches on Valheim game classes route recipe discovery, scroll reading, chest loot,
 * scroll tooltips, the valuable-item list and Hildir's random talk through SecretRecipes.
 * Discovery is checked twice: a prefix answers Player.HaveRequirements whenever
 * SecretRecipes.MayDiscover gives a verdict, and a last-priority postfix turns a true result back
 * to false if MayDiscover says false. Each patch catches its own exceptions and logs them through
 * Report; prefixes then return true so the original method still runs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Elvatec.Content
{
    [HarmonyPatch]
    internal static class SecretPatches
    {
        /// <summary>
        /// Holds the location keys already logged, so each key is logged at most once and a hook
        /// that fails every frame writes one error instead of flooding the log.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        private static void Report(string where, Exception e)
        {
            if (Reported.Add(where)) Jotunn.Logger.LogError($"Geheime Rezepte ({where}): {e}");
        }

        // Entdecken nur mit gelesener Rolle.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[]
        {
            typeof(Recipe), typeof(bool), typeof(int), typeof(int)
        })]
        [HarmonyPrefix]
        private static bool GateDiscovery(Player __instance, Recipe recipe, bool discover, ref bool __result)
        {
            // Only discovery checks are gated. Requirement checks with discover false run
            // unchanged.
            if (!discover) return true;
            try
            {
                var verdict = SecretRecipes.MayDiscover(__instance, recipe);
                // A null verdict means SecretRecipes has no rule for this recipe, so the original
                // method decides. Otherwise the verdict becomes the result and returning false
                // skips the original.
                if (!verdict.HasValue) return true;
                __result = verdict.Value;
                return false;
            }
            catch (Exception e) { Report("Entdecken", e); return true; }
        }

        // Nachprüfung: haben erst andere Mods ihr Urteil gefällt, gewinnt
        // das Geheimnis — so lässt sich die Rolle nicht umgehen.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[]
        {
            typeof(Recipe), typeof(bool), typeof(int), typeof(int)
        })]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void KeepGate(Player __instance, Recipe recipe, bool discover, ref bool __result)
        {
            // Only a true result can need overriding, because a false result already blocks
            // discovery.
            if (!discover || !__result) return;
            try
            {
                // Comparing the nullable with false leaves the result alone when the verdict is
                // null.
                if (SecretRecipes.MayDiscover(__instance, recipe) == false) __result = false;
            }
            catch (Exception e) { Report("Entdecken (Nachprüfung)", e); }
        }

        // Lesen einer Rolle aus dem eigenen Inventar.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        [HarmonyPrefix]
        private static bool ReadScroll(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item,
            bool fromInventoryGui)
        {
            try
            {
                var player = __instance as Player;
                // Only the local player using an item that TryGetScroll recognises as a scroll is
                // handled. Anything else falls through to normal item use.
                if (player == null || player != Player.m_localPlayer
                    || !SecretRecipes.TryGetScroll(item, out var scroll)) return true;
                // A null inventory argument is replaced by the player's own, and the item must
                // actually be in it.
                if (inventory == null) inventory = player.GetInventory();
                if (inventory == null || !inventory.ContainsItem(item)) return true;
                // Outside the inventory screen, if the player is looking at an object that is both
                // hoverable and interactable, the use is left to the game rather than reading the
                // scroll.
                if (!fromInventoryGui)
                {
                    var hover = player.GetHoverObject();
                    if (hover != null && hover.GetComponentInParent<Hoverable>() != null
                        && hover.GetComponentInParent<Interactable>() != null) return true;
                }
                // Returning false after Read suppresses the game's normal handling of the item.
                SecretRecipes.Read(player, inventory, item, scroll);
                return false;
            }
            catch (Exception e) { Report("Lesen", e); return true; }
        }

        // Rollen in den Truhen.
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        [HarmonyPostfix]
        private static void AddScroll(Container __instance)
        {
            // Runs after the container's default loot is added, so FillChest works on the filled
            // chest.
            try { SecretRecipes.FillChest(__instance); }
            catch (Exception e) { Report("Truhe", e); }
        }

        // Tooltip-Zustand der Rolle und Verkaufsschutz für ungelesene Rollen
        // im eigenen Inventar.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[]
        {
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
        })]
        [HarmonyPostfix]
        private static void ScrollStatus(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            try
            {
                var player = Player.m_localPlayer;
                // When appending is true, this tooltip is part of another one, so the status line
                // goes only on the top-level tooltip.
                if (appending || __result == null || player == null
                    || !SecretRecipes.TryGetScroll(item, out var scroll)) return;
                // Appends a grey line for a scroll whose recipe the player already knows, and a
                // green line otherwise.
                __result += SecretRecipes.Knows(player, scroll)
                    ? "\n<color=#9A9A9A>$km_scroll_known</color>"
                    : "\n<color=#9BE07A>$km_scroll_unknown</color>";
            }
            catch (Exception e) { Report("Tooltip", e); }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetValuableItems))]
        [HarmonyPostfix]
        private static void KeepUnreadScrolls(Inventory __instance, List<ItemDrop.ItemData> items)
        {
            try
            {
                var player = Player.m_localPlayer;
                // Only the local player's own inventory is filtered.
                if (items == null || items.Count == 0 || player == null || __instance != player.GetInventory()) return;
                // Unread scrolls are removed from the valuables list, while scrolls already known
                // stay in it.
                items.RemoveAll(item => SecretRecipes.TryGetScroll(item, out var scroll) && !SecretRecipes.Knows(player, scroll));
            }
            catch (Exception e) { Report("Verkaufen", e); }
        }

        // Hildir erwähnt die Rollen in ihrem Gesprächsvorrat.
        [HarmonyPatch(typeof(Trader), "Start")]
        [HarmonyPostfix]
        private static void HildirHint(Trader __instance)
        {
            try
            {
                // Only a trader whose prefab name is Hildir gets the hint.
                if (__instance == null || __instance.m_randomTalk == null
                    || Utils.GetPrefabName(__instance.gameObject) != "Hildir") return;
                const string hint = "$" + SecretRecipes.HildirTalkToken;
                // The Contains check keeps the token from being added twice if Start runs again on
                // a list that already holds it.
                if (!__instance.m_randomTalk.Contains(hint)) __instance.m_randomTalk.Add(hint);
            }
            catch (Exception e) { Report("Hildir", e); }
        }
    }
}
