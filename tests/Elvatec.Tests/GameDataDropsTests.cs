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
    /// What the game's objects carry (weathers, drops, woods, chest contents), reached through the plug-in's jobs: each
    /// test acts through the game's own methods (forcing a weather, picking, hitting, drinking, passing time with
    /// frames, placing a chest) and checks what the plug-in's code makes of it.
    /// </summary>
    public class GameDataDropsTests
    {
        /// <summary>Moves the local player to an empty spot of the test's own (back afterwards).</summary>
        private static Vector3 Spot(RulesStage stage, float x) => Play.Spot(stage, x, 7000f);

        /// <summary>Everything networked that the test leaves within the radius (logs, stumps, drops) goes at the end.</summary>
        private static void SweepLater(RulesStage stage, Vector3 at, float radius) => stage.Later(() =>
        {
            foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (view && view.gameObject != Me.gameObject && Vector3.Distance(view.transform.position, at) <= radius)
                    Object.DestroyImmediate(view.gameObject);
        });

        /// <summary>The items of the prefab lying within the radius, counted by stack.</summary>
        private static int Lying(string prefab, Vector3 at, float radius) => ItemDrop.s_instances
            .Where(d => d && Utils.GetPrefabName(d.gameObject) == prefab && Vector3.Distance(d.transform.position, at) <= radius)
            .Sum(d => d.m_itemData.m_stack);

        private static List<T> Near<T>(string prefab, Vector3 at, float radius) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(c => c && Utils.GetPrefabName(c.gameObject) == prefab && Vector3.Distance(c.transform.position, at) <= radius)
                .ToList();

        /// <summary>Game time passes, frame by frame (half a minute each).</summary>
        private static void Pass(float seconds)
        {
            for (float t = 0f; t < seconds; t += 30f) PlayerLoop.Step(30f);
        }

        /// <summary>An axe's blow: slash and chop damage, struck by the local player.</summary>
        private static HitData Chop(Vector3 at)
        {
            var hit = new HitData { m_toolTier = 4, m_point = at, m_dir = Vector3.forward };
            hit.m_damage.m_slash = 200f;
            hit.m_damage.m_chop = 200f;
            hit.SetAttacker(Me);
            return hit;
        }

        // ---- Weather: regrowth of wild finds ----

        [Fact]
        public void ForcedRainMakesAPickedWildLeekRegrowTwoAndAHalfTimesFaster()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9100f);
            SweepLater(stage, spot, 10f);
            EnvMan env = EnvMan.instance;
            string forced = env.GetEnvironmentOverride();
            stage.Later(() => env.SetForceEnvironment(forced));
            env.SetForceEnvironment("Rain");
            Assert.True(env.GetCurrentEnvironment().m_isWet);

            Pickable leek = Place(stage, "KM_Pickable_WildLeek", spot + Vector3.forward * 2f).GetComponent<Pickable>();
            Example.Program.Steps(1);
            Assert.True(leek.Interact(Me, false, false));
            Assert.True(leek.GetPicked());
            Assert.True(Lying("KM_WildLeek", spot, 5f) > 0);

            // A damp plant in the rain grows back in 1 / 2.5 of its time: not before, but soon after.
            float rainSeconds = leek.m_respawnTimeMinutes * 60f / 2.5f;
            Pass(rainSeconds * 0.9f);
            Assert.True(leek.GetPicked());
            Pass(rainSeconds * 0.2f);
            Assert.False(leek.GetPicked());
        }

        // ---- Trophies ----

        [Fact]
        public void SkadisMeadMakesAGreydwarfDropItsTrophyFiveTimesAsOften()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9200f);
            SweepLater(stage, spot, 10f);
            GameObject greydwarf = Place(stage, "Greydwarf", spot + Vector3.forward * 3f);
            Example.Program.Steps(1);
            var drops = greydwarf.GetComponent<CharacterDrop>();
            CharacterDrop.Drop trophy = drops.m_drops.Single(d => d.m_prefab.name == "TrophyGreydwarf");
            float chance = trophy.m_chance;

            // The player strikes it (the last hit counts for the drops), and the game rolls its drops as on its death.
            var hit = new HitData { m_point = greydwarf.transform.position };
            hit.m_damage.m_slash = 1f;
            hit.SetAttacker(Me);
            greydwarf.GetComponent<Character>().Damage(hit);
            Assert.False(greydwarf.GetComponent<Character>().IsDead());
            float Rate()
            {
                const int rolls = 2000;
                return Enumerable.Range(0, rolls).Count(_ => drops.GenerateDropList().Any(d => d.Key == trophy.m_prefab)) / (float)rolls;
            }
            Assert.InRange(Rate(), chance - 0.04f, chance + 0.04f);

            ItemDrop mead = ObjectDB.instance.GetItemPrefab("KM_MeadSkadi").GetComponent<ItemDrop>();
            StatusEffect buff = mead.m_itemData.m_shared.m_consumeStatusEffect;
            SEMan seman = Me.GetSEMan();
            stage.Later(() => seman.RemoveStatusEffect(buff.NameHash(), true));
            Inventory inventory = Me.GetInventory();
            ItemDrop.ItemData drink = inventory.AddItem(mead.gameObject, 1);
            Assert.True(Me.ConsumeItem(inventory, drink));
            Assert.True(seman.HaveStatusEffect(buff.NameHash()));

            float boosted = Mathf.Min(1f, chance * 5f);
            Assert.InRange(Rate(), boosted - 0.05f, boosted + 0.05f);
            // The raised chance was only for the rolls: the creature's own stays.
            Assert.Equal(chance, trophy.m_chance);
        }

        // ---- Felling ----

        [Fact]
        public void AFelledOakGivesLogsHalvesAndWoodAndItsStumpsHeartwoodKnots()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9300f);
            Vector3 at = spot + Vector3.forward * 6f;
            SweepLater(stage, at, 20f);
            TreeBase oak = Place(stage, "Oak1", at).GetComponent<TreeBase>();
            string stub = Utils.GetPrefabName(oak.m_stubPrefab);
            Example.Program.Steps(1);

            oak.Damage(Chop(at));
            Example.Program.Steps(1);
            Assert.False(oak);
            TreeLog log = Near<TreeLog>("Oak_log", at, 5f).Single();
            Destructible ownStump = Near<Destructible>(stub, at, 1f).Single();

            log.Damage(Chop(log.transform.position));
            Example.Program.Steps(1);
            List<TreeLog> halves = Near<TreeLog>("Oak_log_half", at, 8f);
            Assert.Equal(2, halves.Count);
            foreach (TreeLog half in halves) half.Damage(Chop(half.transform.position));
            Example.Program.Steps(1);
            Assert.Empty(Near<TreeLog>("Oak_log_half", at, 8f));
            Assert.True(Lying("Wood", at, 8f) > 0);
            Assert.True(Lying("FineWood", at, 8f) > 0);

            // Its stump and more of the kind: now and then one gives a heartwood knot.
            var stumps = new List<Destructible> { ownStump };
            for (int i = 1; i < 100; i++)
                stumps.Add(Place(stage, stub, at + new Vector3(i % 10 - 4.5f, 0f, i / 10 - 4.5f)).GetComponent<Destructible>());
            Example.Program.Steps(1);
            foreach (Destructible stump in stumps) stump.Damage(Chop(stump.transform.position));
            Example.Program.Steps(1);
            Assert.Empty(Near<Destructible>(stub, at, 10f));
            Assert.InRange(Lying(Lumber.Knot, at, 10f), 1, 30);
        }

        [Fact]
        public void AGrownOrchardTreeFelledGivesItsOrchardWood()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9400f);
            Vector3 at = spot + Vector3.forward * 6f;
            SweepLater(stage, at, 20f);
            OrchardWood wood = Orchard.Woods.First(w => w.ToolTier == 0);
            TreeDef def = ContentLoader.Trees.First(t => t.Id == wood.Tree);

            // Planted as a sapling, it grows into a young tree and, an hour later, a grown one.
            Place(stage, def.SaplingId, at);
            Example.Program.Steps(1);
            float growTime = ZNetScene.instance.GetPrefab(def.SaplingId).GetComponent<Plant>().m_growTimeMax;
            Pass(growTime + 60f);
            OrchardTree tree = Near<OrchardTree>(wood.Tree, at, 1f).Single();
            Assert.False(tree.IsMature());
            Pass(Orchard.MatureSeconds + 60f);
            Assert.True(tree.IsMature());

            tree.GetComponent<Destructible>().Damage(Chop(at));
            Example.Program.Steps(1);
            Assert.False(tree);
            foreach (TreeLog log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)
                         .Where(l => l && Vector3.Distance(l.transform.position, at) < 5f).ToList())
                log.Damage(Chop(log.transform.position));
            Example.Program.Steps(1);
            List<TreeLog> halves = Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)
                .Where(l => l && Vector3.Distance(l.transform.position, at) < 8f).ToList();
            Assert.NotEmpty(halves);
            foreach (TreeLog half in halves) half.Damage(Chop(half.transform.position));
            Example.Program.Steps(1);

            Assert.Equal(Orchard.FellingWood[wood.Tree], Lying(wood.Item, at, 10f));
        }

        // ---- Chest finds ----

        [Fact]
        public void AMeadowsTreasureChestGetsFindsOfItsPool()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9500f);
            const string chest = "TreasureChest_meadows_01";
            ChestFindDef rule = Loot.ChestRule(chest);
            Assert.NotNull(rule);

            // Each chest of a location fills itself once; about one in five holds finds of the pool besides its own items.
            int withFinds = 0;
            for (int i = 0; i < 50; i++)
            {
                Container container = Place(stage, chest, spot + new Vector3(i % 10, 0f, 3f + i / 10)).GetComponent<Container>();
                List<ItemDrop.ItemData> items = container.GetInventory().GetAllItems();
                Assert.Contains(items, item => container.m_defaultItems.m_drops.Any(d => d.m_item == item.m_dropPrefab));
                if (items.Any(item => rule.Pool.Entries.Any(e => e.Item == Utils.GetPrefabName(item.m_dropPrefab)))) withFinds++;
            }
            Assert.InRange(withFinds, 1, 30);
        }
    }
}
