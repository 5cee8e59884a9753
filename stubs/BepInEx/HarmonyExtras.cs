// Stand-in for the extra calls of the loader's Harmony fork (HarmonyX) over Lib.Harmony: only what the plug-in calls.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtras
    {
        /// <summary>Applies the patches of one annotated class (HarmonyX's PatchAll(Type)).</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch made with this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
