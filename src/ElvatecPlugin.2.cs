/*
 * Sets up the mod as a BepInEx plugin that depends on Jotunn. When Unity calls Awake, the content
 * modules get the plugin's config, the Harmony patch classes are applied one by one, developer
 * helpers start and a console command is registered.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Elvatec
{
    /// <summary>
    /// Jotunn's network check requires every peer to have the mod, with major and minor versions
    /// matching: a 0.12.x client fits this 0.12.0 build, a 0.11.x one does not.
    /// </summary>
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    internal class ElvatecPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "elvatec.valheim";
        public const string PluginName = "Dratenia's Feast";
        public const string PluginVersion = "0.12.0";

        /// <summary>
        /// Harmony tags each patch with this ID, which tells this mod's patches apart from other
        /// mods' patches.
        /// </summary>
        private readonly HarmonyLib.Harmony harmony = new HarmonyLib.Harmony(PluginGUID);

        private void Awake()
        {
            Elvatec.Content.SecretRecipes.Init(Config);
            Elvatec.Content.Refining.Init(Config);
            Elvatec.Content.ContentLoader.Init(Config);
            Elvatec.Content.Guest.Init(Config);
            // Each PatchAll call applies only the patch methods in the named class, so a patch
            // class left off this list is never applied. All config setup above has run before the
            // first patch goes in.
            harmony.PatchAll(typeof(Elvatec.Content.Patches));
            harmony.PatchAll(typeof(Elvatec.Content.HerbShopPatches));
            // NearbyCraftingPatches gets the config just before its own patch class is applied.
            Elvatec.Content.NearbyCraftingPatches.Init(Config);
            harmony.PatchAll(typeof(Elvatec.Content.NearbyCraftingPatches));
            harmony.PatchAll(typeof(Elvatec.Content.RodPatches));
            harmony.PatchAll(typeof(Elvatec.Content.SecretPatches));
            harmony.PatchAll(typeof(Elvatec.Content.HuginPatches));
            harmony.PatchAll(typeof(Elvatec.Content.HabitatPatches));
            harmony.PatchAll(typeof(Elvatec.Content.LootPatches));
            harmony.PatchAll(typeof(Elvatec.Content.EasterEggPatches));
            harmony.PatchAll(typeof(Elvatec.Content.FaunaPatches));
            harmony.PatchAll(typeof(Elvatec.Content.ForgePatches));
            harmony.PatchAll(typeof(Elvatec.Content.RefiningPatches));
            harmony.PatchAll(typeof(Elvatec.Content.CookbookPatches));
            harmony.PatchAll(typeof(Elvatec.Content.WeatherPatches));
            harmony.PatchAll(typeof(Elvatec.Content.SmokehousePatches));
            harmony.PatchAll(typeof(Elvatec.Content.GuestPatches));
            harmony.PatchAll(typeof(Elvatec.Content.GlassPatches));
            harmony.PatchAll(typeof(Elvatec.Content.RitesPatches));
            harmony.PatchAll(typeof(Elvatec.Content.OrchardPatches));
            harmony.PatchAll(typeof(Elvatec.Content.MysteryPatches));
            harmony.PatchAll(typeof(Elvatec.Content.KitchenPatches));
            harmony.PatchAll(typeof(Elvatec.Content.SeasoningPatches));
            harmony.PatchAll(typeof(Elvatec.Content.HerbRemedyPatches));
            // The developer helpers get the plugin instance itself, not its config.
            Dev.DevTools.Init(this);
            Dev.WorldTest.Init(this);
            CommandManager.Instance.AddConsoleCommand(new Elvatec.Dev.ShowcaseCommand());
            Jotunn.Logger.LogInfo("Dratenia's Feast 0.12.0 geladen");
        }
    }
}
