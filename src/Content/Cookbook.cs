/*
 * Builds a stand for reading recipes. Register clones a table prefab, sets a scroll model on it
 * and adds a crafting station whose name alone marks it as the cookbook. While a player uses that
 * station, the Harmony patches below make three changes. The GetAvailableRecipes postfix swaps in
 * Cookbook.Recipes, filtered by the crafting search text. The UpdateRecipe postfix replaces the
 * description with DetailsOf text and disables the craft button, and the DoCrafting prefix skips
 * crafting. Recipes and DetailsOf both run Refresh first, which rebuilds the recipe list and an
 * item-to-sources map once per ObjectDB instance and drops the cached detail texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// A stand that opens as a crafting list, so every recipe can be read next to what it
    /// needs and where its ingredients come from. Nothing is cooked here.
    /// </summary>
    internal static class Cookbook
    {
        /// <summary>
        /// Serves both as the prefab name and, through ContentLoader.Token, as the root of the
        /// piece's translation keys.
        /// </summary>
        internal const string Id = "KM_piece_Cookbook";
        /// <summary>
        /// IsCookbook compares station names against this value. If it changed on its own, the
        /// patches would stop treating the stand as the cookbook. The "$" form is looked up under
        /// the bare key "km_cookbook" that AddTranslations writes.
        /// </summary>
        internal const string StationName = "$km_cookbook";

        /// <summary>
        /// Keys here are bare tokens, while Register refers to them with a "$" prefix. The
        /// description key carries the same "_desc" suffix that PieceConfig uses, so the two must
        /// change together.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(Id)] = "Cookbook stand";
            english[ContentLoader.Token(Id) + "_desc"] =
                "Every recipe in one place: what it needs, where it is made and where each "
              + "ingredient comes from. Nothing is cooked here.";
            english["km_cookbook"] = "Cookbook";
        }

        public static void Register()
        {
            // Fails when the template is missing or has no Piece. Registration then stops, and
            // nothing is added that Validate could find later.
            GameObject pult = PrefabManager.Instance.CreateClonedPrefab(Id, "piece_table");
            if (!pult || !pult.GetComponent<Piece>())
            {
                Jotunn.Logger.LogError("Kochbuch: Vorlage piece_table fehlt oder ist unvollständig");
                return;
            }

            // The scroll rests on top of the table; without bounds a default height is used.
            float height = SmokeLook.BoundsIn(pult.transform, pult, out Bounds top)
                ? top.max.y : 0.78f;
            // The model is placed at height, which is the top of the table's bounds or the fixed
            // fallback, so it rests on the surface rather than at the prefab origin.
            var scroll = new ModelRef
            {
                Name = "scroll",
                Scale = 3.5f,
                Colors = new Dictionary<string, Color>
                {
                    { "parchment", new Color(0.77f, 0.67f, 0.48f) },
                    { "ink",       new Color(0.18f, 0.13f, 0.09f) },
                    { "cord",      new Color(0.36f, 0.22f, 0.13f) },
                    { "seal",      new Color(0.52f, 0.12f, 0.08f) },
                },
            };
            // If the model cannot be attached, the clone gets no station and is never added as a
            // piece.
            if (!Models.Attach(pult.transform, scroll,
                    new Vector3(0f, height, 0f), Quaternion.identity, 1f, true))
            {
                Jotunn.Logger.LogError("Kochbuch: Schriftrollen-Modell fehlt");
                return;
            }

            // The station needs neither roof nor fire and adds no build range. It is discovered
            // within 4 units and used within 2.
            var station = pult.AddComponent<CraftingStation>();
            station.m_name = StationName;
            station.m_discoverRange = 4f;
            station.m_rangeBuild = 0f;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            // Not a station's basic recipes - this pult lists every recipe of every station
            // instead (Player.GetAvailableRecipes).
            station.m_showBasicRecipies = false;
            station.m_useDistance = 2f;

            // Built with the hammer near a workbench, listed under decor, for 8 Wood, 2 FineWood
            // and 2 LeatherScraps.
            var piece = new PieceConfig
            {
                Name = "$" + ContentLoader.Token(Id),
                Description = "$" + ContentLoader.Token(Id) + "_desc",
                PieceTable = PieceTables.Hammer,
                CraftingStation = CraftingStations.Workbench,
                Usage = new[] { PieceUsages.Decor },
            };
            piece.AddRequirement("Wood", 8);
            piece.AddRequirement("FineWood", 2);
            piece.AddRequirement("LeatherScraps", 2);

            var custom = new CustomPiece(pult, false, piece);
            // The icon is rendered after the scroll is attached, so the scroll appears in it. The
            // same sprite then serves as the station icon.
            custom.Piece.m_icon = Visuals.RenderIcon(pult);
            station.m_icon = custom.Piece.m_icon;
            PieceManager.Instance.AddPiece(custom);
        }

        /// <summary>
        /// Checks steps in order and stops at the first failure, with a German problem text. First
        /// it checks for the registered prefab with its Piece, cookbook station and icon. Next it
        /// needs at least 100 listed recipes, then a detail text for a KM_ recipe that holds both
        /// markers. Count stays 0 if the first step fails. Example: with 80 recipes, count is 80
        /// and the method returns false.
        /// </summary>
        internal static bool Validate(out int count, out string problem)
        {
            count = 0;
            problem = null;
            GameObject prefab = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab(Id) : null;
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece || !IsCookbook(prefab.GetComponent<CraftingStation>())
                || !piece.m_icon)
            {
                problem = "Pult, Station oder Icon fehlt";
                return false;
            }
            // The first call runs Refresh. The second Recipes call below reuses the same list,
            // because the ObjectDB has not changed.
            count = Recipes().Count;
            if (count < 100)
            {
                problem = "nur " + count + " Rezepte";
                return false;
            }
            // Recipes are sorted by display name, so the sample is the alphabetically first KM_
            // item. With none, sample is null, info is empty and the check below fails.
            Recipe sample = Recipes().FirstOrDefault(r => r.m_item.name.StartsWith("KM_",
                StringComparison.Ordinal));
            string info = sample ? DetailsOf(sample) : string.Empty;
            // "Made at" opens the station line, and "×" appears only in ingredient lines. A sample
            // with no counted ingredient therefore fails.
            if (!info.Contains("Made at") || !info.Contains("×"))
            {
                problem = "Beschreibung unvollständig: " + info;
                return false;
            }
            return true;
        }

        public static bool IsCookbook(CraftingStation station)
        {
            // A null or destroyed station yields false. Any station carrying the same name counts
            // as a cookbook.
            return station && station.m_name == StationName;
        }

        /// <summary>All cookable recipes of the world, found in the ObjectDB.</summary>
        public static List<Recipe> Recipes()
        {
            // Returns the shared list itself, not a copy. Refresh assigns a new list rather than
            // editing the old one.
            Refresh();
            return recipes;
        }
        /// <summary>
        /// Stays empty until Refresh sees an ObjectDB. Without one, callers get this list or the
        /// previous world's list.
        /// </summary>
        private static List<Recipe> recipes = new List<Recipe>();

        /// <summary>Per item: every way the game knows to get it.</summary>
        private static Dictionary<string, List<string>> sources = new Dictionary<string, List<string>>();

        /// <summary>What the detail pane may say about a recipe, without touching the cook button.</summary>
        public static string DetailsOf(Recipe recipe)
        {
            // Refresh may clear Details when the ObjectDB changed, so text from an earlier world
            // is not reused. Example: a station at level 2 with m_amount 3 yields "Made at:
            // <station> (level 2), makes 3".
            Refresh();
            if (Details.TryGetValue(recipe, out string text))
            {
                return text;
            }
            var lines = new List<string>();
            string station = recipe.m_craftingStation
                ? Localize(recipe.m_craftingStation.m_name) : "anywhere (no station)";
            string level = recipe.m_minStationLevel > 1
                ? " (level " + recipe.m_minStationLevel + ")" : string.Empty;
            lines.Add("<color=orange>Made at:</color> " + station + level
                + (recipe.m_amount > 1 ? ", makes " + recipe.m_amount : string.Empty));

            // For recipes needing just one of the listed resources, the heading says "Needs one
            // of:".
            lines.Add(recipe.m_requireOnlyOneIngredient
                ? "<color=orange>Needs one of:</color>" : "<color=orange>Needs:</color>");
            // Skips null entries, entries without an item, upgrade-only resources and anything
            // needing 0 at quality 1, which is the amount GetAmount(1) gives for a first craft.
            foreach (Piece.Requirement resource in recipe.m_resources
                .Where(r => r != null && r.m_resItem && r.GetAmount(1) > 0
                    && !r.m_upgraderResource))
            {
                // Shows at most SourcesPerIngredient (2) sources in the order Add recorded them,
                // after a dash. Items with no recorded source get no suffix.
                string origin = sources.TryGetValue(resource.m_resItem.name, out var known)
                        && known.Count > 0
                    ? " – " + string.Join("; ", known.Take(SourcesPerIngredient)) : string.Empty;
                lines.Add("  " + resource.GetAmount(1) + " × "
                    + Localize(resource.m_resItem.m_itemData.m_shared.m_name) + origin);
            }

            ItemDrop.ItemData.SharedData item = recipe.m_item.m_itemData.m_shared;
            // Only items restoring health or stamina get a food line. Eitr appears only when
            // positive. Burn time is in seconds, so 1800 prints as "30 min".
            if (item.m_food > 0f || item.m_foodStamina > 0f)
            {
                lines.Add("<color=orange>Food:</color> " + item.m_food.ToString("0")
                    + " health, " + item.m_foodStamina.ToString("0") + " stamina"
                    + (item.m_foodEitr > 0f
                        ? ", " + item.m_foodEitr.ToString("0") + " eitr" : string.Empty)
                    + ", " + (item.m_foodBurnTime / 60f).ToString("0") + " min");
            }
            // Uses the localized tooltip of the consume effect and omits the line when that
            // tooltip is blank.
            if (item.m_consumeStatusEffect)
            {
                string effect = Localize(item.m_consumeStatusEffect.m_tooltip);
                if (!string.IsNullOrWhiteSpace(effect))
                {
                    lines.Add("<color=orange>Effect:</color> " + effect);
                }
            }

            text = string.Join("\n", lines);
            // Stored per Recipe object until Refresh meets a new ObjectDB.
            Details[recipe] = text;
            return text;
        }
        private static readonly Dictionary<Recipe, string> Details =
            new Dictionary<Recipe, string>();

        /// <summary>
        /// Requires Localization.instance to exist when called.
        /// </summary>
        private static string Localize(string token) => Localization.instance.Localize(token);

        private static string NameOf(ItemDrop item)
            => item ? Localize(item.m_itemData.m_shared.m_name) : "?";

        /// <summary>
        /// Ignores empty item keys, creates each list on first use and skips exact duplicate texts.
        /// Example: two recipes made at the same station add one entry. Insertion order decides
        /// which two entries DetailsOf shows.
        /// </summary>
        private static void Add(string item, string source)
        {
            if (string.IsNullOrEmpty(item))
            {
                return;
            }
            if (!sources.TryGetValue(item, out var list))
            {
                sources[item] = list = new List<string>();
            }
            if (!list.Contains(source))
            {
                list.Add(source);
            }
        }

        /// <summary>How many ways are shown per ingredient.</summary>
        private const int SourcesPerIngredient = 2;

        /// <summary>Where the game's own ingredients come from.</summary>
        private static readonly (string item, string source)[] VanillaSources =
        {
            ("Mushroom", "picked in the Meadows and Black Forest"),
            ("Raspberry", "bushes in the Meadows"),
            ("Blueberries", "bushes in the Black Forest"),
            ("Cloudberry", "bushes in the Plains"),
            ("Honey", "beehive (bees from Meadows ruins)"),
            ("Dandelion", "wild in the Meadows"),
            ("Thistle", "wild in the Black Forest"),
            ("Carrot", "farm from carrot seeds (Black Forest)"),
            ("Turnip", "farm from turnip seeds (Swamp)"),
            ("Onion", "farm from onion seeds (Mountains)"),
            ("Barley", "farm in the Plains"),
            ("Flax", "farm in the Plains"),
            ("BarleyFlour", "windmill from barley"),
            ("MushroomYellow", "Black Forest and Swamp caves"),
            ("MushroomBlue", "Mistlands"),
            ("RawMeat", "boars"),
            ("DeerMeat", "deer"),
            ("NeckTail", "necks at the shore"),
            ("Entrails", "draugr and blobs"),
            ("Bloodbag", "leeches in the Swamp"),
            ("WolfMeat", "wolves in the Mountains"),
            ("LoxMeat", "lox in the Plains"),
            ("SerpentMeat", "sea serpents"),
            ("ChickenEgg", "chickens (from fuling eggs)"),
            ("FreezeGland", "drakes in the Mountains"),
            ("BugMeat", "seekers in the Mistlands"),
            ("HareMeat", "hares in the Mistlands"),
            ("RoyalJelly", "seeker hives"),
            ("Sap", "sap extractor on Yggdrasil roots"),
            ("MushroomJotunPuffs", "Mistlands"),
            ("MushroomMagecap", "Mistlands"),
            ("Fish1", "fishing in the Meadows"),
            ("Coal", "kiln or surtlings"),
            ("Resin", "trees and greydwarfs"),
            ("Vineberry", "Ashlands"),
            ("AsksvinMeat", "asksvin in the Ashlands"),
            ("VoltureMeat", "voltures in the Ashlands"),
            ("Fiddleheadfern", "Ashlands"),
            ("MushroomSmokePuff", "Ashlands"),
            ("Feathers", "birds"),
        };

        /// <summary>
        /// The ObjectDB that recipes, sources and Details were built for. A different instance
        /// triggers a rebuild.
        /// </summary>
        private static ObjectDB cachedFor;

        /// <summary>Rebuilds the recipe list and the ingredient sources once per ObjectDB.</summary>
        private static void Refresh()
        {
            ObjectDB db = ObjectDB.instance;
            // Without an ObjectDB, earlier data is kept unchanged.
            if (!db || db == cachedFor)
            {
                return;
            }
            cachedFor = db;
            // Cached texts embed station names and sources of the old database, so they must be
            // rebuilt.
            Details.Clear();

            // Prefab ids of items in sets flagged Hidden, kept out of the listed recipes.
            var hidden = new HashSet<string>(ContentLoader.Sets
                .Where(set => set.Hidden).SelectMany(set => set.Items).Select(item => item.Id));
            // A recipe is listed when it is enabled and has an item that is neither hidden nor
            // forbidden by Loot. The item must also be KM_ prefixed or a consumable. The list is
            // sorted case-insensitively by localized name.
            recipes = db.m_recipes
                .Where(r => r && r.m_enabled && r.m_item
                    && !hidden.Contains(r.m_item.name)
                    && !Loot.IsForbidden(r.m_item.name)
                    && (r.m_item.name.StartsWith("KM_", StringComparison.Ordinal)
                        || r.m_item.m_itemData.m_shared.m_itemType
                            == ItemDrop.ItemData.ItemType.Consumable))
                .OrderBy(r => NameOf(r.m_item), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A fresh map, filled entirely here, so no sources from the previous ObjectDB remain.
            sources = new Dictionary<string, List<string>>();
            // Every enabled recipe adds a "made at" source, including hidden and non-consumable
            // ones excluded from the list above. These come first, so they are the likeliest to be
            // shown.
            foreach (Recipe recipe in db.m_recipes.Where(r => r && r.m_enabled && r.m_item))
            {
                Add(recipe.m_item.name, "made at " + (recipe.m_craftingStation
                    ? Localize(recipe.m_craftingStation.m_name) : "no station"));
            }
            // Without a ZNetScene the loop runs over an empty list, and no cooking, fermenting or
            // smelting sources are added.
            foreach (GameObject prefab in ZNetScene.instance
                ? ZNetScene.instance.m_prefabs : new List<GameObject>())
            {
                if (!prefab)
                {
                    continue;
                }
                // One prefab may carry several of these components, and each adds its own entries.
                // Example: raw meat converted to cooked meat at a cooking station gives cooked
                // meat "cook <raw name> at <station name>".
                var cooking = prefab.GetComponent<CookingStation>();
                if (cooking)
                {
                    foreach (CookingStation.ItemConversion conversion
                        in cooking.m_conversion.Where(c => c != null && c.m_from && c.m_to))
                    {
                        Add(conversion.m_to.name,
                            "cook " + NameOf(conversion.m_from) + " at " + Localize(cooking.m_name));
                    }
                }
                var ferment = prefab.GetComponent<Fermenter>();
                if (ferment)
                {
                    foreach (Fermenter.ItemConversion conversion
                        in ferment.m_conversion.Where(c => c != null && c.m_from && c.m_to))
                    {
                        Add(conversion.m_to.name,
                            "ferment " + NameOf(conversion.m_from));
                    }
                }
                // The entry starts with the smelter's own localized name, e.g. "<windmill name>
                // from <barley name>".
                var smelter = prefab.GetComponent<Smelter>();
                if (smelter)
                {
                    foreach (Smelter.ItemConversion conversion
                        in smelter.m_conversion.Where(c => c != null && c.m_from && c.m_to))
                    {
                        Add(conversion.m_to.name, Localize(smelter.m_name)
                            + " from " + NameOf(conversion.m_from));
                    }
                }
            }
            // Only content plants and trees with spawn data count, described by the biome they
            // spawn in.
            foreach (PlantDef plant in ContentLoader.Plants.Where(p => p.Spawn != null))
            {
                Add(plant.Item, "grows wild in the " + plant.Spawn.Biome);
            }
            foreach (TreeDef tree in ContentLoader.Trees.Where(t => t.Spawn != null))
            {
                Add(tree.Fruit, tree.NameEn + " in the " + tree.Spawn.Biome);
            }
            foreach (DropDef drop in ContentLoader.Drops)
            {
                Add(drop.Item, "dropped by " + drop.Creature);
            }
            foreach (MineDropDef mined in ContentLoader.MineDrops)
            {
                Add(mined.Item, "found in " + mined.Source);
            }
            // Offers without an item are skipped. Add would already ignore empty keys, but a null
            // key is excluded here first.
            foreach (TraderOfferDef offer in ContentLoader.Offers.Where(o => o.Item != null))
            {
                Add(offer.Item, "sold by " + offer.Trader);
            }
            foreach (Apiary.HiveDef hive in Apiary.Hives)
            {
                Add(hive.Honey, hive.NameEn + " (" + hive.Biomes + ")");
            }
            // Added last, so an item that already has two sources shows none of these.
            foreach ((string item, string source) in VanillaSources)
            {
                Add(item, source);
            }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class CookbookPatches
    {
        /// <summary>At the cookbook every recipe is listed instead of the station's own.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        [HarmonyLib.HarmonyPostfix]
        private static void ShowAllRecipes(Player __instance, ref List<Recipe> available)
        {
            // At any other station the vanilla recipe list is left untouched.
            if (!Cookbook.IsCookbook(__instance.GetCurrentCraftingStation()))
            {
                return;
            }
            // The vanilla result is discarded and then refilled from the cookbook list.
            available.Clear();
            // Vanilla's own search text, so the book filters like every other crafting list.
            List<string> filters = Player.s_FilterCraft
                .Where(f => !string.IsNullOrEmpty(f)).Select(f => f.ToLowerInvariant()).ToList();
            // A recipe passes if any search term occurs in its lowercased localized name, with no
            // filter terms letting all recipes through. Example: the search "Bread" becomes
            // "bread" and matches any name containing it.
            available.AddRange(Cookbook.Recipes().Where(r => filters.Count == 0
                || filters.Any(f => Localization.instance
                    .Localize(r.m_item.m_itemData.m_shared.m_name)
                    .ToLowerInvariant().Contains(f))));
        }

        /// <summary>
        /// Shows what a recipe wants, where it comes from and what it is good for, with
        /// the cook button disabled in the cookbook - there a recipe is only being read.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        [HarmonyLib.HarmonyPostfix]
        private static void ShowDetails(InventoryGui __instance, Player player)
        {
            // With no player, or at any station other than the cookbook, the vanilla description
            // and button state stay as they are.
            if (!player || !Cookbook.IsCookbook(player.GetCurrentCraftingStation()))
            {
                return;
            }
            // Disabled even when no recipe is selected.
            __instance.m_craftButton.interactable = false;
            // The selection can hold no recipe, for example when the list is empty, so the
            // description is then left alone.
            Recipe recipe = __instance.m_selectedRecipe.Recipe;
            if (recipe)
            {
                __instance.m_recipeDecription.text = Cookbook.DetailsOf(recipe);
            }
        }

        /// <summary>Crafting is blocked at the cookbook.</summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyLib.HarmonyPrefix]
        private static bool NothingCookedHere(Player player)
        {
            // Harmony skips DoCrafting when this returns false, which happens only for a player
            // standing at the cookbook.
            return !player || !Cookbook.IsCookbook(player.GetCurrentCraftingStation());
        }
    }
}
