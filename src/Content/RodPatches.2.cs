using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>a float cast with Njord's rod draws fish in range that found no other float</summary>
    [HarmonyPatch]
    internal static class RodPatches
    {
        [HarmonyPatch(typeof(Fish), nameof(Fish.FindFloat))]
        [HarmonyPostfix]
        private static void NjordsLure(Fish __instance, ref FishingFloat __result)
        {
            // Another float already claimed this fish; the lure only acts on fish left without
            // one.
            if (__result)
            {
                return;
            }

            foreach (FishingFloat instance in FishingFloat.GetAllInstances())
            {
                // Only a free Njord float in water, within its own range, and on a one-in-ten roll
                // per call takes the fish, so the pull stays gradual.
                if (NjordsRod.IsNjordFloat(instance) && instance.IsInWater() && !instance.GetCatch()
                    && Vector3.Distance(__instance.transform.position, instance.transform.position) <= instance.m_range
                    && Random.value < 0.1f)
                {
                    __result = instance;
                    return;
                }
            }
        }

        /// <summary>while the rod is held, the local player's catch may be blessed</summary>
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
        [HarmonyPrefix]
        private static void NjordsBlessing(Fish fish, Character owner)
        {
            // The blessing is rolled only on the local player's own client, so other clients never
            // roll it a second time.
            if (owner && owner == Player.m_localPlayer && NjordsRod.Wields(owner))
            {
                NjordsRod.TryBless(fish, owner);
            }
        }
    }
}
