/*
 * Drives the plug-in's creature, trader, cookbook, scroll and Dvergr content through ordinary game
 * calls and checks the results against the plug-in's own data, not against literals. Each test
 * builds a RulesStage, takes a spot from Spot, places prefabs near it, and lets simulated time run
 * with Seconds, giving each wait a condition to watch for. Whatever a test changes or spawns is
 * handed to stage.Later on the stage that the using statement disposes. Expected values are read
 * from ContentLoader, Guest, Cookbook and SecretRecipes, so the tests follow changes to that data.
 */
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
    /// The game's creatures, traders, recipes and texts as the plug-in reads them, reached as a player would: a hog
    /// tamed with dropped food, traders standing near the player, the cookbook opened, a scroll read, a Dvergr shop.
    /// </summary>
    public class GameDataCreaturesTests
    {
        // ---- Fauna: the truffle hog ----

        [Fact]
        public void AWildHogFedWithDroppedFoodGrowsTameRootsUpTrufflesAndWhenHungryItsHoverSaysSo()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9600f);
            // In the Ashlands, where nothing spawns: no creature comes into the hog's view and alerts it.
            stage.World(RulesStage.Area(Heightmap.Biome.AshLands, spot.x - 200f, spot.z - 200f, spot.x + 200f, spot.z + 200f));
            GameObject hog = Place(stage, Fauna.Hog, spot + Vector3.forward * 8f);   // its finds lie beyond the player's pickup reach
            Place(stage, "Beech1", hog.transform.position + Vector3.right * 5f);
            Character character = hog.GetComponent<Character>();
            Tameable tameable = hog.GetComponent<Tameable>();
            // The rule supplies the timing (MaxSeconds), the counting radius (CapRange) and the
            // hungry text that the later steps wait for and compare against.
            FaunaRule rule = hog.GetComponent<FaunaAnimal>().Rule;
            Assert.False(character.IsTamed());

            // Raspberries dropped beside the wild hog: it eats whenever it is hungry and grows tame while fed.
            ItemDrop berries = ItemDrop.DropItem(GameItem("Raspberry").m_itemData, 10, hog.transform.position + Vector3.right,
                Quaternion.identity);
            // The check on berries is Unity's destroyed-object test: the test destroys the stack
            // itself further down, and this cleanup must then do nothing.
            stage.Later(() => { if (berries) Object.DestroyImmediate(berries.gameObject); });
            // Twice the taming time leaves slack for the hog to walk to the berries and eat more
            // than once; the asserts that follow judge the outcome.
            Seconds(tameable.m_tamingTime * 2f, () => character.IsTamed());
            Assert.True(character.IsTamed());
            Assert.False(tameable.IsHungry());
            // A stack below ten shows that the taming came from eating these berries.
            Assert.True(berries.m_itemData.m_stack < 10);

            // Tame and fed beside a tree, it roots up a truffle.
            Seconds(rule.MaxSeconds + 3f * FaunaAnimal.Interval,
                () => Fauna.CountNearby(Fauna.SummerTruffle, hog.transform.position, rule.CapRange) > 0);
            // Every summer truffle left anywhere is removed afterwards, found by prefab name.
            stage.Later(() =>
            {
                // ToList iterates over a copy, so destroying drops inside the loop does not touch
                // the list being enumerated.
                foreach (ItemDrop truffle in ItemDrop.s_instances.ToList())
                    if (truffle && Utils.GetPrefabName(truffle.gameObject) == Fauna.SummerTruffle) Object.DestroyImmediate(truffle.gameObject);
            });
            // Exactly one is asserted, so a hog that dug twice within the wait of MaxSeconds plus
            // three intervals fails here.
            Assert.Equal(1, Fauna.CountNearby(Fauna.SummerTruffle, hog.transform.position, rule.CapRange));

            // The food is gone; once the fed time is over, hovering the tame hog tells that it is too hungry to dig.
            Object.DestroyImmediate(berries.gameObject);
            // With the berries destroyed the hog has no food left; waiting the fed duration plus
            // twenty seconds lets the fed time run out.
            Seconds(tameable.m_fedDuration + 20f, () => tameable.IsHungry());
            Assert.True(tameable.IsHungry());
            // The expected text is the localized creature name, a space, then HungryText localized
            // as a token, so HungryText is stored without its leading dollar sign.
            string hover = hog.GetComponentInParent<Hoverable>().GetHoverText();
            Assert.Equal(Localization.instance.Localize(character.m_name) + " " + Localization.instance.Localize("$" + rule.HungryText),
                hover);
        }

        // ---- Patches: trader talk ----

        [Fact]
        public void HaldorSaysOneOfThePluginsLinesWithinHisTalkIntervalWhenThePlayerIsNear()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9700f);
            Trader haldor = Place(stage, "Haldor", spot + Vector3.forward * 3f).GetComponent<Trader>();
            // Only English texts (TextEn) are compared, so the check depends on the English
            // localization being active.
            List<string> lines = ContentLoader.Talk.Where(t => t.Trader == "Haldor").Select(t => t.TextEn).ToList();
            Assert.NotEmpty(lines);

            // One talk interval plus two seconds; a non-empty m_lastSaid is the sign that Haldor
            // spoke.
            Seconds(haldor.m_randomTalkInterval + 2f, () => haldor.m_lastSaid.Length > 0);
            // The spoken line must be one of the plug-in's lines for Haldor, so a line from the
            // game's own list fails.
            Assert.Contains(haldor.m_lastSaid, lines);
        }

        // ---- CookbookPatches ----

        [Fact]
        public void TheCookbookOpensWithNothingSelectedAndShowsARecipesDetailsOncePicked()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9800f);
            // The current station is saved and put back later, because interacting with the book
            // changes it.
            CraftingStation before = Me.GetCurrentCraftingStation();
            stage.Later(() => Me.m_currentStation = before);
            // The game's InventoryGui is reused when one exists; otherwise the stage makes one,
            // and it is hidden again afterwards.
            InventoryGui gui = InventoryGui.instance ? InventoryGui.instance : stage.Make<InventoryGui>("GameDataCreatures gui");
            stage.Later(() => { if (gui) gui.Hide(); });
            // Clearing the selection first means the null check below tests what opening the book
            // does, not a selection left by an earlier test.
            gui.SetRecipe(-1, false);
            GameObject book = Place(stage, Cookbook.Id, spot + Vector3.forward * 2f);

            Me.Interact(book, false, false);
            // Two steps give the GUI frames to open and fill its recipe list.
            Example.Program.Steps(2);
            Assert.True(InventoryGui.IsVisible());
            Assert.Null(gui.m_selectedRecipe.Recipe);
            Assert.NotEmpty(gui.m_availableRecipes);
            // With nothing selected, the craft button must stay off.
            Assert.False(gui.m_craftButton.interactable);

            // Picking the first entry must put exactly Cookbook.DetailsOf of that recipe into the
            // description field, whose name is spelled as the game spells it.
            gui.SetRecipe(0, false);
            Assert.Equal(Cookbook.DetailsOf(gui.m_selectedRecipe.Recipe), gui.m_recipeDecription.text);
        }

        // ---- SecretPatches: reading a scroll ----

        [Fact]
        public void ReadingAScrollNamesTheLearnedRecipeInItsMessage()
        {
            using var stage = new RulesStage();
            // The scroll must teach at least one recipe and not be known yet; First throws if no
            // scroll qualifies.
            ScrollDef scroll = Content.Biomes.Secrets.Scrolls.First(s => SecretRecipes.Recipes(s).Count > 0 && !SecretRecipes.Knows(Me, s));
            var known = new HashSet<string>(Me.m_knownRecipes);
            bool hadKey = Me.HaveUniqueKey(scroll.UniqueKey);
            Inventory inventory = Me.GetInventory();
            // AddItem returns null when the inventory has no room, which the NotNull catches
            // before the scroll is used.
            ItemDrop.ItemData item = inventory.AddItem(GameItem(scroll.Id).gameObject, 1);
            Assert.NotNull(item);
            stage.Later(() =>
            {
                // Forget runs first and UnionWith only adds, so the recipes the scroll taught are
                // removed and then the earlier set is added back.
                if (inventory.ContainsItem(item)) inventory.RemoveItem(item);
                SecretRecipes.Forget(Me, scroll);
                Me.m_knownRecipes.UnionWith(known);
                if (hadKey) Me.AddUniqueKey(scroll.UniqueKey);
            });
            // The log length is noted so that only messages written after reading are searched.
            int messages = Me.m_messageLog.Count;

            Me.UseItem(inventory, item, true);
            Assert.True(SecretRecipes.Knows(Me, scroll));
            string product = Localization.instance.Localize(SecretRecipes.RecipeToken(scroll.Product));
            // The expected message is the raw translation with its $1 placeholder replaced by the
            // localized product name, so the translation must contain $1.
            string learned = Localization.instance.m_translations["km_msg_scroll_learned"].Replace("$1", product);
            Assert.Contains(Me.m_messageLog.Skip(messages), m => m.Value == learned);
        }

        // ---- DvergrTraders ----

        [Fact]
        public void TheAshlandsDvergrKeepsAShopOfItsOwnStockAndGreetsThePlayer()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9900f);
            Trader dvergr = Place(stage, "DvergerAshlands", spot + Vector3.forward * 3f).GetComponent<Trader>();
            Assert.NotNull(dvergr);

            (TraderOfferDef[] main, TraderOfferDef[] rare) = Guest.DvergrShops["DvergerAshlands"];
            // An offer counts only when it is visible for Me and its item prefab exists in
            // ObjectDB, the same two conditions Haldor's offers are checked against.
            bool Offered(TraderOfferDef d) => Patches.OfferVisible(d, Me) && ObjectDB.instance.GetItemPrefab(d.Item);
            List<string> stock = main.Where(Offered).Select(d => d.Item).ToList();
            // At most four rares are expected: six offered rares give four, two give two.
            int rares = Mathf.Min(4, rare.Count(Offered));
            List<string> listed = dvergr.GetAvailableItems().Where(t => t.m_prefab).Select(t => t.m_prefab.name).ToList();
            Assert.NotEmpty(stock);
            Assert.True(stock.All(listed.Contains), string.Join(", ", listed));
            // Equal counts, together with every main item being listed, leave room for nothing
            // except the rares.
            Assert.Equal(stock.Count + rares, listed.Count);

            // The player stands within its greeting range.
            Example.Program.Steps(2);
            // The greeting is compared in localized form after two steps of the player standing
            // three metres away.
            Assert.Equal(Localization.instance.Localize("$km_dvergrtrader_greet"), dvergr.m_lastSaid);
        }
    }
}
