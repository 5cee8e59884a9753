/*
 * Drives plug-in features through the game's own screens and player actions rather than by calling
 * the plug-in directly. Each test opens a RulesStage with using, and every helper here registers
 * an undo with stage.Later, so inventory, knowledge, placed pieces, open screens and weather are
 * put back when the stage is disposed. The tests build the scene at a spot, aim the player with
 * LookAt, act through Interact, PlacePiece or a GUI call, let frames pass, then read what the GUI
 * shows or what changed in inventories.
 */
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// Jobs reached through the game's screens and a player's actions: a station's crafting screen, recipe discovery,
    /// the shop, placing pieces. The player aims at what it uses, interacts, gives and sells; frames pass.
    /// </summary>
    public class FlowUiTests
    {
        /// <summary>
        /// The shared item name, which the inventory uses to count and find items.
        /// </summary>
        private static string Name(string id) => GameItem(id).m_itemData.m_shared.m_name;

        /// <summary>The player carries nothing for the test; everything comes back after.</summary>
        private static void EmptyHands(RulesStage stage)
        {
            Inventory inventory = Me.GetInventory();
            // Copied before removing, so the original items can be re-added when the stage ends.
            List<ItemDrop.ItemData> carried = inventory.GetAllItems().ToList();
            carried.ForEach(i => inventory.RemoveItem(i));
            stage.Later(() =>
            {
                // Whatever the test left in the inventory is removed first, then the original
                // items are added back.
                inventory.GetAllItems().ToList().ForEach(i => inventory.RemoveItem(i));
                carried.ForEach(i => inventory.AddItem(i));
            });
        }

        /// <summary>The player uses what it aims at (the use key), closing the screens when the stage ends.</summary>
        private static void Use(RulesStage stage)
        {
            // Both screens are hidden when the stage ends, whichever one the interaction opened.
            stage.Later(() =>
            {
                if (InventoryGui.instance) InventoryGui.instance.Hide();
                if (StoreGui.instance) StoreGui.instance.Hide();
            });
            Me.Interact(Me.GetHoverObject(), false, false);
        }

        /// <summary>Forgets for the test that the player knows these (recipes and pieces, materials); known again after.</summary>
        private static void Unknown(RulesStage stage, HashSet<string> known, IEnumerable<string> names)
        {
            // HashSet.Remove returns true only for names that were present, so only those are
            // re-added later; names the player never knew stay unknown. ToList runs the removals
            // once, now.
            List<string> forgotten = names.Where(known.Remove).ToList();
            stage.Later(() => known.UnionWith(forgotten));
        }

        /// <summary>A piece the player placed at the spot (removed when the stage ends); null when none stands there.</summary>
        private static Piece PlacedAt(RulesStage stage, string prefab, Vector3 at)
        {
            Piece placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .FirstOrDefault(p => Utils.GetPrefabName(p.gameObject) == prefab && p.transform.position == at);
            // The check is repeated inside the cleanup because the piece may already be destroyed
            // by then.
            if (placed) stage.Later(() => { if (placed) Object.DestroyImmediate(placed.gameObject); });
            return placed;
        }

        [Fact]
        public void AWorkbenchsCraftingScreenCountsANearbyChestInTheRequirementRows()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 13100f);
            Recipe bow = ObjectDB.instance.m_recipes.First(r => r && r.m_item && r.m_item.name == "Bow");
            // The bow's only non-upgrade resource, wood; its id is used to give and to count it.
            Piece.Requirement wood = bow.m_resources.Single(r => !r.m_upgraderResource);
            string woodId = wood.m_resItem.name;

            GameObject bench = Place(stage, bow.m_craftingStation.name, spot + Vector3.forward * 2f);
            Container chest = Place(stage, "piece_chest", spot + Vector3.right * 3f).GetComponent<Container>();
            // Twelve pieces in the chest plus one in hand should show 13 in the requirement row.
            chest.GetInventory().AddItem(wood.m_resItem.gameObject, 12);
            // One piece in hand makes the wood known, so the bow's recipe is found.
            Unknown(stage, Me.m_knownMaterial, new[] { Name(woodId) });
            Give(stage, woodId, 1);

            LookAt(stage, bench);
            Use(stage);
            InventoryGui gui = InventoryGui.instance;
            Assert.True(InventoryGui.IsVisible());
            // The recipe selection is cleared again when the stage ends, so the screen holds no
            // reference to the bow.
            stage.Later(() => gui.SetRecipe(-1, false));
            // Selects the bow as a new craft; an entry with ItemData set would be an upgrade of a
            // carried bow.
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(p => p.Recipe == bow && p.ItemData == null), false);

            // The wood row counts the hand and the chest; the idol (an upgrade resource) has no row at a workbench.
            GameObject woodRow = gui.m_recipeRequirementList[System.Array.IndexOf(bow.m_resources, wood)];
            Assert.Equal("13/" + wood.m_amount, woodRow.transform.Find("res_amount").GetComponent<TMP_Text>().text);
            // Only the wood row is shown; the upgrade resource's row stays inactive for a new
            // craft.
            Assert.Equal(1, gui.m_recipeRequirementList.Count(row => row.activeSelf));
            Assert.True(gui.m_craftButton.interactable);
        }

        [Fact]
        public void ASecretRecipeStaysUndiscoveredBesideItsStationUntilItsScrollIsRead()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 13300f);
            bool? overrideBefore = SecretRecipes.EnabledOverride;
            stage.Later(() => SecretRecipes.EnabledOverride = overrideBefore);
            SecretRecipes.EnabledOverride = null;

            // Recipes that a freshly placed level-1 station can offer, with no missing resource
            // items.
            bool Plain(Recipe r) => r && r.m_item && r.m_enabled && r.m_craftingStation && r.m_minStationLevel <= 1
                && r.m_resources.All(q => q?.m_resItem);
            ScrollDef scroll = Content.Biomes.Secrets.Scrolls.First(s => SecretRecipes.Recipes(s).Any(Plain));
            Recipe secret = SecretRecipes.Recipes(scroll).First(Plain);
            // An open recipe of the same station, as a witness that the station and its materials were discovered.
            Recipe open = ObjectDB.instance.m_recipes.First(r => Plain(r) && !SecretRecipes.TryGetKeys(r, out _)
                && r.m_craftingStation.m_name == secret.m_craftingStation.m_name);
            // Prior knowledge and key are saved so the cleanup can return both to how they were.
            bool knew = SecretRecipes.Knows(Me, scroll), keyed = Me.HaveUniqueKey(scroll.UniqueKey);
            SecretRecipes.Forget(Me, scroll);
            stage.Later(() =>
            {
                SecretRecipes.Forget(Me, scroll);
                if (knew) SecretRecipes.Learn(Me, scroll);
                if (keyed && !Me.HaveUniqueKey(scroll.UniqueKey)) Me.AddUniqueKey(scroll.UniqueKey);
                if (!keyed) Me.RemoveUniqueKey(scroll.UniqueKey);
            });
            string secretName = secret.m_item.m_itemData.m_shared.m_name, openName = open.m_item.m_itemData.m_shared.m_name;
            List<string> materials = secret.m_resources.Concat(open.m_resources).Where(q => !q.m_upgraderResource)
                .Select(q => q.m_resItem.name).Distinct().ToList();
            Unknown(stage, Me.m_knownRecipes, new[] { openName });
            Unknown(stage, Me.m_knownMaterial, materials.Select(Name));
            // Station knowledge is copied and the station removed, so placing it counts as a new
            // encounter.
            var stations = new Dictionary<string, int>(Me.m_knownStations);
            stage.Later(() => { Me.m_knownStations.Clear(); foreach (var pair in stations) Me.m_knownStations[pair.Key] = pair.Value; });
            Me.m_knownStations.Remove(secret.m_craftingStation.m_name);

            // The player carries every material and comes to the station.
            materials.ForEach(id => Give(stage, id, 1));
            Place(stage, Utils.GetPrefabName(secret.m_craftingStation.gameObject), spot + Vector3.forward * 2f);
            // Two seconds of play let the player notice the station and carried materials.
            Seconds(2);
            Assert.True(Me.IsRecipeKnown(openName));
            Assert.False(Me.IsRecipeKnown(secretName));

            // Read from the inventory screen.
            Give(stage, scroll.Id, 1);
            stage.Later(() => InventoryGui.instance.Hide());
            InventoryGui.instance.Show(null);
            // Right-clicking the scroll in the open inventory screen reads it, which must make the
            // secret recipe known.
            InventoryGui.instance.OnRightClickItem(Me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == Name(scroll.Id)));
            Assert.True(Me.IsRecipeKnown(secretName));
        }

        [Fact]
        public void HaldorsShopBuysNoUnreadScroll()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 13500f);
            ScrollDef scroll = Content.Biomes.Secrets.Scrolls.First(s => SecretRecipes.Recipes(s).Count > 0);
            bool knew = SecretRecipes.Knows(Me, scroll), keyed = Me.HaveUniqueKey(scroll.UniqueKey);
            SecretRecipes.Forget(Me, scroll);
            stage.Later(() =>
            {
                SecretRecipes.Forget(Me, scroll);
                if (knew) SecretRecipes.Learn(Me, scroll);
                if (keyed && !Me.HaveUniqueKey(scroll.UniqueKey)) Me.AddUniqueKey(scroll.UniqueKey);
            });
            EmptyHands(stage);
            Give(stage, scroll.Id, 1);
            // The scroll has a positive value, so being refused is not just because it is
            // worthless.
            Assert.True(GameItem(scroll.Id).m_itemData.m_shared.m_value > 0);

            LookAt(stage, Place(stage, "Haldor", spot + Vector3.forward * 3f));
            Use(stage);
            Assert.True(StoreGui.IsVisible());
            StoreGui.instance.SellItem();
            Assert.Equal(1, Me.GetInventory().CountItems(Name(scroll.Id)));
            // The scroll stays in hand and no coins are paid.
            Assert.Equal(0, Me.GetInventory().CountItems(StoreGui.instance.m_coinName));
        }

        [Fact]
        public void APieceIsBuiltFromTheWoodInANearbyChest()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 13700f);
            Piece beam = ZNetScene.instance.GetPrefab("wood_beam").GetComponent<Piece>();
            Piece.Requirement wood = beam.m_resources.Single();
            // The player is meant to have no wood, so the beam's cost can only come from the
            // chest.
            Give(stage, wood.m_resItem.name, 0);
            Container chest = Place(stage, "piece_chest", spot + Vector3.right * 3f).GetComponent<Container>();
            chest.GetInventory().AddItem(wood.m_resItem.gameObject, wood.m_amount + 2);

            Vector3 at = spot + Vector3.forward * 2f;
            Assert.True(Me.PlacePiece(beam, at, Quaternion.identity, false));
            Assert.True(PlacedAt(stage, "wood_beam", at));
            // The chest holds the cost plus 2; if the beam costs 2 wood, 4 go in and exactly 2
            // must be left.
            Assert.Equal(2, chest.GetInventory().CountItems(wood.m_resItem.m_itemData.m_shared.m_name));
        }

        [Fact]
        public void ABogHiveIsBuiltInTheSwampButNotInTheMeadows()
        {
            using var stage = new RulesStage();
            Vector3 meadow = Spot(stage, 13900f), swamp = meadow + Vector3.right * 100f;
            // A 40 m square around the swamp spot is made Swamp; the meadow spot 100 m away stays
            // outside it.
            stage.World(RulesStage.Area(Heightmap.Biome.Swamp, swamp.x - 20f, swamp.z - 20f, swamp.x + 20f, swamp.z + 20f));
            Apiary.HiveDef bog = Apiary.Hives.First(h => h.Biomes == Heightmap.Biome.Swamp);
            Piece hive = ZNetScene.instance.GetPrefab(bog.Id).GetComponent<Piece>();
            // The player carries the hive's full cost, so only the biome can block the placement.
            foreach (Piece.Requirement cost in hive.m_resources) Give(stage, cost.m_resItem.name, cost.m_amount);

            // A crafting station stands beside each spot, so the meadow refusal is not caused by a
            // missing station.
            Place(stage, hive.m_craftingStation.name, meadow + Vector3.left * 2f);
            Assert.False(Me.PlacePiece(hive, meadow + Vector3.forward * 2f, Quaternion.identity, false));
            Assert.Null(PlacedAt(stage, bog.Id, meadow + Vector3.forward * 2f));

            Me.transform.position = swamp;
            Place(stage, hive.m_craftingStation.name, swamp + Vector3.left * 2f);
            Assert.True(Me.PlacePiece(hive, swamp + Vector3.forward * 2f, Quaternion.identity, false));
            Assert.True(PlacedAt(stage, bog.Id, swamp + Vector3.forward * 2f));
        }

        [Fact]
        public void TheCrosshairTellsThatAPickedMushroomRegrowsInTheRain()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 8800f);
            EnvMan env = EnvMan.instance;
            // The current override is saved and restored when the stage ends, so later tests keep
            // their weather.
            string forced = env.GetEnvironmentOverride();
            stage.Later(() => env.SetForceEnvironment(forced));
            env.SetForceEnvironment("Rain");
            Pickable cep = Place(stage, "KM_Pickable_Cep", spot + Vector3.forward * 1.5f).GetComponent<Pickable>();
            // One short frame passes before aiming, so the placed mushroom is live.
            PlayerLoop.Step(0.02f);
            LookAt(stage, cep.gameObject);
            Use(stage);
            Assert.True(cep.GetPicked());

            // Once the mushroom is picked up, its empty spot is aimed at; the crosshair says the rain makes it grow back.
            PlayerLoop.Step(1f);
            PlayerLoop.Step(0.02f);   // the aim no longer meets the mushroom picked up at the end of the last frame
            // The aim lands on the picked mushroom's spot, which still belongs to the same
            // Pickable.
            Assert.Same(cep, Me.GetHoverObject().GetComponentInParent<Pickable>());
            Assert.Contains(Localization.instance.Localize("$km_weather_rain"), Hud.instance.m_hoverText);
        }
    }
}
