/*
 * Starts the plug-in through Host and checks the result from outside. It looks at the patches
 * applied, the settings file written, the game content registered and the console commands
 * answered. The content test gathers every gap into one list, so a single run reports all of them
 * at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Elvatec.Content;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Elvatec.Tests
{
    // The plug-in as the stand-in host starts it: Awake, the game's start, the console.
    public class StartTests
    {
        /// <summary>
        /// Runs before every test, since xUnit creates a fresh instance for each one.
        /// </summary>
        public StartTests() => Host.Start();

        [Fact]
        public void AwakeRunsToItsEndWithEveryPatchClassAndItsSettings()
        {
            Assert.Contains("Dratenia's Feast 0.18.0 geladen", Host.StartLog);

            // Gathers the declaring type of every prefix, postfix, finalizer and transpiler owned
            // by the plug-in's id, across all patched methods.
            var owned = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Finalizers).Concat(i.Transpilers))
                .Where(p => p.owner == ElvatecPlugin.PluginGUID)
                .Select(p => p.PatchMethod.DeclaringType).ToList();
            // A patch method in a nested type counts for its outer class.
            foreach (var type in PatchTargetTests.AwakePatchClasses)
                Assert.True(owned.Any(t => t == type || t.DeclaringType == type), type.Name + " not applied by Awake");

            // The file is read after Awake, so a setting appears only if it was bound there.
            string cfg = File.ReadAllText(Path.Combine(Host.Root, "config", ElvatecPlugin.PluginGUID + ".cfg"));
            // Matching "key = " finds the key's assignment line rather than a mention of the key
            // in a description.
            foreach (string key in new[] { "SaisonfesteImmer", "GeheimeRezepte", "WandernderSkalde", "SkaldeSingt",
                "SkaldeLautstaerke", "HuginTipps", "AusKistenCraften", "Kistenradius", "Vanilla", "DumpBeimStart",
                "DanachBeenden", "WeltTest", "WeltTestBewegung", "WeltTestNur" })
                Assert.Contains(key + " = ", cfg);
        }

        [Fact]
        public void EveryContentSetIsInTheGameWithItsNamesTranslated()
        {
            var missing = new List<string>();
            void Need(bool ok, string what) { if (!ok) missing.Add(what); }
            // A token counts as translated only if its localized text has no '[' and does not
            // start with '$'.
            bool Translated(string token) => !string.IsNullOrEmpty(token) && !Localization.instance.Localize(token).Contains('[')
                && !Localization.instance.Localize(token).StartsWith("$");
            // Reads m_conversion, m_from and m_to by reflection, so one helper serves both cooking
            // stations and fermenters.
            bool Converts<T>(string station, string from, string to) where T : Component
            {
                var comp = ZNetScene.instance.GetPrefab(station)?.GetComponent<T>();
                var list = comp?.GetType().GetField("m_conversion")?.GetValue(comp) as System.Collections.IEnumerable;
                return list != null && list.Cast<object>().Any(c =>
                    (c.GetType().GetField("m_from").GetValue(c) as ItemDrop)?.name == from
                    && (c.GetType().GetField("m_to").GetValue(c) as ItemDrop)?.name == to);
            }
            bool Prefab(string id) => ZNetScene.instance.GetPrefab(id) != null;

            foreach (var set in ContentLoader.Sets)
            {
                foreach (var item in set.Items)
                {
                    var drop = ObjectDB.instance.GetItemPrefab(item.Id)?.GetComponent<ItemDrop>();
                    // A missing Unity object tests false, so a failed lookup records the item as
                    // missing instead of throwing.
                    Need(drop && Translated(drop.m_itemData.m_shared.m_name), set.Name + " item " + item.Id);
                    if (item.Station != null)
                        Need(ObjectDB.instance.m_recipes.Any(r => r.m_item && r.m_item.name == item.Id), set.Name + " recipe " + item.Id);
                    if (item.CookFrom != null)
                        foreach (string station in ContentLoader.CookStations(item))
                            Need(Converts<CookingStation>(station, item.CookFrom, item.Id), set.Name + " cooking " + item.Id + " at " + station);
                    if (item.FermentFrom != null)
                        Need(Converts<Fermenter>("fermenter", item.FermentFrom, item.Id), set.Name + " ferment " + item.Id);
                }
                foreach (var buff in set.Buffs)
                {
                    var se = ObjectDB.instance.GetStatusEffect(buff.Id.GetStableHashCode());
                    Need(se && Translated(se.m_name), set.Name + " buff " + buff.Id);
                }
                foreach (var plant in set.Plants) Need(Prefab(plant.Id), set.Name + " plant " + plant.Id);
                // A crop needs both its own prefab and its grown one; the grown one is the same id
                // when GrownId is unset.
                foreach (var crop in set.Crops) Need(Prefab(crop.Id) && Prefab(crop.GrownId ?? crop.Id), set.Name + " crop " + crop.Id);
                foreach (var tree in set.Trees) Need(Prefab(tree.Id), set.Name + " tree " + tree.Id);
                foreach (var feast in set.Feasts)
                    Need(Prefab(feast.Id) && PieceTables().Any(t => t.m_pieces.Any(p => p && p.name == feast.Id)), set.Name + " feast " + feast.Id);
            }
            foreach (string station in new[] { "KM_piece_ClayOven", "KM_piece_Quern", "KM_piece_HunterCauldron", "KM_piece_HarvestCauldron", "KM_piece_Cookbook" })
                Need(PieceTables().Any(t => t.m_pieces.Any(p => p && p.name == station)), "piece " + station);
            foreach (string creature in new[] { "KM_TruffleHog", "KM_Capercaillie", "KM_SnowHare", "KM_Penguin", "KM_Reindeer", "KM_Skald" })
                Need(Prefab(creature), "creature " + creature);
            Assert.Empty(missing);
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns objects that are not in the active scene.
        /// </summary>
        private static IEnumerable<PieceTable> PieceTables() =>
            Resources.FindObjectsOfTypeAll<PieceTable>();

        [Fact]
        public void ConsoleCommandsReachThePluginAndAnswerFromItsContent()
        {
            var said = new List<string>();
            void Heard(string line) => said.Add(line);
            // Lines written to the terminal land in said while the handler is attached.
            Terminal.OnLineAdded += Heard;
            try
            {
                GameStart.Console.TryRunCommand("km_hugin");
                // Expects one line per Hugin tip, each starting with the tip's key and " [".
                Assert.Equal(Hugin.Tips.Length, said.Count(l => Hugin.Tips.Any(t => l.StartsWith(t.Key + " ["))));

                said.Clear();
                // With cheats off, the list command prints no header.
                Terminal.m_cheat = false;
                GameStart.Console.TryRunCommand("km_secrets list");
                Assert.DoesNotContain(said, l => l.StartsWith("Geheime Rezepte"));
                // devcommands turns cheats on. After that, each scroll must appear on its own line
                // with its key and an arrow, and that line holds no "[km_" text.
                GameStart.Console.TryRunCommand("devcommands");
                GameStart.Console.TryRunCommand("km_secrets list");
                foreach (var scroll in Content.Biomes.Secrets.Scrolls)
                    Assert.Contains(said, l => l.StartsWith("  " + scroll.Key + " → ") && !l.Contains("[km_"));
            }
            finally
            {
                // Detaching in finally keeps later tests from filling this list, even after a
                // failed assertion.
                Terminal.OnLineAdded -= Heard;
            }
        }
    }
}
