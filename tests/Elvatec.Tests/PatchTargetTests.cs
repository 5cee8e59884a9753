/*
 * Checks that each class in AwakePatchClasses patches without throwing and leaves at least one
 * patch owned by this test's Harmony instance. A class counts as applied when one of its static
 * methods, or a static method of a type nested in it, shows up as a prefix, postfix, finalizer or
 * transpiler on a patched method under this test's id.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Elvatec.Tests
{
    // Applies every patch class that ElvatecPlugin.Awake applies, the way Awake does, under its own Harmony id, and
    // takes away only its own patches afterwards (UnpatchAll would take the started plug-in's too).
    public class PatchTargetTests
    {
        /// <summary>
        /// A patch class missing from this array is neither applied nor checked by the test.
        /// </summary>
        internal static readonly Type[] AwakePatchClasses =
        {
            typeof(Content.Patches), typeof(Content.HerbShopPatches), typeof(Content.NearbyCraftingPatches),
            typeof(Content.RodPatches), typeof(Content.SecretPatches), typeof(Content.HuginPatches),
            typeof(Content.HabitatPatches), typeof(Content.LootPatches), typeof(Content.EasterEggPatches),
            typeof(Content.FaunaPatches), typeof(Content.ForgePatches), typeof(Content.RefiningPatches),
            typeof(Content.CookbookPatches), typeof(Content.WeatherPatches), typeof(Content.SmokehousePatches),
            typeof(Content.GuestPatches), typeof(Content.GlassPatches), typeof(Content.RitesPatches),
            typeof(Content.OrchardPatches), typeof(Content.MysteryPatches), typeof(Content.KitchenPatches),
            typeof(Content.SeasoningPatches), typeof(Content.HuntMeads), typeof(Content.HerbRemedyPatches),
        };

        [Fact]
        public void EveryPatchClassOfAwakeFindsItsTargets()
        {
            var harmony = new Harmony("elvatec.tests.targets");
            try
            {
                foreach (var type in AwakePatchClasses)
                {
                    // Record.Exception catches the failure, so the assert message can name the
                    // class that failed.
                    var ex = Record.Exception(() => harmony.PatchAll(type));
                    Assert.True(ex == null, $"{type.Name}: {ex}");
                }
                // Only the methods patched through this Harmony instance are searched.
                var mine = harmony.GetPatchedMethods().ToList();
                foreach (var type in AwakePatchClasses)
                {
                    // Static methods of nested types are included, so patches written in nested
                    // classes also count for their outer class.
                    var patchMethods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .Concat(type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                            .SelectMany(n => n.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                        .ToList();
                    bool applied = mine.Any(m =>
                    {
                        var info = Harmony.GetPatchInfo(m);
                        return info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Concat(info.Transpilers)
                            .Any(p => p.owner == harmony.Id && patchMethods.Contains(p.PatchMethod));
                    });
                    Assert.True(applied, $"{type.Name} applied no patch");
                }
            }
            finally
            {
                // The patched methods are copied to a list before unpatching; Unpatch is given
                // this test's id, so other owners keep their patches.
                foreach (var method in harmony.GetPatchedMethods().ToList())
                    harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
            }
        }
    }
}
