/*
 * Reaches the plug-in's Harmony patches through the game's own methods (GetAvailableItems,
 * AddStatusEffect, ConsumeItem, HaveRequirements, GetAmount, Interact) and checks their results
 * against the game's rules or the plug-in's constants. Every test saves the state it touches and
 * queues the restore with stage.Later on a disposed RulesStage. Switches such as EnabledForTest,
 * EnabledOverride, VanillaModeForTest and the chance overrides are flipped within one test, so the
 * patched and unpatched results can be compared side by side. Where a patch rolls dice, Random is
 * seeded, so the outcome can be predicted from the first Random.value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// The plug-in's Harmony patches, reached through the game's own methods as the game calls them, on the local
    /// player and instances of the game's (and the plug-in's) prefabs. Each test compares with what the game's own
    /// rule gives, or with the plug-in's own rules and constants.
    /// </summary>
    public class PatchTests
    {
        // ---- Patches: trader offers ----

        [Fact]
        public void HaldorListsThePluginsOffersWhoseKeysAreMet()
        {
            using var stage = new RulesStage();
            Spot(stage, 9000f);
            // The quest key is cleared first, so Njord's line starts out hidden.
            stage.GlobalKey(NjordsRod.QuestKey, false);
            Trader haldor = Place(stage, "Haldor", Me.transform.position + Vector3.forward * 3f).GetComponent<Trader>();

            // The list is fetched again on each call, so changes to global keys show up.
            List<string> Listed() => haldor.GetAvailableItems().Where(t => t.m_prefab).Select(t => t.m_prefab.name).ToList();
            // Only offers with AddRows of zero are compared here.
            List<TraderOfferDef> ours = ContentLoader.Offers.Where(o => o.Trader == "Haldor" && o.AddRows == 0).ToList();
            Assert.NotEmpty(ours);

            List<string> listed = Listed();
            foreach (TraderOfferDef offer in ours)
            {
                // The expected visibility uses the same two tests the shop uses: OfferVisible for
                // Me, and an item prefab that exists in ObjectDB.
                bool visible = Patches.OfferVisible(offer, Me) && ObjectDB.instance.GetItemPrefab(offer.Item);
                // The message tells which way the mismatch went.
                Assert.True(visible == listed.Contains(offer.Item), offer.Item + (visible ? " missing" : " listed though hidden"));
            }
            // The game's own shop (Haldor's prefab list) stays in the list.
            foreach (Trader.TradeItem own in haldor.m_items.Where(t => t.m_prefab && string.IsNullOrEmpty(t.m_requiredGlobalKey)))
                Assert.Contains(own.m_prefab.name, listed);

            // Njord's line needs the key Haldor sets when he gets his fish.
            Assert.DoesNotContain(NjordsRod.Line, listed);
            // Setting the quest key must make Njord's line appear on the next call.
            stage.GlobalKey(NjordsRod.QuestKey, true);
            Assert.Contains(NjordsRod.Line, Listed());
            // Asked twice, each offer is there once.
            Assert.Equal(1, haldor.GetAvailableItems().Count(t => t.m_prefab && t.m_prefab.name == NjordsRod.Line));
        }

        // ---- Patches: blocked statuses ----

        [Fact]
        public void AnActiveBuffRefusesTheStatusesItBlocks()
        {
            using var stage = new RulesStage();
            // The first buff whose BlockStatus names Cold; First throws if none does.
            BuffDef def = ContentLoader.Sets.SelectMany(s => s.Buffs).First(b => b.BlockStatus != null && b.BlockStatus.Contains("Cold"));
            StatusEffect buff = ObjectDB.instance.GetStatusEffect(def.Id.GetStableHashCode());
            // The assert relies on Unity's bool conversion: a null status effect fails with the
            // buff's id as the message.
            Assert.True(buff, def.Id);
            // A fresh SE_Stats named Cold, so its NameHash matches the name that the buff's
            // BlockStatus lists.
            var cold = ScriptableObject.CreateInstance<SE_Stats>();
            cold.name = "Cold";
            cold.m_name = "$se_cold_name";
            SEMan seman = Me.GetSEMan();
            // Both effects are removed first, so neither one left from earlier changes the result.
            seman.RemoveStatusEffect(cold.NameHash(), true);
            seman.RemoveStatusEffect(buff.NameHash(), true);
            stage.Later(() =>
            {
                seman.RemoveStatusEffect(cold.NameHash(), true);
                seman.RemoveStatusEffect(buff.NameHash(), true);
                // The created ScriptableObject is destroyed once the effects are gone.
                Object.DestroyImmediate(cold);
            });

            // Without the buff the game adds the status as usual.
            Assert.NotNull(seman.AddStatusEffect(cold, true));
            // Without the buff the game keeps Cold as usual.
            Assert.True(seman.HaveStatusEffect(cold.NameHash()));

            // The buff ends a running status at once, and refuses it while it runs.
            Assert.NotNull(seman.AddStatusEffect(buff, true));
            // Adding the buff removes a Cold that is already running.
            Assert.False(seman.HaveStatusEffect(cold.NameHash()));
            // While the buff runs, AddStatusEffect refuses Cold and returns null.
            Assert.Null(seman.AddStatusEffect(cold, true));
            Assert.False(seman.HaveStatusEffect(cold.NameHash()));

            // Gone again with the buff.
            seman.RemoveStatusEffect(buff.NameHash(), true);
            // Once the buff is gone, Cold is accepted again.
            Assert.NotNull(seman.AddStatusEffect(cold, true));
        }

        // ---- Patches: eating ----

        [Fact]
        public void EatingFuguPoisonsWhenTheRollIsBelowTheChanceAndThorsSoupKnowsItsDay()
        {
            using var stage = new RulesStage();
            Random.State state = Random.state;
            // The global Random state is restored, because the test reseeds it many times.
            stage.Later(() => Random.state = state);
            var foods = new List<Player.Food>(Me.GetFoods());
            // Foods and status effects are put back wholesale, because eating in the loop replaces
            // them.
            stage.Later(() => { Me.GetFoods().Clear(); Me.GetFoods().AddRange(foods); });
            SEMan seman = Me.GetSEMan();
            var running = new List<StatusEffect>(seman.m_statusEffects);
            stage.Later(() => { seman.m_statusEffects.Clear(); seman.m_statusEffects.AddRange(running); });
            int poison = Patches.FuguPoison.GetStableHashCode();
            int thor = Patches.ThorsDayBuff.GetStableHashCode();

            ItemDrop.ItemData Fresh(string id)
            {
                ItemDrop drop = GameItem(id);
                // Each meal is a clone with m_dropPrefab set back to its prefab, as items in an
                // inventory carry it.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = drop.gameObject;
                return item;
            }
            bool Poisoned(int seed)
            {
                // Foods and effects are cleared before each meal, so the fugu can be eaten again
                // and no earlier poison carries over.
                Me.GetFoods().Clear();
                seman.RemoveAllStatusEffects(true);
                // The same seed as the prediction, so the patch draws the same first Random.value.
                Random.InitState(seed);
                Assert.True(Me.ConsumeItem(null, Fresh(Patches.FuguItem)));
                return seman.HaveStatusEffect(poison);
            }

            int hits = 0, misses = 0;
            for (int seed = 1; seed <= 60; seed++)
            {
                Random.InitState(seed);
                // The prediction assumes the patch compares the first Random.value after seeding
                // against 0.2: a seed whose first value is 0.13 must poison, one giving 0.5 must
                // not.
                bool below = Random.value < 0.2f;
                Assert.Equal(below, Poisoned(seed));
                if (below) hits++; else misses++;
            }
            // Sixty seeds must produce both outcomes, so both branches of the roll are exercised.
            Assert.True(hits > 0 && misses > 0, $"{hits} poisoned, {misses} not");

            Me.GetFoods().Clear();
            seman.RemoveAllStatusEffects(true);
            Assert.True(Me.ConsumeItem(null, Fresh(Patches.ThorsSoupItem)));
            // The Thor's Day buff must be present exactly when the local date is a Thursday.
            Assert.Equal(DateTime.Now.DayOfWeek == DayOfWeek.Thursday, seman.HaveStatusEffect(thor));
        }

        // ---- NearbyCraftingPatches ----

        [Fact]
        public void ChestsWithinTheRadiusPayForCraftingAfterTheInventory()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9100f);
            bool wasOn = NearbyCraftingPatches.EnabledForTest;
            stage.Later(() => NearbyCraftingPatches.EnabledForTest = wasOn);
            // The restore of the earlier setting is queued before the setting is switched on.
            NearbyCraftingPatches.EnabledForTest = true;
            ClearFromInventory(stage, "Wood");
            ClearFromInventory(stage, "Stone");
            ItemDrop wood = GameItem("Wood"), stone = GameItem("Stone");
            string woodName = wood.m_itemData.m_shared.m_name, stoneName = stone.m_itemData.m_shared.m_name;

            // A recipe of 5 wood and 3 stone, built here so the amounts are known.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_PatchTestsClub";
            recipe.m_item = GameItem("Club");
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wood, m_amount = 5 },
                new Piece.Requirement { m_resItem = stone, m_amount = 3 },
            };
            stage.Later(() => Object.DestroyImmediate(recipe));

            // With 2 wood in the bag and 4 wood and 3 stone in the chest four metres away,
            // together there are 6 wood and 3 stone.
            Me.GetInventory().AddItem(wood.gameObject, 2);
            Container chest = Place(stage, "piece_chest", spot + new Vector3(4f, 0f, 0f)).GetComponent<Container>();
            chest.GetInventory().AddItem(wood.gameObject, 4);
            chest.GetInventory().AddItem(stone.gameObject, 3);

            // The game counts the inventory only; with the setting on the chest counts too.
            NearbyCraftingPatches.EnabledForTest = false;
            // The bag alone holds 2 of the 5 wood, so the plain game says no.
            Assert.False(Me.HaveRequirements(recipe, false, 1));
            NearbyCraftingPatches.EnabledForTest = true;
            Assert.True(Me.HaveRequirements(recipe, false, 1));
            // Two crafts would need 10 wood and 6 stone, more than the 6 and 3 held together.
            Assert.False(Me.HaveRequirements(recipe, false, 1, 2));

            // Paying: the inventory's two first, the chest the rest.
            Me.ConsumeResources(recipe.m_resources, 1);
            // Paying 5 wood takes the bag's 2 first, then 3 of the chest's 4, which leaves 1 in
            // the chest.
            Assert.Equal(0, Me.GetInventory().CountItems(woodName));
            Assert.Equal(1, chest.GetInventory().CountItems(woodName));
            // All 3 stone came from the chest.
            Assert.Equal(0, chest.GetInventory().CountItems(stoneName));

            // A chest beyond Kistenradius is not counted.
            chest.GetInventory().AddItem(wood.gameObject, 9);
            // The chest now holds 10 wood and 9 stone, so the counts alone cannot fail the next
            // check.
            chest.GetInventory().AddItem(stone.gameObject, 9);
            Assert.True(Me.HaveRequirements(recipe, false, 1));
            // The player moves to 60 metres on the other side of the spot, 64 metres from the
            // chest.
            Me.transform.position = spot + new Vector3(-60f, 0f, 0f);
            Assert.False(Me.HaveRequirements(recipe, false, 1));
        }

        // ---- SecretPatches ----

        [Fact]
        public void ASecretRecipeIsDiscoveredOnlyAfterItsScrollIsRead()
        {
            using var stage = new RulesStage();
            bool? overrideBefore = SecretRecipes.EnabledOverride;
            stage.Later(() => SecretRecipes.EnabledOverride = overrideBefore);
            // With the override cleared, the plug-in's own setting decides, and it must be on.
            SecretRecipes.EnabledOverride = null;
            Assert.True(SecretRecipes.Enabled);

            ScrollDef scroll = Content.Biomes.Secrets.Scrolls.First(s => SecretRecipes.Recipes(s).Count > 0);
            Recipe recipe = SecretRecipes.Recipes(scroll)[0];
            // The scroll's known state and its unique key are saved before Forget clears them.
            bool known = SecretRecipes.Knows(Me, scroll), keyed = Me.HaveUniqueKey(scroll.UniqueKey);
            SecretRecipes.Forget(Me, scroll);
            stage.Later(() =>
            {
                SecretRecipes.Forget(Me, scroll);
                if (known) SecretRecipes.Learn(Me, scroll);
                // The key is set back to its earlier state in either direction, whatever Forget
                // and Learn did with it.
                if (keyed && !Me.HaveUniqueKey(scroll.UniqueKey)) Me.AddUniqueKey(scroll.UniqueKey);
                if (!keyed && Me.HaveUniqueKey(scroll.UniqueKey)) Me.RemoveUniqueKey(scroll.UniqueKey);
            });
            // The player knows every material and station the recipe needs, so the game alone would discover it.
            var materials = recipe.m_resources.Where(r => r?.m_resItem).Select(r => r.m_resItem.m_itemData.m_shared.m_name)
                .Where(n => !Me.IsKnownMaterial(n)).ToList();
            // Only the materials that were missing are added, and only those are removed
            // afterwards.
            foreach (string material in materials) Me.m_knownMaterial.Add(material);
            stage.Later(() => materials.ForEach(m => Me.m_knownMaterial.Remove(m)));
            var stations = new Dictionary<string, int>(Me.m_knownStations);
            stage.Later(() => { Me.m_knownStations.Clear(); foreach (var pair in stations) Me.m_knownStations[pair.Key] = pair.Value; });
            // The station is made known at least at level one, or at the recipe's minimum level if
            // that is higher.
            if (recipe.m_craftingStation)
                Me.m_knownStations[recipe.m_craftingStation.m_name] = Math.Max(recipe.m_minStationLevel, 1);

            // With secret recipes switched off, the game alone discovers the recipe.
            SecretRecipes.EnabledOverride = false;
            Assert.True(Me.HaveRequirements(recipe, true, 0));
            SecretRecipes.EnabledOverride = null;
            // Switched back on, the recipe stays undiscovered while its scroll is not learned.
            Assert.False(Me.HaveRequirements(recipe, true, 0));
            // Learning the scroll returns true and makes the recipe discoverable.
            Assert.True(SecretRecipes.Learn(Me, scroll));
            Assert.True(Me.HaveRequirements(recipe, true, 0));
        }

        // ---- ForgePatches / RefiningPatches ----

        [Fact]
        public void AForgedToolsUpgradeCostsFollowTheForgeCurve()
        {
            // Only the host is started; this test changes nothing and needs no stage.
            Host.Start();
            int checkedRows = 0;
            foreach (ForgeTool tool in Forge.Tools)
            {
                // The tool's recipe is found by item name; a missing recipe fails with the tool's
                // id.
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == tool.Id);
                Assert.True(recipe, "recipe of " + tool.Id);
                foreach (Piece.Requirement row in recipe.m_resources.Where(r => r?.m_resItem))
                {
                    // The slot is the last ForgeSlot whose item matches the row, so when two slots
                    // share an item the later one is checked.
                    ForgeSlot slot = Enum.GetValues(typeof(ForgeSlot)).Cast<ForgeSlot>().Last(s => tool.Item(s) == row.m_resItem.name);
                    // Level 1 is the craft itself: the game's own amount.
                    Assert.Equal(row.m_amount, row.GetAmount(1));
                    // Sampled levels from 2 up to 50 must match the forge curve of tool.Cost for
                    // that slot.
                    foreach (int level in new[] { 2, 10, 25, 50 })
                        Assert.Equal(tool.Cost(slot, level), row.GetAmount(level));
                    checkedRows++;
                }
            }
            // At least two rows per tool, so a tool whose rows were all skipped by the filter
            // shows up.
            Assert.True(checkedRows >= 2 * Forge.Tools.Length);
        }

        [Fact]
        public void PastTheTopQualityAnUpgradeWantsMoreIdols()
        {
            using var stage = new RulesStage();
            bool vanillaBefore = Refining.VanillaModeForTest;
            // The idol from IdolId(2, false) and iron serve as the test's two resources.
            ItemDrop sword = GameItem("SwordIron"), idol = GameItem(Refining.IdolId(2, false)), iron = GameItem("Iron");
            float chanceBefore = idol.m_itemData.m_shared.m_upgradeChance;
            int topBefore = sword.m_itemData.m_shared.m_maxQuality;
            // The sword's top quality is lowered to 4 for the test and restored afterwards.
            sword.m_itemData.m_shared.m_maxQuality = 4;
            // The game's amount for levels above one is m_amountPerLevel times (level minus one),
            // so iron at level 6 is 10 × 5 = 50.
            var metal = new Piece.Requirement { m_resItem = iron, m_amount = 20, m_amountPerLevel = 10 };
            // Idols cost a flat 3 and are marked as the upgrader resource.
            var idols = new Piece.Requirement { m_resItem = idol, m_amount = 3, m_amountPerLevel = 0, m_upgraderResource = true };
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = sword;
            recipe.m_resources = new[] { metal, idols };
            // The recipe goes into ObjectDB so that Resolve can find it.
            ObjectDB.instance.m_recipes.Add(recipe);
            stage.Later(() =>
            {
                ObjectDB.instance.m_recipes.Remove(recipe);
                sword.m_itemData.m_shared.m_maxQuality = topBefore;
                Refining.VanillaModeForTest = vanillaBefore;
                Refining.Resolve();
                idol.m_itemData.m_shared.m_upgradeChance = chanceBefore;
                Object.DestroyImmediate(recipe);
            });
            Refining.VanillaModeForTest = false;
            // Resolve is run after changing the mode, and again in the cleanup after it is set
            // back.
            Refining.Resolve();

            // Up to one past the top the game's own amount, then the Kinger's Feast amount; other rows stay.
            Assert.Equal(idols.m_amount, idols.GetAmount(5));
            // Past level 5, one above the top of 4, the idol amount follows IdolCost with the
            // level counted from 4: levels 6, 7 and 9 give steps 2, 3 and 5.
            foreach (int level in new[] { 6, 7, 9 })
                Assert.Equal(Refining.IdolCost(idols.m_amount, level - 4), idols.GetAmount(level));
            // The fixed figure pins down the curve: IdolCost of 3 idols at step 2 must be 6.
            Assert.Equal(6, idols.GetAmount(6));
            // The iron row keeps the game's rule: 10 × (6 − 1) = 50.
            Assert.Equal(50, metal.GetAmount(6));

            Refining.VanillaModeForTest = true;
            // In vanilla mode, level 7 costs the flat 3 again.
            Assert.Equal(idols.m_amount, idols.GetAmount(7));
        }

        // ---- CookbookPatches ----

        [Fact]
        public void AtTheCookbookEveryCookingRecipeIsListed()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9300f);
            CraftingStation before = Me.GetCurrentCraftingStation();
            stage.Later(() => Me.m_currentStation = before);
            var filter = new List<string>(Player.s_FilterCraft);
            stage.Later(() => { Player.s_FilterCraft.Clear(); Player.s_FilterCraft.AddRange(filter); });
            // The craft filter is cleared, so no filter hides recipes from either list.
            Player.s_FilterCraft.Clear();

            CraftingStation book = Place(stage, Cookbook.Id, spot + Vector3.forward).GetComponent<CraftingStation>();
            CraftingStation bench = Place(stage, "piece_workbench", spot + Vector3.back).GetComponent<CraftingStation>();

            var atBench = new List<Recipe>();
            Me.m_currentStation = bench;
            // The workbench list is taken first, to check that cookbook recipes stay off it.
            Me.GetAvailableRecipes(ref atBench);

            var atBook = new List<Recipe>();
            Me.m_currentStation = book;
            Me.GetAvailableRecipes(ref atBook);
            // At the book the list must equal Cookbook.Recipes() item for item, in the same order.
            Assert.Equal(Cookbook.Recipes(), atBook);
            // The book lists recipes of plug-in items whose names Me has not learned yet as well.
            Assert.Contains(atBook, r => r.m_item.name.StartsWith("KM_") && !Me.m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name));
            Assert.DoesNotContain(atBench, r => r.m_craftingStation && r.m_craftingStation.m_name == Cookbook.StationName);
        }

        // ---- SmokehousePatches ----

        [Fact]
        public void TakingFromTheSmokehouseHandsOutItsFullYield()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9400f);
            // A way that yields more than one, so its result differs from the game's single item.
            Smokehouse.Way way = Smokehouse.Ways.First(w => w.Station == Smokehouse.House && w.Yield > 1);

            int Take(string station, Vector3 at)
            {
                CookingStation cooker = Place(stage, station, at).GetComponent<CookingStation>();
                // Slot 0 is filled through the ZDO with the way's output and status 1 instead of
                // cooking it.
                ZDO zdo = cooker.m_nview.GetZDO();
                zdo.Set("slot0", way.To);
                zdo.Set("slotstatus0", 1);
                // Existing drops are noted, so only the drops made by taking are counted.
                var seen = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                // Interact must report that something was taken.
                Assert.True(cooker.Interact(Me, false, false));
                List<ItemDrop> made = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => !seen.Contains(d) && Utils.GetPrefabName(d.gameObject) == way.To).ToList();
                made.ForEach(d => stage.Later(() => { if (d) Object.DestroyImmediate(d.gameObject); }));
                return made.Sum(d => d.m_itemData.m_stack);
            }

            // The smokehouse hands out YieldOf for the output, and YieldOf must equal the way's
            // Yield.
            Assert.Equal(Smokehouse.YieldOf(way.To), Take(Smokehouse.House, spot + Vector3.forward * 3f));
            Assert.Equal(way.Yield, Smokehouse.YieldOf(way.To));
            // A plain cooking station gives the game's one.
            Assert.Equal(1, Take(way.OldStation, spot + Vector3.back * 3f));
        }

        // ---- LootPatches ----

        [Fact]
        public void ATreasureChestGetsOneOrTwoFindsOfItsPool()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9500f);
            // Both overrides are saved, and the scroll chance is set to zero so that no scroll
            // lands among the finds.
            float? chestBefore = Loot.ChestChanceOverride, scrollBefore = SecretRecipes.ChanceOverride;
            stage.Later(() => { Loot.ChestChanceOverride = chestBefore; SecretRecipes.ChanceOverride = scrollBefore; });
            SecretRecipes.ChanceOverride = 0f;

            // The first chest rule whose chest prefab exists in ZNetScene.
            ChestFindDef rule = LootTables.Chests.First(r => ZNetScene.instance.GetPrefab(r.Chest));
            // ChestRule must return that same rule object for the chest's name.
            Assert.Same(rule, Loot.ChestRule(rule.Chest));

            // What the chest's own default table put in is not a find.
            List<ItemDrop.ItemData> Finds(GameObject chest) => chest.GetComponent<Container>().GetInventory().GetAllItems()
                .Where(item => !chest.GetComponent<Container>().m_defaultItems.m_drops.Any(d => d.m_item == item.m_dropPrefab)).ToList();

            Loot.ChestChanceOverride = 0f;
            // At chance zero a new chest holds nothing beyond its default table.
            Assert.Empty(Finds(Place(stage, rule.Chest, spot)));

            Loot.ChestChanceOverride = 1f;
            // At chance one, each of ten fresh chests, set one metre further along each time, must
            // hold one or two finds.
            for (int i = 0; i < 10; i++)
            {
                List<ItemDrop.ItemData> found = Finds(Place(stage, rule.Chest, spot + Vector3.right * (i + 1)));
                Assert.InRange(found.Count, 1, 2);
                foreach (ItemDrop.ItemData item in found)
                {
                    // Each find must be an entry of the rule's pool, matched by prefab name, with
                    // a stack between the entry's Min and Max inclusive.
                    LootEntry entry = rule.Pool.Entries.FirstOrDefault(e => e.Item == Utils.GetPrefabName(item.m_dropPrefab));
                    Assert.NotNull(entry);
                    Assert.InRange(item.m_stack, entry.Min, entry.Max);
                }
            }
        }

        // ---- SeasoningPatches ----

        [Fact]
        public void AMealEatenWithSeasoningInTheBagDigestsSlower()
        {
            using var stage = new RulesStage();
            var foods = new List<Player.Food>(Me.GetFoods());
            stage.Later(() => { Me.GetFoods().Clear(); Me.GetFoods().AddRange(foods); });
            // Seasoning marks live in m_customData under Seasoning.DataKey; the earlier value, or
            // its absence, is restored afterwards.
            bool hadMarks = Me.m_customData.TryGetValue(Seasoning.DataKey, out string marks);
            stage.Later(() => { if (hadMarks) Me.m_customData[Seasoning.DataKey] = marks; else Me.m_customData.Remove(Seasoning.DataKey); });
            foreach (string spice in new[] { Seasoning.Leek, Seasoning.Meadow, Seasoning.Forest, Seasoning.Kings })
                ClearFromInventory(stage, spice);
            Me.GetFoods().Clear();
            Me.m_customData.Remove(Seasoning.DataKey);

            // Two plain meals of the plug-in (no status effect of their own), long enough to count down.
            List<ItemDrop> meals = ContentLoader.Items.Select(i => ObjectDB.instance.GetItemPrefab(i.Id)?.GetComponent<ItemDrop>())
                .Where(d => d && d.m_itemData.m_shared.m_food > 0f && d.m_itemData.m_shared.m_foodBurnTime > 100f
                            && !d.m_itemData.m_shared.m_consumeStatusEffect)
                .Take(2).ToList();
            // Two plain plug-in meals with food, a burn time above 100 seconds and no status
            // effect of their own must exist.
            Assert.Equal(2, meals.Count);
            ItemDrop.ItemData Meal(ItemDrop drop)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = drop.gameObject;
                return item;
            }

            // One pinch in the bag: the first meal takes it, the second is eaten plain.
            Me.GetInventory().AddItem(GameItem(Seasoning.Leek).gameObject, 1);
            Assert.True(Me.ConsumeItem(null, Meal(meals[0])));
            Assert.True(Me.ConsumeItem(null, Meal(meals[1])));
            Assert.Equal(0, Me.GetInventory().CountItems(GameItem(Seasoning.Leek).m_itemData.m_shared.m_name));
            // The mark, keyed by the meal's prefab name, records the leek's SlowerOf fraction.
            Assert.Equal(Seasoning.SlowerOf(Seasoning.Leek), Seasoning.Marks(Me)[meals[0].name]);
            Assert.False(Seasoning.Marks(Me).ContainsKey(meals[1].name));

            // Single throws if the meal appears twice in the food list.
            Player.Food Plate(ItemDrop drop) => Me.GetFoods().Single(f => f.m_name == drop.name);
            float seasoned = Plate(meals[0]).m_time, plain = Plate(meals[1]).m_time;
            // Ten seconds of digestion.
            Me.UpdateFood(10f, false);
            // The plain meal loses the full ten seconds, compared to three decimal places.
            Assert.Equal(plain - 10f, Plate(meals[1]).m_time, 3);
            // The seasoned meal loses ten seconds scaled by one minus the slower fraction: with
            // 0.25 it loses 7.5.
            Assert.Equal(seasoned - 10f * (1f - Seasoning.SlowerOf(Seasoning.Leek)), Plate(meals[0]).m_time, 3);
        }

        // ---- HerbShopPatches ----

        [Fact]
        public void TheHerbalistSellsHerStockOfKnownGoodsUntilBought()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9600f);
            GameObject go = Place(stage, "KM_HerbalistGuest", spot + Vector3.forward * 3f);
            Trader shop = go.GetComponent<Trader>();
            GuestVisitor herbalist = go.GetComponent<GuestVisitor>();
            Assert.True(herbalist && herbalist.Herbalist);
            // Setup must succeed before the shop's stock is read.
            Assert.True(herbalist.Setup(string.Empty, LootTier.Meadows, 0, long.MaxValue));

            // The player knows the plug-in's goods of the first stage, so there is stock to show.
            var learnt = ContentLoader.Items.Where(i => Loot.TierOf(i.Id) == LootTier.Meadows)
                .Select(i => ObjectDB.instance.GetItemPrefab(i.Id)?.GetComponent<ItemDrop>()).Where(d => d)
                .Select(d => d.m_itemData.m_shared.m_name).Where(n => !Me.IsKnownMaterial(n)).Distinct().ToList();
            // Only names not known before are added, and only those are removed afterwards.
            learnt.ForEach(n => Me.m_knownMaterial.Add(n));
            stage.Later(() => learnt.ForEach(n => Me.m_knownMaterial.Remove(n)));

            // ShopStock with the herbalist's tier and price seed gives the stock the shop is
            // expected to show.
            List<Trader.TradeItem> stock = HerbTrade.ShopStock(Me, herbalist.Tier, herbalist.PriceSeed);
            Assert.NotEmpty(stock);
            // Only buy keys starting with km_herb_ count, which keeps the herb stock apart from
            // the shop's other items.
            List<string> Keys() => shop.GetAvailableItems().Select(t => t.m_buyKey).Where(k => k.StartsWith("km_herb_")).ToList();
            // Both key lists are sorted, so only their contents are compared.
            Assert.Equal(stock.Select(t => t.m_buyKey).OrderBy(k => k), Keys().OrderBy(k => k));

            // A bought piece of stock is not offered again.
            string bought = stock[0].m_buyKey;
            bool had = Me.HaveUniqueKey(bought);
            // The bought item's unique key is set, and it is removed afterwards only if Me did not
            // have it before.
            Me.AddUniqueKey(bought);
            stage.Later(() => { if (!had) Me.RemoveUniqueKey(bought); });
            Assert.DoesNotContain(bought, Keys());
            // Exactly one entry less: the bought one.
            Assert.Equal(stock.Count - 1, Keys().Count);
        }
    }
}
