/*
 * Harmony hooks on the game's Container, Pickable and Plant classes that hand the work to Loot:
 * chest filling, cache hover hints, picking and plant growth. Every hook except the finalizer
 * catches its own exceptions, so a loot error never breaks opening a chest or picking. The pick
 * prefix saves a position in __state, and the finalizer uses it to undo a move.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Elvatec.Content;

[HarmonyPatch]
internal static class LootPatches
{
    // Fehler im Patch bürsten nie das Spiel (Truhe öffnen, Pflücken) —
    // jede Stelle meldet sich genau einmal.
    private static readonly HashSet<string> Reported = new();

    /// <summary>
    /// HashSet.Add returns false for a label it already holds, so only the first exception at each
    /// site is logged and later ones are dropped silently.
    /// </summary>
    private static void Report(string where, Exception e)
    {
        if (Reported.Add(where))
        {
            Jotunn.Logger.LogError($"Fundstücke ({where}): {e}");
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    [HarmonyPostfix]
    private static void AddFinds(Container __instance)
    {
        try
        {
            Loot.FillChest(__instance);
        }
        catch (Exception e)
        {
            Report("Truhe", e);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void CacheHint(Container __instance, ref string __result)
    {
        try
        {
            string name = __instance.m_name;
            // A name such as "$km_cache_x" gets the token "$km_cache_x_hint" appended on its own
            // coloured line. Priority.Last runs this after other postfixes, so the hint ends up
            // last.
            if (__result != null && name != null && name.StartsWith("$km_cache_", StringComparison.Ordinal))
            {
                __result += Localization.instance.Localize("\n<color=#B8AE96>" + name + "_hint</color>");
            }
        }
        catch (Exception e)
        {
            Report("Versteck", e);
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    [HarmonyPrefix]
    private static void PickStart(Pickable __instance, long sender, ref int bonus, out Vector3? __state)
    {
        // An out parameter must be set before the try; null tells the finalizer there is nothing
        // to restore.
        __state = null;
        try
        {
            Loot.LuckyFind(__instance, sender, ref bonus);

            if (__instance && __instance.m_overrideName == "$km_magpienest")
            {
                // Vor dem Ernten ein Stück nach vorn versetzen.
                __state = __instance.transform.position;
                // The nest is moved 0.3 units along its forward axis before the original RPC_Pick
                // runs.
                __instance.transform.position += __instance.transform.forward * 0.3f;
            }
        }
        catch (Exception e)
        {
            Report("Glücksfund", e);
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    [HarmonyFinalizer]
    private static void PickEnd(Pickable __instance, Vector3? __state)
    {
        if (__state != null && __instance)
        {
            // Nach dem Pflücken die alte Position wiederherstellen.
            __instance.transform.position = __state.Value;
        }
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.Grow))]
    [HarmonyPostfix]
    private static void MarkPlanted(GameObject __result)
    {
        try
        {
            Loot.MarkPlanted(__result);
        }
        catch (Exception e)
        {
            Report("Setzling", e);
        }
    }
}
