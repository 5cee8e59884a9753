using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// The stand-in world's own biomes (its blocks east of the Meadows, the Ashlands far south, the Deep North far north),
    /// with no biome faked: the player walks there and time passes; the biome's own weather chills, its spawn rules bring
    /// the mod's animals, its hive makes honey, its zones get their plants within their altitude bands (the Mountain's on
    /// its terraces) and their rock-side finds at rock sides.
    /// </summary>
    public class FlowBiomeTests
    {
        /// <summary>Walks the local player to the spot, standing on the ground there (back afterwards); what the zones
        /// there make goes again when the stage ends (on the ground and in the dungeons far above it).</summary>
        private static Vector3 Walk(RulesStage stage, float x, float z)
        {
            Vector3 before = Me.transform.position;
            stage.Later(() => Me.transform.position = before);
            var spot = new Vector3(x, 0f, z);
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            CleanUpAround(stage, spot, 200f);
            CleanUpAround(stage, spot + Vector3.up * GamePrefabs.InteriorHeight, 400f);
            Me.transform.position = spot;
            return spot;
        }

        /// <summary>The instances of the prefab within 100 m of the spot (across).</summary>
        private static List<GameObject> Near(Vector3 spot, string prefab) => ZNetScene.instance.m_instances.Values
            .Where(v => v && Utils.GetPrefabName(v.gameObject) == prefab && Utils.DistanceXZ(v.transform.position, spot) < 100f)
            .Select(v => v.gameObject).ToList();

        /// <summary>Whether the find stands just outside the edge of one of the rocks (seen from above).</summary>
        private static bool AtRockSide(GameObject find, IEnumerable<GameObject> rocks) => rocks.Any(rock =>
        {
            Bounds r = rock.GetComponentInChildren<Collider>().bounds;
            Vector3 p = find.transform.position;
            var flat = new Bounds(new Vector3(r.center.x, p.y, r.center.z), new Vector3(r.size.x, 1f, r.size.z));
            return !flat.Contains(p) && flat.SqrDistance(p) < 0.5f * 0.5f;
        });

        [Fact]
        public void InTheMountainThePlayerBecomesColdOrFreezingFromItsOwnWeather()
        {
            using var stage = new RulesStage();
            Assert.Empty(EnvMan.instance.GetEnvironmentOverride());
            SEMan seman = Me.GetSEMan();
            bool Chilled() => seman.HaveStatusEffect("Cold") || seman.HaveStatusEffect("Freezing");
            stage.Later(() =>
            {
                seman.RemoveStatusEffect("Cold".GetStableHashCode(), true);
                seman.RemoveStatusEffect("Freezing".GetStableHashCode(), true);
            });
            Walk(stage, 30000f, -8000f);
            PlayerLoop.Step(0.1f);
            Seconds(3f * EnvMan.instance.m_environmentDuration, Chilled);
            Assert.Equal(Heightmap.Biome.Mountain, Me.GetCurrentBiome());
            Assert.True(Chilled(), "no Cold or Freezing in the Mountain's weather " + EnvMan.instance.GetCurrentEnvironment()?.m_name);
        }

        [Fact]
        public void TheSpawnSystemBringsEachOfTheModsAnimalsIntoABiomeOfItsSpawnList()
        {
            using var stage = new RulesStage();
            // Where each animal is sought: the Black Forest, the Mountain, the Deep North's shore and its plateau.
            var walks = new (float X, float Z, string[] Animals)[]
            {
                (22000f, -10000f, new[] { Fauna.Hog, Fauna.Caper }),
                (30000f, -10000f, new[] { Fauna.SnowHare }),
                (30000f, 30500f, new[] { Fauna.Penguin }),
                (30000f, 32000f, new[] { Fauna.Reindeer, Fauna.Frysling }),
            };
            List<SpawnSystem.SpawnData> rules = SpawnSystem.m_instances.SelectMany(s => s.m_spawnLists).SelectMany(l => l.m_spawners).ToList();
            foreach (var walk in walks)
            {
                Vector3 spot = Walk(stage, walk.X, walk.Z);
                var before = new HashSet<Character>(Character.GetAllCharacters());
                List<Character> Came(string animal) => Character.GetAllCharacters()
                    .Where(c => c && !before.Contains(c) && Utils.GetPrefabName(c.gameObject) == animal
                        && Utils.DistanceXZ(c.transform.position, spot) < 150f).ToList();
                // The spawn system's passes, in frames of ten seconds, until each animal came (at most some 17 game days).
                for (float t = 0f; t < 60000f && walk.Animals.Any(a => Came(a).Count == 0); t += 10f) PlayerLoop.Step(10f);
                List<Character> came = Character.GetAllCharacters().Where(c => c && !c.IsPlayer() && !before.Contains(c)).ToList();
                stage.Later(() => { foreach (Character c in came) if (c) Object.DestroyImmediate(c.gameObject); });

                foreach (string animal in walk.Animals)
                {
                    Heightmap.Biome named = rules.Where(r => r.m_prefab.name == animal).Aggregate(Heightmap.Biome.None, (b, r) => b | r.m_biome);
                    Assert.True(Came(animal).Count > 0, animal + " never came");
                    Assert.All(Came(animal), c => Assert.NotEqual(Heightmap.Biome.None, Heightmap.FindBiome(c.transform.position) & named));
                }
            }
        }

        [Fact]
        public void ABogHivePlacedInTheSwampMakesHoneyOverTime()
        {
            using var stage = new RulesStage();
            Vector3 spot = Walk(stage, 26000f, -10000f);
            PlayerLoop.Step(0.1f);
            Piece hive = ZNetScene.instance.GetPrefab("KM_piece_HiveBog").GetComponent<Piece>();
            foreach (Piece.Requirement cost in hive.m_resources) Give(stage, cost.m_resItem.name, cost.m_amount);
            Place(stage, hive.m_craftingStation.name, spot + Vector3.left * 2f);

            Vector3 at = spot + Vector3.forward * 3f;
            Assert.True(Me.PlacePiece(hive, at, Quaternion.identity, false));
            Beehive bees = Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None).Single(b => b.transform.position == at);
            Assert.Equal(0, bees.GetHoneyLevel());
            Seconds(2.5f * bees.m_secPerUnit, 10f);
            Assert.Equal(2, bees.GetHoneyLevel());
        }

        [Fact]
        public void ARockSidePlantSettlesAtTheSideOfARockInItsBiome()
        {
            using var stage = new RulesStage();
            Vector3 spot = Walk(stage, 34000f, -10000f);
            PlayerLoop.Step(0.1f);
            Assert.Equal(Heightmap.Biome.Plains, Me.GetCurrentBiome());

            // Mugwort, a rock-side plant of the Plains, stands just outside the edge of a rock there.
            Assert.True(Habitat.TryGetRule("KM_Pickable_Mugwort", out HabitatRule rule));
            Assert.Equal(HabitatKind.RockSide, rule.Kind);
            List<GameObject> mugwort = Near(spot, "KM_Pickable_Mugwort");
            Assert.NotEmpty(mugwort);
            Assert.Contains(mugwort, m => AtRockSide(m, Near(spot, "Rock_4")));
        }

        [Fact]
        public void OnTheMountainsTerracesEachWildPlantAndTreeGrowsWithinItsBandTheRockSideOnesAtARock()
        {
            using var stage = new RulesStage();
            // The western terrace (75 m above the water) at its edge by the Swamp, the eastern (120 m) at its edge by the Plains.
            var spots = new List<Vector3>();
            foreach ((float x, float z) in new[] { (28010f, -6000f), (31990f, 6000f) })
            {
                spots.Add(Walk(stage, x, z));
                PlayerLoop.Step(0.1f);
                Assert.Equal(Heightmap.Biome.Mountain, Me.GetCurrentBiome());
            }
            List<GameObject> Grown(string prefab) => spots.SelectMany(s => Near(s, prefab)).ToList();

            foreach ((string plant, bool rockSide) in new[] { ("KM_CrowberryBush", false), ("KM_Pickable_Akerbar", false),
                ("KM_Pickable_IcelandMoss", true), ("KM_Pickable_WildThyme", true), ("KM_Pickable_Roseroot", true),
                ("KM_Pickable_AlpineChives", false), ("KM_RowanTree", false) })
            {
                ZoneSystem.ZoneVegetation band = ZoneSystem.instance.m_vegetation.First(v => v.m_prefab.name == plant);
                List<GameObject> grown = Grown(plant);
                Assert.True(grown.Count > 0, plant + " grows on neither terrace");
                Assert.All(grown, p => Assert.InRange(p.transform.position.y - ZoneSystem.instance.m_waterLevel,
                    band.m_minAltitude, band.m_maxAltitude));
                if (rockSide)
                {
                    Assert.Contains(grown, p => AtRockSide(p, Grown("Rock_7")));
                }
            }
        }

        [Fact]
        public void TheRockSideCachesOfTheMistlandsTheAshlandsAndTheDeepNorthSettleAtTheSideOfARockThere()
        {
            using var stage = new RulesStage();
            // Each biome's cache (the plug-in's, found by a rock side or removed) and the rock of the biome's vegetation.
            foreach ((float x, float z, Heightmap.Biome biome, string cache, string rock) in new[]
            {
                (38000f, -7000f, Heightmap.Biome.Mistlands, "KM_Cache_Mistlands", "Rock_4"),
                (10000f, -35000f, Heightmap.Biome.AshLands, "KM_Cache_Ashlands", "Rock_3"),
                (11000f, 33000f, Heightmap.Biome.DeepNorth, "KM_Cache_DeepNorth", "Rock_7"),
            })
            {
                Vector3 spot = Walk(stage, x, z);
                PlayerLoop.Step(0.1f);
                Assert.Equal(biome, Me.GetCurrentBiome());
                Assert.True(Habitat.TryGetRule(cache, out HabitatRule rule) && rule.Kind == HabitatKind.RockSide, cache);
                List<GameObject> caches = Near(spot, cache);
                Assert.True(caches.Count > 0, cache + " stays nowhere");
                Assert.All(caches, c => Assert.True(AtRockSide(c, Near(spot, rock)), cache + " not at a rock side"));
            }
        }
    }
}
