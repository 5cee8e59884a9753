/*
 * Harmony patches that link eating to Seasoning. After the local player successfully eats,
 * Seasoning.OnEaten takes a pinch and marks the food. Around UpdateFood, the prefix records the
 * remaining time of each marked food in __state, which Harmony passes to the matching postfix. The
 * postfix gives back the food's rate share of the time lost, so seasoned food drains more slowly.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content
{
    [HarmonyPatch]
    internal static class SeasoningPatches
    {
        /// <summary>Eating a meal takes a pinch of seasoning and marks that food.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
        [HarmonyPostfix]
        private static void Season(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only the local player is handled, since OnEaten changes that player's inventory and
            // custom data.
            if (__result && __instance == Player.m_localPlayer && item != null && item.m_dropPrefab)
            {
                Seasoning.OnEaten(__instance, item.m_dropPrefab.name);
            }
        }

        /// <summary>UpdateFood only counts time down; wrap that and give back what this meal's spices add.</summary>
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        [HarmonyPrefix]
        private static void BeforeFood(Player __instance, out Dictionary<string, float> __state)
        {
            // __state is an out parameter and must be assigned; null tells the postfix there is
            // nothing to do.
            __state = null;
            Dictionary<string, float> marks = Seasoning.Marks(__instance);
            if (marks.Count == 0)
            {
                return;
            }
            foreach (Player.Food food in __instance.m_foods)
            {
                if (marks.ContainsKey(food.m_name))
                {
                    __state = __state ?? new Dictionary<string, float>();
                    // Recorded only for marked foods; the value is the remaining time before
                    // UpdateFood counts it down.
                    __state[food.m_name] = food.m_time;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        [HarmonyPostfix]
        private static void AfterFood(Player __instance, Dictionary<string, float> __state)
        {
            if (__state == null)
            {
                return;
            }
            Dictionary<string, float> marks = Seasoning.Marks(__instance);
            foreach (Player.Food food in __instance.m_foods)
            {
                // Only foods that were recorded, are still marked and actually lost time are
                // touched.
                if (__state.TryGetValue(food.m_name, out float before) && marks.TryGetValue(food.m_name, out float slower) && food.m_time < before)
                {
                    // Example: 600 s before, 599 s after, rate 0.25 → 599 + 1 × 0.25 = 599.25, a
                    // net drain of 0.75 s.
                    food.m_time += (before - food.m_time) * slower;
                }
            }
        }
    }
}
