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
    /// The game's locations as the zone system makes them around the player, with what the plug-in puts into them: the
    /// player walks into the Black Forest, to a zone that gets the location (the placement is seeded by world and zone,
    /// as the game's is), and the zones around it are made.
    /// </summary>
    public class FlowDungeonTests
    {
        /// <summary>The player walks to the spot and a moment passes, so the zones around it are made; the location of
        /// that name made there. What the zones made goes again when the stage ends (on the ground and in the dungeons
        /// far above it).</summary>
        private static Location WalkTo(RulesStage stage, float x, float z, string location)
        {
            var ground = new Vector3(x, ZoneSystem.instance.m_groundLevel, z);
            CleanUpAround(stage, ground, 200f);
            CleanUpAround(stage, ground + Vector3.up * GamePrefabs.InteriorHeight, 400f);
            Spot(stage, x, z);
            PlayerLoop.Step(0.1f);
            return Object.FindObjectsByType<Location>(FindObjectsSortMode.None)
                .Single(l => Utils.GetPrefabName(l.gameObject) == location && Utils.DistanceXZ(l.transform.position, ground) < 100f);
        }

        /// <summary>The pickables of the prefab within the distance of the location (across).</summary>
        private static List<Pickable> Near(Location location, string prefab, float distance) =>
            Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
                .Where(p => Utils.GetPrefabName(p.gameObject) == prefab
                    && Utils.DistanceXZ(p.transform.position, location.transform.position) < distance).ToList();

        [Fact]
        public void AForestCryptMadeInABlackForestZoneHasRoomsAndTheModsFindOnTheFloorOfOne()
        {
            using var stage = new RulesStage();
            Location crypt = WalkTo(stage, 21888f, 7488f, "ForestCrypt");
            List<Room> rooms = crypt.GetComponentsInChildren<Room>().ToList();
            Assert.NotEmpty(rooms);

            // Each find lies on the floor of a room of the crypt (its bottom, inside its walls), none in the entrance.
            bool OnFloor(Room room, Vector3 at)
            {
                Vector3 local = room.transform.InverseTransformPoint(at);
                return Mathf.Abs(local.x) <= room.m_size.x / 2f && Mathf.Abs(local.z) <= room.m_size.z / 2f
                    && Mathf.Abs(local.y + room.m_size.y / 2f) < 0.01f;
            }
            List<Pickable> finds = Near(crypt, HabitatFinds.FindFor(Room.Theme.ForestCrypt).Id, 400f);
            Assert.NotEmpty(finds);
            Assert.All(finds, found => Assert.Contains(rooms, r => !r.m_entrance && OnFloor(r, found.transform.position)));
        }

        [Fact]
        public void ATrollCaveMadeInABlackForestZoneGetsItsLarderOnItsFloor()
        {
            using var stage = new RulesStage();
            Location cave = WalkTo(stage, 22656f, 8448f, "TrollCave");
            List<Pickable> larder = Near(cave, HabitatFinds.LarderId, cave.m_exteriorRadius);
            Assert.NotEmpty(larder);

            // A moment later each part has settled on the cave's floor (the ground it stands on) and knows it.
            Seconds(3f);
            Assert.All(larder, part =>
            {
                Assert.True(HabitatFloorSnap.IsDone(part.gameObject));
                Assert.Equal(cave.transform.position.y, part.transform.position.y, 2);
            });
        }
    }
}
