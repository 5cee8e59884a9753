/*
 * Forwards a set of game events, patched in with Harmony, to the matching handlers in Mysteries:
 * morning, skill gains, loot from killed characters, stocking of chests, ammo use, inventory
 * changes and the recipe list. Each hook wraps its call in a try/catch that passes the exception
 * to Mysteries.Report with a short label, so a failing handler does not escape into the patched
 * game method. The RaiseSkill prefix and postfix work as a pair through Harmony's __state. Random
 * rolls are drawn here and handed to Mysteries as plain floats.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elvatec.Content;

[HarmonyPatch]
internal static class MysteryPatches
{
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.OnMorning)), HarmonyPostfix]
    private static void MorningVisit()
    {
        try { Mysteries.Morning(); }
        catch (Exception e) { Mysteries.Report("Morgen", e); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill)), HarmonyPrefix]
    private static void Practising(float value, out float __state)
    {
        // Harmony hands this __state to the postfix of the same RaiseSkill call, so the postfix
        // sees the value the call was made with.
        __state = value;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill)), HarmonyPostfix]
    private static void Practised(Player __instance, Skills.SkillType skill, float __state)
    {
        // Only Cooking and Ride gains reach Mysteries; every other skill raise is ignored here.
        try { if (skill == Skills.SkillType.Cooking || skill == Skills.SkillType.Ride) Mysteries.Practised(__instance, skill, __state); }
        catch (Exception e) { Mysteries.Report("Übung", e); }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), HarmonyPostfix]
    private static void CookedDrops(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
    {
        try
        {
            var slain = __instance ? __instance.m_character : null;
            // An empty or missing drop list is never passed on, and the ladle test runs against
            // the killed character's last hit.
            if (slain && __result != null && __result.Count > 0 && Mysteries.StruckWithLadle(slain.m_lastHit))
                Mysteries.Cook(__result);
        }
        catch (Exception e) { Mysteries.Report("Beute", e); }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems)), HarmonyPostfix]
    private static void StockChest(Container __instance)
    {
        try { Mysteries.StockChest(__instance, UnityEngine.Random.value); }
        catch (Exception e) { Mysteries.Report("Truhe", e); }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo)), HarmonyPostfix]
    private static void ArrowComesBack(Attack __instance, bool __result, ItemDrop.ItemData ammoItem)
    {
        try
        {
            // UseAmmo's result is true only when ammo was actually spent, so an arrow can only
            // come back after a real shot.
            if (__result && ammoItem != null && __instance != null)
                Mysteries.ReturnArrow(__instance.m_character, __instance.m_weapon, ammoItem, UnityEngine.Random.value);
        }
        catch (Exception e) { Mysteries.Report("Pfeil", e); }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged)), HarmonyPostfix]
    private static void Ideas(Player __instance)
    {
        try { Mysteries.CheckIdeas(__instance); }
        catch (Exception e) { Mysteries.Report("Einfall", e); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes)), HarmonyPostfix]
    private static void IdeaRecipes(Player __instance, List<Recipe> available)
    {
        // Runs after the game has filled the available list, so the idea recipes are added to the
        // list the game builds.
        try { Mysteries.AddKnownIdeas(__instance, available); }
        catch (Exception e) { Mysteries.Report("Rezepte", e); }
    }
}
