/*
 * Harmony patches for the Njord rod: one lets a fish take a Njord float when the game's own search
 * found none, the other runs a blessing step before a catch.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content
{
    [HarmonyPatch]
    internal static class RodPatches
    {
        // Fische beißen mit geringer Chance auch am Schwimmer der Njördsrute
        [HarmonyPatch(typeof(Fish), "FindFloat"), HarmonyPostfix]
        private static void NjordsLure(Fish __instance, ref FishingFloat __result)
        {
            // The first Njord float that is in water, holds no catch, is within its range of the
            // fish and passes the ExtraBite roll wins.
            if (__result) return;
            foreach (FishingFloat f in FishingFloat.GetAllInstances())
                if (NjordsRod.IsNjordFloat(f) && f.IsInWater() && !f.GetCatch()
                    && Vector3.Distance(__instance.transform.position, f.transform.position) <= f.m_range
                    && UnityEngine.Random.value < NjordsRod.ExtraBite) { __result = f; break; }
        }

        [HarmonyPatch(typeof(FishingFloat), "Catch"), HarmonyPrefix]
        private static void NjordsBlessing(Fish fish, Character owner)
        {
            // Runs before Catch, only for the local player and only while NjordsRod.Wields is
            // true.
            if (owner && owner == Player.m_localPlayer && NjordsRod.Wields(owner))
                NjordsRod.TryBless(fish, owner);
        }
    }
}
