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
    /// The world's own flows as time passes and the player stands in it: hives gather honey, creatures spawn around the
    /// player, the zones around the player get their vegetation, the shelter and the fire warm the player, mornings come.
    /// </summary>
    public class FlowWorldTests
    {
        /// <summary>Moves the local player to a spot of the test's own, far from the others' (back afterwards).</summary>
        private static Vector3 Spot(RulesStage stage, float x, float z)
        {
            Vector3 before = Me.transform.position;
            stage.Later(() => Me.transform.position = before);
            var spot = new Vector3(x, ZoneSystem.instance.m_groundLevel, z);
            Me.transform.position = spot;
            return spot;
        }

        [Fact]
        public void HoneyGathersInAHiveOfItsBiomeAndNotOutside()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, -4000f, -4000f);
            stage.World(RulesStage.Area(Heightmap.Biome.Plains, spot.x, spot.z - 200f, spot.x + 200f, spot.z + 200f));
            Beehive heath = Place(stage, "KM_piece_HiveHeather", spot + Vector3.right * 4f).GetComponent<Beehive>();
            Beehive meadow = Place(stage, "KM_piece_HiveHeather", spot + Vector3.left * 4f).GetComponent<Beehive>();
            Assert.Equal(0, heath.GetHoneyLevel());

            // Two and a half honey times: two honeys in the Plains, none in the Meadows.
            Seconds(2.5f * heath.m_secPerUnit, 10f);
            Assert.Equal(2, heath.GetHoneyLevel());
            Assert.Equal(0, meadow.GetHoneyLevel());
        }

        /// <summary>The creatures that came within 150 m of the spot while the time passed (taken away again after).</summary>
        private static int SpawnedAround(RulesStage stage, Vector3 spot, float seconds)
        {
            var before = new HashSet<Character>(Character.GetAllCharacters());
            Seconds(seconds, 2f);
            List<Character> came = Character.GetAllCharacters()
                .Where(c => c && !c.IsPlayer() && !before.Contains(c) && Utils.DistanceXZ(c.transform.position, spot) < 150f).ToList();
            stage.Later(() => { foreach (Character c in came) if (c) Object.DestroyImmediate(c.gameObject); });
            return came.Count;
        }

        [Fact]
        public void DrinkingTheWildHuntMeadBringsMoreCreaturesInTheSameTime()
        {
            using var stage = new RulesStage();
            ClearStatuses(stage, HuntMeads.WildHunt);
            const float time = 590f;

            int without = SpawnedAround(stage, Spot(stage, -5000f, -5000f), time);

            Vector3 spot = Spot(stage, -5000f, -5700f);
            Inventory inventory = Me.GetInventory();
            ItemDrop mead = ObjectDB.instance.GetItemPrefab("KM_MeadWildHunt").GetComponent<ItemDrop>();
            inventory.AddItem(mead.gameObject, 1);
            ItemDrop.ItemData drink = inventory.GetAllItems().First(i => i.m_shared.m_name == mead.m_itemData.m_shared.m_name);
            Me.UseItem(inventory, drink, true);
            Assert.True(Me.GetSEMan().HaveStatusEffect(HuntMeads.WildHunt));
            int with = SpawnedAround(stage, spot, time);

            // Twice as often and twice as many: the spawn rules of the Meadows fill their doubled caps in the same time.
            Assert.True(without > 0, "no creature came without the mead");
            Assert.True(with >= 2 * without, $"{with} creatures with the mead, {without} without");
        }

        [Fact]
        public void TheModsWildPlantsGrowInTheZonesAroundThePlayerAtTreeFeet()
        {
            using var stage = new RulesStage();
            Vector3 spot = new Vector3(-6246f, 0f, -6283f);
            Spot(stage, spot.x, spot.z);
            PlayerLoop.Step(0.1f);

            // The zones around the player are made, with the game's trees and rocks and the plug-in's plants.
            Vector2s here = ZoneSystem.GetZone(Me.transform.position);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    Assert.True(ZoneSystem.instance.IsZoneGenerated(new Vector2s(here.x + x, here.y + y)));
            List<GameObject> Near(string prefab) => ZNetScene.instance.m_instances.Values
                .Where(v => v && Utils.GetPrefabName(v.gameObject) == prefab && Utils.DistanceXZ(v.transform.position, spot) < 100f)
                .Select(v => v.gameObject).ToList();

            // A tree-foot plant settles on the ground beside the trunk of a tree it grows under.
            List<GameObject> burdock = Near("KM_Pickable_Burdock");
            Assert.NotEmpty(burdock);
            Assert.All(burdock, b => Assert.Equal(HabitatSnap.Ground, HabitatSnap.StateOf(b)));
            Assert.True(Habitat.TryGetRule("KM_Pickable_Burdock", out HabitatRule underTrees));
            List<TreeBase> trees = Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(t => underTrees.Anchors.Any(a => Utils.GetPrefabName(t.gameObject).StartsWith(a))).ToList();
            Assert.Contains(burdock, b => trees.Any(t =>
                Utils.DistanceXZ(t.transform.position, b.transform.position) is > 0.4f and < 2.1f));
        }

        [Fact]
        public void AfterTwentySecondsUnderARoofByABurningBastuStoveThePlayerIsWarm()
        {
            using var stage = new RulesStage();
            ClearStatuses(stage, "Warm", "Cozy", "CampFire", "Rested", "Wet");
            Vector3 spot = Spot(stage, -7000f, -7000f);
            Fireplace stove = Place(stage, Bastu.StoveId, spot + Vector3.right * 2f).GetComponent<Fireplace>();
            bool Warm() => Me.GetSEMan().GetStatusEffects().Any(s => s.m_name == Bastu.WarmName);

            // In the open the stove only warms the hands.
            Seconds(Bastu.SweatSeconds + 5f, 0.5f);
            Assert.True(stove.IsBurning());
            Assert.False(Me.InShelter());
            Assert.False(Warm());

            // Under a roof the player sweats, and after twenty seconds is warm.
            Place(stage, "wood_roof", spot + Vector3.up * 3f);
            Seconds(Bastu.SweatSeconds - 2f, 0.5f);
            Assert.True(Me.InShelter());
            Assert.False(Warm());
            Seconds(5f, 0.5f);
            Assert.True(Warm());
        }

        [Fact]
        public void OnTheMorningTheTomteEatsThePorridgeUnderTheRoofAndLeavesHisCap()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, -7500f, -7000f);
            Place(stage, "piece_workbench", spot + Vector3.left * 3f);
            Vector3 table = spot + Vector3.forward * 4f;   // beyond the player's pickup reach
            Place(stage, "wood_roof", table + Vector3.up * 3f);
            ItemDrop porridge = ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab("YggdrasilPorridge").GetComponent<ItemDrop>().m_itemData,
                1, table, Quaternion.identity);
            stage.Later(() => { if (porridge) Object.DestroyImmediate(porridge.gameObject); });
            List<ItemDrop> Caps() => ItemDrop.s_instances
                .Where(i => i && Utils.GetPrefabName(i.gameObject) == Mysteries.Cap && Utils.DistanceXZ(i.transform.position, table) < 2f).ToList();
            stage.Later(() => { foreach (ItemDrop cap in Caps()) Object.DestroyImmediate(cap.gameObject); });

            // Until the next morning the bowl stays; the morning after, it is eaten and the cap lies in its place.
            EnvMan env = EnvMan.instance;
            float untilMorning = ((env.GetDayFraction() < EnvMan.MorningFraction ? 0f : 1f) + EnvMan.MorningFraction
                - env.GetDayFraction()) * env.m_dayLengthSec;
            Seconds(untilMorning - 10f, 5f);
            Assert.True(porridge);
            Assert.Empty(Caps());
            Seconds(20f, 5f);
            Assert.False(porridge);
            Assert.Single(Caps());
        }
    }
}
