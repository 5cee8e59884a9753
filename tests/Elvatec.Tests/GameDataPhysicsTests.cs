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
    /// The jobs that rest on the game's physics queries (rays and spheres against the colliders that stand in the world):
    /// roofs, the axe's sweep, finds on dungeon floors, the skald's seat, the drying rack's roof, the pickaxe's shatter.
    /// </summary>
    public class GameDataPhysicsTests
    {
        /// <summary>Moves the local player to an empty spot of the test's own (back afterwards).</summary>
        private static Vector3 Spot(RulesStage stage, float x) => Play.Spot(stage, x, 8500f);

        /// <summary>Whatever networked object the test leaves around the point (logs, stumps, finds) goes when the stage ends.</summary>
        private static void CleanUpAround(RulesStage stage, Vector3 center, float radius)
        {
            var before = new HashSet<ZNetView>(Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None));
            stage.Later(() =>
            {
                foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (!before.Contains(view) && Vector3.Distance(view.transform.position, center) < radius)
                        Object.DestroyImmediate(view.gameObject);
            });
        }

        [Fact]
        public void APlayerUnderABuiltRoofIsUnderRoofAndOneInTheOpenIsNot()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 8100f);
            Assert.False(Cover.IsUnderRoof(Me.transform.position));

            Place(stage, "wood_roof", spot + Vector3.up * 2.5f);
            Assert.True(Cover.IsUnderRoof(Me.transform.position));
            // Three steps aside the sky is open again.
            Me.transform.position = spot + Vector3.right * 3f;
            Assert.False(Cover.IsUnderRoof(Me.transform.position));
        }

        [Fact]
        public void OneBlowOfAForgedAxeAtItsSweepLevelHurtsTheTreesAroundItAndNoneFurther()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 8200f);
            CleanUpAround(stage, spot, 30f);
            // From level 21 the sweep reaches its full 4 m and takes two trees besides the one struck.
            const int level = 21;
            ForgeTool tool = Forge.Get(Forge.AxeBloodgold);
            Assert.Equal(4f, tool.TreeRadius(level));
            Assert.Equal(3, tool.TreeLimit(level));
            ItemDrop.ItemData axe = Me.GetInventory().AddItem(Forge.AxeBloodgold, 1, level, 0, 0L, "");
            Assert.NotNull(axe);
            stage.Later(() =>
            {
                Me.UnequipItem(axe, false);
                Me.GetInventory().RemoveItem(axe);
            });
            Assert.True(Me.EquipItem(axe));

            Vector3 foot = spot + Vector3.forward * 6f;
            TreeBase struck = Place(stage, "Beech1", foot).GetComponent<TreeBase>();
            TreeBase[] near =
            {
                Place(stage, "Oak1", foot + new Vector3(2.5f, 0f, 0f)).GetComponent<TreeBase>(),
                Place(stage, "Birch1", foot + new Vector3(0f, 0f, 3.5f)).GetComponent<TreeBase>(),
            };
            // Within the query's reach but beyond the sweep's 4 m.
            TreeBase far = Place(stage, "Beech1", foot + new Vector3(-5f, 0f, 0f)).GetComponent<TreeBase>();

            // The blow as the swing deals it: the axe's damage, tier and level, on the struck trunk.
            Collider trunk = struck.GetComponentInChildren<Collider>();
            HitData hit = Blow(axe, trunk, Vector3.forward);
            struck.Damage(hit);

            // Felled (its data gone) or with less health than a whole tree.
            bool Hurt(TreeBase tree)
            {
                ZDO zdo = tree.m_nview.GetZDO();
                return zdo == null || zdo.GetFloat(ZDOVars.s_health, tree.m_health) < tree.m_health;
            }
            Assert.True(Hurt(struck));
            Assert.All(near, tree => Assert.True(Hurt(tree), tree.name));
            Assert.False(Hurt(far));
        }

        [Fact]
        public void ADungeonMadeByItsGeneratorGetsItsFindsOnTheFloorsOfItsRooms()
        {
            using var stage = new RulesStage();
            // Dungeons lie far above the world's ground.
            var at = new Vector3(8300f, 5000f, 8500f);
            CleanUpAround(stage, at, 500f);
            HabitatFinds.FindDef find = HabitatFinds.FindFor(Room.Theme.ForestCrypt);
            Assert.True(find.Prefab);

            DungeonGenerator dungeon = Place(stage, "Dungeon_ForestCrypt", at).GetComponent<DungeonGenerator>();
            dungeon.Generate(ZoneSystem.SpawnMode.Full);
            List<Room> rooms = DungeonGenerator.m_placedRooms.ToList();
            Assert.True(rooms.Count >= find.RoomsPerFind, "rooms: " + rooms.Count);

            List<Pickable> finds = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
                .Where(p => Utils.GetPrefabName(p.gameObject) == find.Id && Vector3.Distance(p.transform.position, at) < 500f)
                .ToList();
            Assert.InRange(finds.Count, 1, find.Max);
            foreach (Pickable found in finds)
            {
                // Each lies on the floor of a room (the room's bottom), inside its walls.
                Room room = rooms.Find(r =>
                {
                    Vector3 local = r.transform.InverseTransformPoint(found.transform.position);
                    return Mathf.Abs(local.x) <= r.m_size.x / 2f && Mathf.Abs(local.z) <= r.m_size.z / 2f;
                });
                Assert.NotNull(room);
                Assert.False(room.m_entrance);
                Assert.Equal(room.transform.position.y - room.m_size.y / 2f, found.transform.position.y, 2);
            }
        }

        [Fact]
        public void TheSkaldFindsASeatAtAFireWithABench()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 8400f);
            Me.transform.position = spot + Vector3.back * 8f;
            Vector3 fire = Place(stage, "fire_pit", spot).transform.position;
            Collider bench = Place(stage, "piece_bench01", spot + Vector3.forward * 2.4f).GetComponentInChildren<Collider>();

            Assert.True(Guest.FindSeat(fire, out Vector3 seat, out Quaternion facing));
            // On the ring around the fire, facing it.
            Assert.InRange(Utils.DistanceXZ(seat, fire), 1.85f, 3.05f);
            Vector3 toFire = fire - seat;
            toFire.y = 0f;
            Assert.True(Vector3.Dot(facing * Vector3.forward, toFire.normalized) > 0.99f);
            // On the ground, or on top of the bench where the seat is over it.
            Bounds box = bench.bounds;
            bool overBench = seat.x >= box.min.x && seat.x <= box.max.x && seat.z >= box.min.z && seat.z <= box.max.z;
            Assert.Equal(overBench ? box.max.y : ZoneSystem.instance.m_groundLevel, seat.y, 3);
        }

        [Fact]
        public void ADryingRackUnderARoofKeepsDryingInTheRainAndOneInTheOpenDoesNot()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 8500f);
            EnvMan env = EnvMan.instance;
            string forced = env.GetEnvironmentOverride();
            stage.Later(() => env.SetForceEnvironment(forced));
            env.SetForceEnvironment("Rain");
            Assert.True(env.GetCurrentEnvironment().m_isWet);

            Vector3 at = spot + Vector3.forward * 4f;
            GameObject rack = Place(stage, Smokehouse.Rack, at);
            GameObject roof = Place(stage, "wood_roof", at + Vector3.up * 2.5f);
            CookingStation station = rack.GetComponent<CookingStation>();
            ZDO zdo = rack.GetComponent<ZNetView>().GetZDO();
            // The rack looks at the sky every 2 s: under the roof its one unit of fuel (the weather) is on.
            for (int i = 0; i < 6; i++) PlayerLoop.Step(0.5f);
            Assert.Equal(1f, zdo.GetFloat(ZDOVars.s_fuel, 0f));
            Assert.Equal(Smokehouse.RackName, station.m_name);

            // The roof taken away, the rain falls on it: no fuel, and its name tells it is too wet.
            Object.DestroyImmediate(roof);
            for (int i = 0; i < 6; i++) PlayerLoop.Step(0.5f);
            Assert.Equal(0f, zdo.GetFloat(ZDOVars.s_fuel, 0f));
            Assert.Equal(Smokehouse.RackWetName, station.m_name);
        }

        [Fact]
        public void OneBlowOfAForgedPickaxeShattersTheVeinPartsWithinItsRadiusAndNoneFurther()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 8600f);
            CleanUpAround(stage, spot, 30f);
            // At level 11 the bloodgold pick shatters twice its base radius.
            const int level = 11;
            float radius = Forge.Get(Forge.PickaxeBloodgold).Shatter(level);
            Assert.Equal(1.2f, radius, 3);
            ItemDrop.ItemData pick = Me.GetInventory().AddItem(Forge.PickaxeBloodgold, 1, level, 0, 0L, "");
            Assert.NotNull(pick);
            stage.Later(() =>
            {
                Me.UnequipItem(pick, false);
                Me.GetInventory().RemoveItem(pick);
            });
            Hold(pick);

            MineRock5 rock = Place(stage, "rock4_copper_frac", spot + Vector3.forward * 6f).GetComponent<MineRock5>();
            // The blow as the swing deals it: the pick's damage, tier and level, on the middle of a corner part.
            Collider struck = rock.m_hitAreas.OrderBy(a => a.m_collider.bounds.center.x + a.m_collider.bounds.center.y
                                                                + a.m_collider.bounds.center.z).First().m_collider;
            HitData hit = Blow(pick, struck, Vector3.forward);
            // The parts whose bounds come within the radius of the blow (the struck one among them), before it falls.
            bool[] within = rock.m_hitAreas.Select(a => a.m_collider.bounds.SqrDistance(hit.m_point) <= radius * radius).ToArray();
            Assert.InRange(within.Count(w => w), 2, within.Length - 1);
            rock.Damage(hit);

            ZDO zdo = rock.m_nview.GetZDO();
            for (int i = 0; i < within.Length; i++)
                Assert.True(within[i] == (zdo.GetFloat("Health" + i, rock.m_health) < rock.m_health), "part " + i);
        }
    }
}
