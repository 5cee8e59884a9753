/*
 * Entry point of a BepInEx plugin that relies on Jotunn. On Awake it first initialises the content
 * modules, passing most of them the plugin's config. It then applies each Harmony patch class with
 * one shared Harmony instance, sets up the developer tools, registers a console command and logs
 * the name and version.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Elvatec
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class ElvatecPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "elvatec.valheim";
        public const string PluginName = "Dratenia's Feast";
        public const string PluginVersion = "0.18.0";

        /// <summary>
        /// One Harmony instance keyed by the plugin GUID applies every patch class below.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            Content.SecretRecipes.Init(Config);
            Content.Refining.Init(Config);
            Content.ContentLoader.Init(Config);
            Content.Guest.Init(Config);
            // Unlike the other modules here, the traders module receives no config.
            Content.DvergrTraders.Init();

            harmony.PatchAll(typeof(Content.Patches));
            harmony.PatchAll(typeof(Content.HerbShopPatches));
            // This patch class gets the config before its patches are applied on the next line.
            Content.NearbyCraftingPatches.Init(Config);
            harmony.PatchAll(typeof(Content.NearbyCraftingPatches));
            
            harmony.PatchAll(typeof(Content.RodPatches));
            harmony.PatchAll(typeof(Content.SecretPatches));
            harmony.PatchAll(typeof(Content.HuginPatches));
            harmony.PatchAll(typeof(Content.HabitatPatches));
            harmony.PatchAll(typeof(Content.LootPatches));
            harmony.PatchAll(typeof(Content.EasterEggPatches));
            harmony.PatchAll(typeof(Content.FaunaPatches));
            harmony.PatchAll(typeof(Content.ForgePatches));
            harmony.PatchAll(typeof(Content.RefiningPatches));
            harmony.PatchAll(typeof(Content.CookbookPatches));
            harmony.PatchAll(typeof(Content.WeatherPatches));
            harmony.PatchAll(typeof(Content.SmokehousePatches));
            harmony.PatchAll(typeof(Content.GuestPatches));
            harmony.PatchAll(typeof(Content.GlassPatches));
            harmony.PatchAll(typeof(Content.RitesPatches));
            harmony.PatchAll(typeof(Content.OrchardPatches));
            harmony.PatchAll(typeof(Content.MysteryPatches));
            harmony.PatchAll(typeof(Content.KitchenPatches));
            harmony.PatchAll(typeof(Content.SeasoningPatches));
            harmony.PatchAll(typeof(Content.HuntMeads));
            harmony.PatchAll(typeof(Content.HerbRemedyPatches));
            // The dev tools receive the plugin instance rather than only its config.
            Dev.DevTools.Init(this);
            Dev.WorldTest.Init(this);
            CommandManager.Instance.AddConsoleCommand(new Dev.ShowcaseCommand());

            Jotunn.Logger.LogInfo($"{PluginName} {PluginVersion} geladen");
        }
    }
}
