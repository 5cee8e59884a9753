/*
 * Checks how loot tiers are derived. The world tier comes from the latest defeated boss's global
 * key. The home tier also counts the biome at a position. An item's tier comes from fixed tables,
 * from the pantry, or from the tiers of its inputs and the stations that make it. The first test
 * changes global keys and the world map through a RulesStage that is disposed at its end. The
 * second only reads loaded content, so it needs ContentLoader.Items to be filled.
 */
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>The chest stages (loot tiers) that finds, guests and the herb-wife rest on.</summary>
    public class RulesLootTests
    {
        /// <summary>
        /// Boss keys in order of progress, each paired with the tier its defeat unlocks.
        /// </summary>
        private static readonly (string Key, LootTier Tier)[] Bosses =
        {
            ("defeated_eikthyr", LootTier.BlackForest), ("defeated_gdking", LootTier.Swamp),
            ("defeated_bonemass", LootTier.Mountain), ("defeated_dragon", LootTier.Plains),
            ("defeated_goblinking", LootTier.Mistlands), ("defeated_queen", LootTier.Ashlands),
            ("defeated_fader", LootTier.DeepNorth),
        };

        [Fact]
        public void WorldProgressFollowsTheLatestBossAndRaisesTheHomesBiome()
        {
            using var stage = new RulesStage();
            // Clears every boss key, so the run starts from an unbeaten world whatever an earlier
            // test left behind.
            foreach (var (key, _) in Bosses) stage.GlobalKey(key, false);
            // Marks an area as Mountain; the assertions below show that the point at 1500, 1500
            // falls inside it and the origin does not.
            stage.World(RulesStage.Area(Heightmap.Biome.Mountain, 1000f, 1000f, 2000f, 2000f));
            var meadows = new Vector3(0f, 30f, 0f);
            var mountain = new Vector3(1500f, 30f, 1500f);

            // With no boss beaten, the world tier is Meadows.
            Assert.Equal(LootTier.Meadows, Loot.ProgressTier());
            Assert.Equal(LootTier.Meadows, Loot.HomeTier(meadows));
            Assert.Equal(LootTier.Mountain, Loot.HomeTier(mountain));

            foreach (var (key, tier) in Bosses)
            {
                stage.GlobalKey(key, true);
                Assert.Equal(tier, Loot.ProgressTier());
                Assert.Equal(tier, Loot.HomeTier(meadows));
                // The mountain home keeps Mountain until progress passes it, then follows
                // progress: after Eikthyr it is still Mountain, and after the queen it is
                // Ashlands.
                Assert.Equal(tier > LootTier.Mountain ? tier : LootTier.Mountain, Loot.HomeTier(mountain));
            }

            // A later boss alone counts, whatever came before; an earlier one alone does not lift it further.
            foreach (var (key, _) in Bosses) stage.GlobalKey(key, false);
            // With only the queen's key set the tier is Ashlands, so the tier comes from the
            // latest key present, not from counting keys.
            stage.GlobalKey("defeated_queen", true);
            Assert.Equal(LootTier.Ashlands, Loot.ProgressTier());
            stage.GlobalKey("defeated_eikthyr", true);
            Assert.Equal(LootTier.Ashlands, Loot.ProgressTier());

            // Ocean never outranks Plains, whichever argument it is given in.
            Assert.Equal(LootTier.Plains, Loot.Later(LootTier.Plains, LootTier.Ocean));
            Assert.Equal(LootTier.Plains, Loot.Later(LootTier.Ocean, LootTier.Plains));
        }

        [Fact]
        public void AnItemsStageIsTheLatestOfItsSetStationAndIngredients()
        {
            // Fixed stages win, then the pantry's own; other game items are Meadows; an unknown mod id has none.
            Assert.Equal(LootTier.DeepNorth, Loot.TierOf("Fish10"));
            Assert.Equal(LootTier.DeepNorth, Loot.TierOf("KM_HoneyFrost"));
            Assert.Equal(LootTier.Meadows, Loot.TierOf("Raspberry"));
            Assert.Null(Loot.TierOf("KM_NoSuchThing"));
            Assert.Equal(Content.Biomes.Pantry.Tiers["KM_FowlFunnel"], Loot.TierOf("KM_FowlFunnel"));
            Assert.Equal(LootTier.Swamp, Loot.TierOf("KM_CranberryRelish"));

            // Counts which station rules fired, so each rule is shown to apply to at least one
            // item rather than passing vacuously.
            var raisedBy = new Dictionary<string, int>();
            void Raised(string why) => raisedBy[why] = raisedBy.TryGetValue(why, out int n) ? n + 1 : 1;
            // Walks each distinct item id whose tier is derived, rather than fixed or taken from
            // the pantry.
            foreach (ItemDef item in ContentLoader.Items.Where(i => !LootTables.FixedTiers.ContainsKey(i.Id) && !Content.Biomes.Pantry.Tiers.ContainsKey(i.Id)).GroupBy(i => i.Id).Select(g => g.First()))
            {
                LootTier? tier = Loot.TierOf(item.Id);
                var sources = new List<string>();
                // Ingredients count only for crafted items; cooked, fermented and milled items
                // also count their raw input.
                if (item.Station != null) sources.AddRange(item.Ingredients.Select(i => i.Item1));
                sources.AddRange(new[] { item.CookFrom, item.FermentFrom, item.MillFrom }.Where(s => s != null));
                // One ingredient without a stage leaves the made item without one.
                if (sources.Any(s => Loot.TierOf(s) == null))
                {
                    Assert.True(tier == null, $"{item.Id}: {tier} from an ingredient without a stage");
                    continue;
                }
                // An item without a tier is skipped, even when every input has one.
                if (tier == null) continue;
                foreach (string source in sources)
                    Assert.True(tier >= Loot.TierOf(source), $"{item.Id} ({tier}) before its ingredient {source} ({Loot.TierOf(source)})");
                if (item.CookFrom != null && item.CookStation == "piece_oven")
                {
                    // Oven and windmill products are Plains or later, and the iron cooking station
                    // lifts its products to at least Swamp.
                    Assert.True(tier >= LootTier.Plains, $"{item.Id}: oven, {tier}");
                    Raised("oven");
                }
                if (item.CookFrom != null && item.CookStation == "piece_cookingstation_iron")
                {
                    Assert.True(tier >= LootTier.Swamp, $"{item.Id}: iron cooking station, {tier}");
                    Raised("iron");
                }
                if (item.MillFrom != null)
                {
                    Assert.True(tier >= LootTier.Plains, $"{item.Id}: windmill, {tier}");
                    Raised("mill");
                }
                if (item.Station != null && Content.Biomes.Make.IsCauldron(item.Station) && item.StationLevel >= 2)
                {
                    // A cauldron of level 2 or more lifts the tier value to its level + 2, capped
                    // at 9, so a level 3 cauldron needs a tier value of 5 or more.
                    Assert.True((int)tier >= Mathf.Min(item.StationLevel + 2, 9), $"{item.Id}: cauldron {item.StationLevel}, {tier}");
                    Raised("cauldron");
                }
            }
            // Sorted so the check does not depend on dictionary order.
            Assert.Equal(new[] { "cauldron", "iron", "mill", "oven" }, raisedBy.Keys.OrderBy(k => k));

            // Finders never hand out scrolls, gate keys or what a secret scroll teaches.
            var scroll = Content.Biomes.Secrets.Scrolls.First(s => s.Teaches.Length > 0);
            Assert.True(Loot.IsForbidden(scroll.Id));
            Assert.True(Loot.IsForbidden(scroll.Product));
            Assert.True(Loot.IsForbidden(scroll.Teaches[0]));
            Assert.True(Loot.IsForbidden(LootTables.Gates[0]));
            // An ordinary item stays allowed.
            Assert.False(Loot.IsForbidden("KM_WildLeek"));
        }
    }
}
