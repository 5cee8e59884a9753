/*
 * Declares the item, buff, recipe and trader data for a set of food and drink content, and
 * registers the extra pieces that no item definition carries. All of the data is built in static
 * initializers. Each item in Set passes through At, which records its biome tier in Tiers as a
 * side effect, so Tiers already holds every item id once the type is initialized. Register, called
 * later, adds the stand-alone recipes and the oven and kiln conversions through Jotunn's
 * ItemManager, adds the recipe names to Tiers, and points the Lurkaka item at the consume effect
 * of the game's Pukeberries. ExtraInputs and IngredientTiers expose which item names these chains
 * consume and the tier where each one is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace Elvatec.Content.Biomes
{
   
    /// <summary>
    /// Static holder with no instance state. Its static fields are initialized in textual order,
    /// which is why Tiers is declared above Set: At writes into Tiers while Set's initializer runs.
    /// If Tiers were moved below Set, it would still be null at that moment, the first At call
    /// would throw, and type initialization of the whole class would fail.
    /// </summary>
    internal static class Pantry
    {
        /// <summary>
        /// Item id used in several places: the bone meal item in Set, the two quern recipes in
        /// ExtraRecipes that yield it, and the bone stock recipe that consumes two of it. Changing
        /// the value renames all of them together, but item text written elsewhere is not updated.
        /// </summary>
        public const string BoneMeal = "KM_BoneMeal";
        /// <summary>
        /// Id of the carrion paste item. It is also passed to Make.Buff for the Reek of the grave
        /// effect, so the buff and the paste item both refer to this one constant.
        /// </summary>
        public const string CarrionPaste = "KM_CarrionPaste";
        /// <summary>
        /// Status effect id. The Reek of the grave buff is registered under it, and the carrion
        /// paste item names it as its Buff. Both ends read this constant, so they cannot drift
        /// apart.
        /// </summary>
        public const string CarrionBuff = "KM_SE_Carrion";
        /// <summary>
        /// Id of the fermented Skogsfrid mead. The item with this id comes from fermenting
        /// KM_MeadBaseSkogsfrid with FermentAmount 6, so one base yields six meads. The Skogsfrid
        /// buff entry names this item as its source.
        /// </summary>
        public const string Skogsfrid = "KM_MeadSkogsfrid";
        /// <summary>
        /// Buff id for Skogsfrid, with a duration of 10. It is shared by the buff entry and by the
        /// mead item's Buff field.
        /// </summary>
        public const string SkogsfridBuff = "KM_SE_Skogsfrid";
        /// <summary>
        /// Id of the shaman's antidote. It is brewed at the plain cauldron two at a time, from 3
        /// Pukeberries, 2 KM_Yarrow and 1 Honey, and it is linked to AntidoteBuff.
        /// </summary>
        public const string Antidote = "KM_Antidote";
        /// <summary>
        /// Buff id for the antidote. Its buff entry adds Poison immunity for a duration of 0.25.
        /// </summary>
        public const string AntidoteBuff = "KM_SE_Antidote";
        /// <summary>
        /// The Lurkaka item is defined in Set under this id and looked up again by the same id at
        /// the end of Register. A mismatch between the two would make that lookup fail and send
        /// Register to its error branch.
        /// </summary>
        public const string Lurkaka = "KM_Lurkaka";
        /// <summary>
        /// Station for Recipe_KM_FishingBait only. Every other recipe in this class writes its
        /// station name as a literal.
        /// </summary>
        private const string Workbench = "piece_workbench";
        /// <summary>
        /// Every KilnFuel entry is registered against this station in Register, each turning into
        /// Coal.
        /// </summary>
        private const string Kiln = "charcoal_kiln";
        /// <summary>Tier of every item and recipe this set registers.</summary>
        public static readonly Dictionary<string, LootTier> Tiers = new Dictionary<string, LootTier>();

        /// <summary>Where each chain item has to be found.</summary>
        public static readonly Dictionary<string, LootTier> IngredientTiers = new Dictionary<string, LootTier>
        {
            ["Blueberries"] = LootTier.BlackForest,
            ["Pukeberries"] = LootTier.BlackForest,
            ["Ectoplasm"] = LootTier.BlackForest,
            ["AncientSeed"] = LootTier.BlackForest,
            ["GreydwarfEye"] = LootTier.BlackForest,
            ["TrophyGreydwarf"] = LootTier.BlackForest,
            ["FirCone"] = LootTier.BlackForest,
            ["PineCone"] = LootTier.BlackForest,
            ["Ooze"] = LootTier.Swamp,
            ["Crystal"] = LootTier.Mountain,
            ["WolfFang"] = LootTier.Mountain,
            ["JuteRed"] = LootTier.Mountain,
            ["RottenMeat"] = LootTier.Plains,
            ["Needle"] = LootTier.Plains,
            ["Bilebag"] = LootTier.Mistlands,
            ["JuteBlue"] = LootTier.Mistlands,
            ["AskBladder"] = LootTier.Ashlands,
            ["VoltureMeat"] = LootTier.Ashlands,
            ["VoltureEgg"] = LootTier.Ashlands,
            ["BoneMawSerpentMeat"] = LootTier.Ashlands,
            ["MorgenHeart"] = LootTier.Ashlands,
            ["Fiddleheadfern"] = LootTier.Ashlands,
            ["Charredskull"] = LootTier.Ashlands,
            ["CharcoalResin"] = LootTier.Ashlands,
            ["AsksvinCarrionSkull"] = LootTier.Ashlands,
            ["AsksvinCarrionNeck"] = LootTier.Ashlands,
            ["AsksvinCarrionPelvic"] = LootTier.Ashlands,
            ["AsksvinCarrionRibcage"] = LootTier.Ashlands,
            ["MoleClaws"] = LootTier.DeepNorth,
            ["GlowWorm"] = LootTier.DeepNorth,
            ["FirConeFrost"] = LootTier.DeepNorth,
            ["OozeMork"] = LootTier.DeepNorth,

            ["KM_Rice"] = LootTier.Swamp,
            ["KM_Saffron"] = LootTier.Swamp,
            ["KM_Raisins"] = LootTier.Swamp,
            ["KM_Cardamom"] = LootTier.Swamp,
            ["KM_GloggSpice"] = LootTier.Swamp,
            ["KM_FowlMeat"] = LootTier.BlackForest,
            ["KM_CaperEgg"] = LootTier.BlackForest,
            ["KM_SnowHareMeat"] = LootTier.Mountain,
            ["KM_RoastSnowHare"] = LootTier.Mountain,
            ["KM_SnowHarePelt"] = LootTier.Mountain,
            ["KM_HeartwoodKnot"] = LootTier.BlackForest,
            ["KM_DriedMeat"] = LootTier.Meadows,
            ["KM_Stockfish"] = LootTier.Swamp,
        };

        /// <summary>
        /// Records the tier for an item while returning the item itself. This is what lets Set list
        /// each ItemDef inline inside the Items array and have it land in Tiers without a separate
        /// pass. It depends on Tiers already being constructed, which the declaration order above
        /// provides.
        /// </summary>
        private static ItemDef At(LootTier tier, ItemDef def)
        {
            // The indexer is used here rather than Add, so a repeated id overwrites the earlier
            // tier instead of throwing. The last At call for an id decides its tier.
            Tiers[def.Id] = tier;
            // Returning the same instance means At wraps an object initializer without changing
            // what Items receives.
            return def;
        }

        /// <summary>
        /// Recipes registered on their own, outside any item definition.
        /// </summary>
        public static readonly ExtraRecipe[] ExtraRecipes =
        {
            new ExtraRecipe
            {
                // With AnyOne set, RequireOnlyOneIngredient is true when Register builds the
                // recipe. The player then pays one listed requirement instead of all four, for
                // example 1 RottenMeat or 4 KM_BlueMussels, and gets 10 FishingBait. The Tier is
                // written to Tiers under the recipe name, not under FishingBait.
                Name = "Recipe_KM_FishingBait", Result = "FishingBait", Amount = 10, Station = Workbench, AnyOne = true,
                Tier = LootTier.Meadows,             
                Ingredients = Make.Use(("RottenMeat", 1), ("OozeMork", 2), ("KM_Periwinkles", 4), ("KM_BlueMussels", 4)),
            },
            new ExtraRecipe
            {
                Name = "Recipe_KM_FishingBaitPlains", Result = "FishingBaitPlains", Amount = 20, Station = "piece_preptable",
                Ingredients = Make.Use(("FishingBait", 20), ("RottenMeat", 3)),
                Tier = LootTier.Plains,        
            },
            new ExtraRecipe
            {
                Name = "Recipe_KM_PineNuts", Result = "KM_PineNuts", Amount = 2, Station = "KM_piece_Quern",
                Ingredients = Make.Use(("FirConeFrost", 6)),
                Tier = LootTier.DeepNorth,
            },
            new ExtraRecipe
            {
                Name = "Recipe_KM_ConeResin", Result = "Resin", Amount = 1, Station = "KM_piece_Quern", AnyOne = true,
                Tier = LootTier.BlackForest,
                Ingredients = Make.Use(
                    ("FirCone", 3), ("PineCone", 3), ("FirConeFrost", 3), ("CharcoalResin", 1)),
            },
            new ExtraRecipe
            {
                Name = "Recipe_KM_BoneMeal_Bones", Result = BoneMeal, Amount = 2, Station = "KM_piece_Quern", AnyOne = true,
                Tier = LootTier.Swamp,
                Ingredients = Make.Use(
                    ("Charredskull", 1), ("AsksvinCarrionRibcage", 1), ("AsksvinCarrionPelvic", 1), ("AsksvinCarrionNeck", 1), ("AsksvinCarrionSkull", 1), ("WitheredBone", 1)),
            },
            new ExtraRecipe
            {
                Name = "Recipe_KM_BoneMeal_Trophies", Result = BoneMeal, Amount = 3, Station = "KM_piece_Quern", AnyOne = true,
                Tier = LootTier.Meadows,
                Ingredients = Make.Use(
                    ("TrophyBoar", 1), ("TrophyNeck", 1), ("TrophyDraugr", 1), ("TrophySkeletonPoison", 1), ("TrophyFrostTroll", 1), ("TrophyDraugrElite", 1), ("TrophyWolf", 1), ("TrophyUlv", 1), ("TrophyFenring", 1), ("TrophyCultist", 1), ("TrophyGoblin", 1), ("TrophyGoblinShaman", 1), ("TrophyGoblinBrute", 1), ("TrophyLox", 1), ("TrophyBjornUndead", 1), ("TrophyHare", 1), ("TrophyDvergr", 1), ("TrophyVolture", 1), ("TrophyAsksvin", 1), ("TrophyCharredArcher", 1), ("TrophyCharredMage", 1), ("TrophyMorgen", 1), ("TrophyFallenValkyrie", 1), ("TrophyBonemawSerpent", 1), ("TrophySeal", 1), ("TrophyElaking", 1), ("TrophyMole", 1), ("TrophyJotunWarrior", 1)),
            },
            new ExtraRecipe
            {
                Name = "Recipe_KM_BoneStock_Meal", Result = "KM_BoneStock", Amount = 2,
                Station = "piece_cauldron", Tier = LootTier.BlackForest,
                Ingredients = Make.Use((BoneMeal, 2), ("KM_WildLeek", 1)),
            },
        };

        /// <summary>Cooking conversions run in both the clay oven and the stone oven.</summary>
        public static readonly ExtraCook[] ExtraCooks =
        {
            new ExtraCook { From = "KM_BearFat", To = "KM_Lard", Seconds = 30 },
        };

        /// <summary>The charcoal kiln burns these into plain Coal.</summary>
        public static readonly string[] KilnFuel =
        {
            "FirCone", "PineCone", "FirConeFrost", "CharcoalResin"   
        };

        /// <summary>
        /// Lazily concatenates three sources: every ingredient name from every ExtraRecipes entry,
        /// every ExtraCooks input, and every KilnFuel entry. It is recomputed on each enumeration
        /// and keeps duplicates. FirCone, for instance, comes out twice, once from
        /// Recipe_KM_ConeResin and once from KilnFuel, and BoneMeal appears as an input of
        /// Recipe_KM_BoneStock_Meal. Callers that need a set have to de-duplicate it themselves.
        /// </summary>
        public static IEnumerable<string> ExtraInputs =>
            ExtraRecipes.SelectMany(r => r.Ingredients.Select(i => i.Item1))
                .Concat(ExtraCooks.Select(c => c.From))
                .Concat(KilnFuel);

        /// <summary>
        /// Adds one English string under the key km_lurkaka_msg. It assigns through the indexer, so
        /// an existing entry with that key is replaced rather than causing an error.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english) =>
            english["km_lurkaka_msg"] = "Lurad!";

        /// <summary>
        /// Applies a change to a buff definition and hands back the same object. This lets a field
        /// that Make.Buff has no parameter for, such as BlockStatus, be set inside the Buffs array
        /// initializer.
        /// </summary>
        private static BuffDef With(BuffDef buff, Action<BuffDef> change)
        {
            // The change runs immediately and only once, on the instance Make.Buff returned.
            // Nothing is copied.
            change(buff);
            // The same reference goes into the array, so the change made by the callback is what
            // gets registered.
            return buff;
        }

        /// <summary>
        /// The content set is built once, during type initialization. Buffs come from Make.Buff
        /// calls whose numeric argument lines up with the item text: 10 for the ten-minute meads
        /// and tea, 2 for the two-minute paste, and 0.25 for the antidote's fifteen seconds. Items
        /// either set Station and Ingredients (a crafted recipe), CookFrom/CookStation/CookSeconds
        /// (a cooking conversion), or FermentFrom/FermentAmount (a fermenter product). Each item is
        /// wrapped in At so that its tier reaches Tiers. Three Food calls pass a fifth value.
        /// Requests and Talk attach trade offers and lines to named traders.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Pantry",
            Buffs = new[]
            {
                With(Make.Buff("KM_SE_ForagerWarmth", "Warmed through",
                    "Rosehip and pine bark warm you from the inside. You do not feel the cold of night and rain.",
                    10f, "KM_ForagerTea", "km_warm", _ => {}), buff => buff.BlockStatus = new[] { "Cold" }),
                Make.Buff("KM_SE_Svagdricka", "Working day",
                    "Small beer for a long day. Hammer, hoe, cultivator and seed pouch cost 25 % less stamina.",
                    20f, "KM_Svagdricka", "km_work", se => se.m_homeItemStaminaUseModifier = -0.25f),
                // ---- Skogsfrid: through the forest's eyes, until a hand strikes -------------------
                Make.Buff(SkogsfridBuff, "Skogsfrid",
                    "Greylings, greydwarfs and their shamans take you for one of the wood – until you strike one of them.",
                    10f, Skogsfrid, "km_frith", _ => {}),

                // ---- The shaman's antidote --------------------------------------------------------
                Make.Buff(AntidoteBuff, "Purged",
                    "Whatever poisoned you has left the way it came. Poison cannot take hold.", 0.25f, Antidote, "km_antidote",
                    se => se.m_mods.Add(Make.Resist(HitData.DamageType.Poison, HitData.DamageModifier.Immune))),

                Make.Buff(CarrionBuff, "Reek of the grave",
                    "The restless dead take you for one of their own – until you hurt something. The living smell you sooner.",
                    2f, CarrionPaste, null, se => se.m_noiseModifier = 0.5f),
                Make.Buff("KM_SE_MeadUlfhednar", "Ulfheðnar mead",
                    "You run like the wolf-coats. −50 % running stamina.",
                    10f, "KM_MeadUlfhednar", "km_run", se => se.m_runStaminaDrainModifier = -0.5f),
                Make.Buff("KM_SE_MeadTimberman", "Timberman's mead",
                    "The heartwood knows the grain. Woodcutting +30.",
                    10f, "KM_MeadTimberman", "km_skill_wood",
                    se => { se.m_skillLevel = Skills.SkillType.WoodCutting; se.m_skillLevelModifier = 30f; }),
                Make.Buff("KM_SE_MeadDelver", "Delver's mead",
                    "You dig like the eyeless ones. Pickaxes +30.",
                    10f, "KM_MeadDelver", "km_skill_mining",
                    se => { se.m_skillLevel = Skills.SkillType.Pickaxes; se.m_skillLevelModifier = 30f; }),
            },
            Items = new[]
            {
                At(LootTier.Meadows, new ItemDef
                {
                    Id = "KM_SeedMeal", CloneFrom = "Raspberry", NameEn = "Seed meal",
                    Model = Make.Pile("B89A6A", 1.4f),
                    DescEn =
                        "Beech mast or birch seed, hulled and ground on the quern. Coarse and a little bitter – it " +
                        "stretched the flour in every lean year. Either seed will do.",
                    Station = "KM_piece_Quern", Amount = 2, AnyOne = true,
                    Ingredients = Make.Use(("BeechSeeds", 4), ("BirchSeeds", 6)),
                }),
                At(LootTier.Meadows, new ItemDef
                {
                    Id = "KM_Hartshorn", CloneFrom = "Raspberry", NameEn = "Hartshorn salt",
                    Model = Make.Model("salt_crystals", 1.5f, ("salt", "EFE8D6")),
                    DescEn =
                        "Antler ground to a sharp white salt – the old north's baking powder. It makes biscuits rise " +
                        "and keep.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Make.Use(("TrophyDeer", 1)),
                }),
                At(LootTier.Meadows, new ItemDef
                {
                    Id = BoneMeal, CloneFrom = "Raspberry", NameEn = "Bone meal",
                    Model = Make.Pile("E4DCC6", 1.3f), StackSize = 100,
                    DescEn =
                        "Bones ground on the quern: splinters, skulls or the head of your kill. Boil it into bone stock – " +
                        "or scatter 3 at the foot of a berry bush or fruit tree you planted and it bears again at once, once per growth.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Make.Use(("BoneFragments", 5)),
                }),

                // ----- Bread ------------------------------------------------------------------
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_DrommarDough", CloneFrom = "Raspberry", NameEn = "Drömmar dough",
                    Model = Make.Dough("E6D2A6", "F2EEE4"),
                    DescEn = "Seed meal, lard and honey, lifted with a pinch of hartshorn salt. Bake it in a clay oven.",
                    Station = "piece_cauldron", Amount = 3,
                    Ingredients = Make.Use(("KM_SeedMeal", 2), ("KM_Lard", 1), ("Honey", 1), ("KM_Hartshorn", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_Drommar", CloneFrom = "Raspberry", NameEn = "Drömmar",
                    Model = Make.Flatbread("EAD9B0", "C9A66B"),
                    DescEn = "\"Dreams\": pale, crumbly biscuits raised with hartshorn. They keep for weeks in a pouch.",
                    Food = Make.Food(10f, 40f, 2f, 45f),
                    CookFrom = "KM_DrommarDough", CookStation = "KM_piece_ClayOven", CookSeconds = 30f,
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_BurdockFritters", CloneFrom = "Raspberry", NameEn = "Burdock fritters",
                    Model = Make.Flatbread("C8964A", "8A5A2A"),
                    DescEn = "Grated burdock root bound with seed meal and fried in lard until the edges crackle.",
                    Food = Make.Food(14f, 36f, 2f, 25f), Station = "KM_piece_HarvestCauldron", Amount = 2,
                    Ingredients = Make.Use(("KM_Burdock", 2), ("KM_SeedMeal", 1), ("KM_Lard", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_GoosefootDumplings", CloneFrom = "Raspberry", NameEn = "Målla dumplings",
                    Model = Make.Dough("9DB07A", "C8D0A8"),
                    DescEn = "Goosefoot greens and seed meal rolled into dumplings and simmered in bone stock. Farmhouse food that fills.",
                    Food = Make.Food(30f, 26f, 3f, 30f), Station = "piece_cauldron", Amount = 2,
                    Ingredients = Make.Use(("KM_Goosefoot", 3), ("KM_SeedMeal", 1), ("KM_BoneStock", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_Pressylta", CloneFrom = "Raspberry", NameEn = "Pressylta", Weight = 0.5f, StackSize = 20,
                    Model = Make.Model("bacon_slab", 1.3f, ("meat", "B07A6A"), ("fat", "E8DCC8"), ("rind", "D8C8B0")),
                    DescEn =
                        "Head cheese: a boar's head boiled soft with juniper, pressed and left to set in its own stock. " +
                        "Cold cuts for the road – nothing of the pig is wasted.",
                    Food = Make.Food(42f, 16f, 3f, 40f), Station = "KM_piece_HunterCauldron", Amount = 2,
                    Ingredients = Make.Use(("TrophyBoar", 1), ("KM_BoneStock", 1), ("KM_JuniperBerries", 2)),
                }),

                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_ForagerTea", CloneFrom = "MeadTasty",
                    Model = Make.Kuksa("B8502A"),
                    NameEn = "Forager's tea", Drink = true,
                    DescEn =
                        "Rosehips and pine bark steeped with honey. It warms you through: no Cold from night or rain for 10 minutes. " +
                        "It will not help you on a mountain.",
                    Buff = "KM_SE_ForagerWarmth",
                    Station = "piece_cauldron", Ingredients = Make.Use(("KM_Rosehips", 2), ("KM_PineBark", 1), ("Honey", 1)),
                }),
                At(LootTier.Ocean, new ItemDef
                {
                    Id = "KM_ShoreStew", CloneFrom = "SerpentStew",
                    Tint = Make.Rgb(1.0f, 0.85f, 0.70f),
                    NameEn = "Strandgryta",
                    DescEn = "Everything the shore gives in one pot: mussels, periwinkles and crayfish in fish stock.",
                    Food = Make.Food(34f, 30f, 3f, 30f), Station = "piece_cauldron", Amount = 2,
                    Ingredients = Make.Use(("KM_BlueMussels", 3), ("KM_Periwinkles", 3), ("KM_Crayfish", 2), ("KM_FishStock", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_HopShoots", CloneFrom = "Salad",
                    Tint = Make.Rgb(0.75f, 1.0f, 0.60f),
                    NameEn = "Humleskott",
                    DescEn = "Young hop shoots turned in hot lard – the forest's asparagus, long before anyone brews with the cones.",
                    Food = Make.Food(14f, 42f, 2f, 20f),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_Hops", 4), ("KM_Lard", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_SvagdrickaBase", CloneFrom = "MeadBaseTasty",
                    Tint = Make.Rgb(0.8f, 0.6f, 0.4f),
                    NameEn = "Svagdricka base",
                    DescEn = "Burdock root, hops and honey. Ready for the fermenter. Becomes 6 × Svagdricka.",
                    Station = "piece_MeadCauldron",
                    Ingredients = Make.Use(("KM_Burdock", 4), ("KM_Hops", 3), ("Honey", 4)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_Svagdricka", CloneFrom = "MeadTasty",
                    Model = Make.Horn("7A4A22"),
                    NameEn = "Svagdricka",
                    Drink = true,
                    DescEn =
                        "Dark, sweet small beer of burdock and hops – drink for a working day, not for a feast. Hammer, " +
                        "hoe, cultivator and seed pouch cost 25 % less stamina for 20 minutes.",
                    Buff = "KM_SE_Svagdricka",
                    FermentFrom = "KM_SvagdrickaBase", FermentAmount = 6,
                }),

                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_FunnelSoup", CloneFrom = "OnionSoup",
                    Tint = Make.Rgb(0.9f, 0.75f, 0.5f),
                    NameEn = "Trattkantarellsoppa",
                    DescEn = "Funnel chanterelles sweated in lard with wild leek and thinned to a brown, peppery soup.",
                    Food = Make.Food(20f, 38f, 3f, 25f),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_FunnelChanterelles", 4), ("KM_WildLeek", 1), ("KM_Lard", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_FowlFunnel", CloneFrom = "DeerStew",
                    Tint = Make.Rgb(0.95f, 0.85f, 0.6f),
                    NameEn = "Tjäder with funnel chanterelles",
                    DescEn = "Wild fowl browned in lard and buried under funnel chanterelles – bird and mushroom from the same moss.",
                    Food = Make.Food(46f, 20f, 3f, 25f),
                    Station = "KM_piece_HunterCauldron",
                    Ingredients = Make.Use(("KM_FowlMeat", 1), ("KM_FunnelChanterelles", 3), ("KM_Lard", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_SmokedFowl", CloneFrom = "CookedChickenMeat",
                    Tint = Make.Rgb(0.62f, 0.44f, 0.36f),
                    NameEn = "Rökt tjäder",
                    DescEn = "Wild fowl hung in the smokehouse until the skin is dark as bark. Hunter's provisions.",
                    Food = Make.Food(36f, 16f, 2f, 45f),
                    CookFrom = "KM_FowlMeat", CookStation = "KM_piece_Smokehouse", CookSeconds = 180f,
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_BakedCaperEgg", CloneFrom = "CookedEgg",
                    Tint = Make.Rgb(1.0f, 0.9f, 0.75f),
                    NameEn = "Baked tjäder egg",
                    DescEn = "A speckled tjäder egg baked in the clay oven. Breakfast before the hunt.",
                    Food = Make.Food(22f, 22f, 2f, 20f),
                    CookFrom = "KM_CaperEgg", CookStation = "KM_piece_ClayOven", CookSeconds = 20f,
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_PickledEggs", CloneFrom = "QueensJam",
                    Tint = Make.Rgb(0.95f, 0.9f, 0.65f),
                    NameEn = "Inlagda ägg",
                    DescEn =
                        "Tjäder eggs boiled hard and laid down in cider vinegar with dill. A tame flock never stops laying " +
                        "– this is how to keep up.",
                    Food = Make.Food(20f, 30f, 2f, 50f),
                    Station = "KM_piece_HarvestCauldron", Amount = 3,
                    Ingredients = Make.Use(("KM_CaperEgg", 3), ("KM_CiderVinegar", 1), ("KM_Dill", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_Pemmican", CloneFrom = "BoarJerky",
                    Tint = Make.Rgb(0.62f, 0.46f, 0.50f),
                    NameEn = "Pemmican",
                    DescEn =
                        "Dried meat pounded with bear fat and blueberries and pressed into cakes. It weighs little and " +
                        "feeds you for an hour.",
                    Food = Make.Food(30f, 30f, 2f, 60f),
                    Station = "piece_cauldron", Amount = 3,
                    Ingredients = Make.Use(("KM_DriedMeat", 2), ("KM_BearFat", 1), ("Blueberries", 3)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_GhostJelly", CloneFrom = "QueensJam",
                    Tint = Make.Rgb(0.6f, 0.95f, 0.9f),
                    NameEn = "Spökgelé",
                    DescEn =
                        "Blueberries set in ectoplasm. It wobbles when nobody touches it and tastes of cold cellars – and it is good.",
                    Food = Make.Food(12f, 40f, 2f, 20f),
                    Station = "KM_piece_HarvestCauldron", Amount = 2,
                    Ingredients = Make.Use(("Ectoplasm", 2), ("Blueberries", 4), ("Honey", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_PickledEyes", CloneFrom = "QueensJam",
                    Tint = Make.Rgb(0.5f, 0.75f, 1.0f),
                    NameEn = "Inlagda ögon",
                    DescEn =
                        "Greydwarf eyes in cider vinegar with juniper. They still glow in the jar. Crunchy, sour, and they look back.",
                    Food = Make.Food(14f, 36f, 2f, 40f),
                    Station = "KM_piece_HarvestCauldron", Amount = 2,
                    Ingredients = Make.Use(("GreydwarfEye", 6), ("KM_CiderVinegar", 1), ("KM_JuniperBerries", 1)),
                }),

                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_Svamptoast", CloneFrom = "Raspberry",
                    NameEn = "Svamptoast",
                    Model = Make.Flatbread("8A6A4A", "4A3424"),
                    DescEn = "Acorn flatbread drowned in svampsås. What is left of yesterday's gravy, and better than the roast.",
                    Food = Make.Food(24f, 40f, 3f, 30f),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_AcornFlatbread", 1), ("KM_MushroomGravy", 1)),
                }),

                At(LootTier.BlackForest, new ItemDef
                {
                    Id = "KM_MeadBaseSkogsfrid", CloneFrom = "MeadBaseTasty",
                    Tint = Make.Rgb(0.55f, 0.85f, 0.50f),
                    NameEn = "Mead base: Skogsfrid mead",
                    DescEn =
                        "Ready for the fermenter. Becomes 6 × Skogsfrid mead. Effect: greylings, greydwarfs and shamans " +
                        "mistake you for one of the wood for 10 minutes; brutes are not fooled.",
                    Station = "piece_MeadCauldron",
                    Ingredients = Make.Use(("AncientSeed", 3), ("TrophyGreydwarf", 1), ("GreydwarfEye", 6), ("Honey", 6)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = Skogsfrid, CloneFrom = "MeadTasty",
                    Tint = Make.Rgb(0.55f, 0.9f, 0.5f),
                    NameEn = "Skogsfrid mead",
                    Drink = true,
                    DescEn =
                        "\"Forest peace\", brewed on ancient seeds, greydwarf eyes and a greydwarf's head. For 10 minutes " +
                        "greylings, greydwarfs and their shamans take you for one of the wood – until you strike one. " +
                        "Brutes are not fooled, and neither is a forest on the march.",
                    Buff = SkogsfridBuff, FermentFrom = "KM_MeadBaseSkogsfrid", FermentAmount = 6,
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = Antidote, CloneFrom = "MeadTasty",
                    Model = Make.Kuksa("6A8A3A"),
                    NameEn = "Shaman's antidote",
                    Drink = true,
                    DescEn =
                        "Bukeperries and yarrow in honey – what the greydwarf shamans chew when they have eaten the wrong thing. " +
                        "Ends poison at once and keeps new poison off for 15 seconds. Keep one in your belt.",
                    Buff = AntidoteBuff,
                    Station = "piece_cauldron",
                    Amount = 2,
                    Ingredients = Make.Use(("Pukeberries", 3), ("KM_Yarrow", 2), ("Honey", 1)),
                }),
                At(LootTier.BlackForest, new ItemDef
                {
                    Id = Lurkaka, CloneFrom = "VikingCupcake",
                    Tint = Make.Rgb(1.0f, 0.85f, 0.65f),
                    NameEn = "Lurkaka",
                    DescEn =
                        "It looks exactly like an äppelkaka. It is not. Whoever eats it gives back everything they ate today – " +
                        "leave it in a friend's chest.",
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("Pukeberries", 3), ("KM_CrabApple", 2), ("Honey", 1)),
                }),
                At(LootTier.Swamp, new ItemDef
                {
                    Id = "KM_RakfiskRaw", CloneFrom = "Raspberry",
                    Model = Make.Fillet("D8B49A", "6A7A5A"),
                    NameEn = "Pike laid down in bukeperries",
                    DescEn = "Pike salted and packed between bukeperries, which keep the rot sweet. Leave it in the fermenter.",
                    Station = "piece_preptable",
                    Ingredients = Make.Use(("Fish2", 2), ("KM_SeaSalt", 1), ("Pukeberries", 2)),
                }),
                At(LootTier.Swamp, new ItemDef
                {
                    Id = "KM_Rakfisk", CloneFrom = "Raspberry",
                    Model = Make.Fillet("E0A890", "7A8468"),
                    NameEn = "Rakfisk",
                    DescEn = "Fermented pike, soft and sharp – surströmming's mild cousin from the lakes. Nobody will smell you coming.",
                    Food = Make.Food(44f, 36f, 3f, 45f),
                    FermentFrom = "KM_RakfiskRaw", FermentAmount = 3,
                }),
                At(LootTier.Swamp, new ItemDef
                {
                    Id = "KM_BogJelly", CloneFrom = "ShocklateSmoothie",
                    Tint = Make.Rgb(0.7f, 0.55f, 0.95f),
                    NameEn = "Myrgelé",
                    DescEn =
                        "Bog bilberries and water mint set with ooze. The swamp's own pudding – once you stop thinking about it.",
                    Food = Make.Food(14f, 50f, 2f, 25f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 2, Amount = 2,
                    Ingredients = Make.Use(("Ooze", 2), ("KM_BogBilberries", 3), ("KM_WaterMint", 1), ("Honey", 1)),
                }),
                At(LootTier.Ocean, new ItemDef
                {
                    Id = "KM_DriedRoe", CloneFrom = "Raspberry", StackSize = 30,
                    Model = Make.Model("roe", 1.4f, ("roe", "B8561E")),
                    NameEn = "Torkad rom",
                    DescEn = "Serpent roe salted by the sea and dried hard on the rack. Shave it, chew it, make it last.",
                    Food = Make.Food(34f, 40f, 3f, 50f),
                    CookFrom = "KM_SerpentRoe", CookStation = "KM_piece_DryingRack", CookSeconds = 10f * 60f,
                }),
                At(LootTier.Mountain, new ItemDef
                {
                    Id = "KM_MeadBaseUlfhednar", CloneFrom = "MeadBaseLightFoot",
                    Tint = Make.Rgb(0.75f, 0.75f, 0.9f),
                    NameEn = "Mead base: Ulfheðnar mead",
                    DescEn = "Ready for the fermenter. Becomes 6 × Ulfheðnar mead. Effect: running costs half the stamina for 10 minutes.",
                    Station = "piece_MeadCauldron",
                    Ingredients = Make.Use(("KM_MeadWolfpack", 2), ("WolfFang", 6), ("KM_HoneyHeather", 5)),
                }),
                At(LootTier.Mountain, new ItemDef
                {
                    Id = "KM_MeadUlfhednar", CloneFrom = "MeadLightfoot",
                    Tint = Make.Rgb(0.75f, 0.75f, 0.95f),
                    NameEn = "Ulfheðnar mead",
                    Drink = true,
                    DescEn =
                        "Wolfpack mead steeped on wolf fangs and heather honey – the drink of the wolf-coats, who ran until the enemy dropped. " +
                        "Running costs half the stamina for 10 minutes.",
                    Buff = "KM_SE_MeadUlfhednar", FermentFrom = "KM_MeadBaseUlfhednar", FermentAmount = 6,
                }),
                At(LootTier.Mountain, new ItemDef
                {
                    Id = "KM_MeadBaseTimberman", CloneFrom = "MeadBaseTasty",
                    Tint = Make.Rgb(0.7f, 0.85f, 0.55f),
                    NameEn = "Mead base: Timberman's mead",
                    DescEn = "Ready for the fermenter. Becomes 6 × Timberman's mead. Effect: Woodcutting +30 for 10 minutes.",
                    Station = "piece_MeadCauldron",
                    Ingredients = Make.Use(("KM_MeadWoodsman", 2), ("KM_HeartwoodKnot", 2), ("KM_HoneyHeather", 5)),
                }),
                At(LootTier.Mountain, new ItemDef
                {
                    Id = "KM_MeadTimberman", CloneFrom = "MeadTasty",
                    Tint = Make.Rgb(0.7f, 0.9f, 0.5f),
                    NameEn = "Timberman's mead",
                    Drink = true,
                    DescEn =
                        "Woodsman's mead drawn over heartwood knots. Whoever drinks it reads a trunk like a rune stone. " +
                        "Woodcutting +30 for 10 minutes.",
                    Buff = "KM_SE_MeadTimberman", FermentFrom = "KM_MeadBaseTimberman", FermentAmount = 6,
                }),

                // ----- Meat -------------------------------------------------------------------
                At(LootTier.Mountain, new ItemDef
                {
                    Id = "KM_SmokedSnowHare", CloneFrom = "CookedWolfMeat",
                    Tint = Make.Rgb(0.8f, 0.62f, 0.55f),
                    NameEn = "Rökt snöhare",
                    DescEn = "Snow hare smoked whole over juniper. Lean, dark and light in the pack.",
                    Food = Make.Food(46f, 20f, 3f, 45f),
                    CookFrom = "KM_SnowHareMeat", CookStation = "KM_piece_Smokehouse", CookSeconds = 180f,
                }),
                At(LootTier.Mountain, new ItemDef
                {
                    Id = "KM_HareRowan", CloneFrom = "MinceMeatSauce",
                    Tint = Make.Rgb(1.0f, 0.7f, 0.55f),
                    NameEn = "Hare i rönnbärsgelé",
                    DescEn = "Roast snöhare glazed with rowan jelly: game and the sour berry that grows where it lives.",
                    Food = Make.Food(58f, 32f, 4f, 30f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 3,
                    Ingredients = Make.Use(("KM_RoastSnowHare", 1), ("KM_RowanJelly", 1)),
                }),
                At(LootTier.Mountain, new ItemDef
                {
                    Id = "KM_LiverDumplings", CloneFrom = "Raspberry",
                    Model = Make.Dough("7A5A4A", "A89684"),
                    NameEn = "Leverpalt",
                    DescEn = "Wolf liver chopped into moss meal dumplings and boiled with a spoon of lard. One liver feeds two.",
                    Food = Make.Food(62f, 28f, 4f, 25f), Station = "KM_piece_HunterCauldron", StationLevel = 3, Amount = 2,
                    Ingredients = Make.Use(("KM_WolfLiver", 1), ("KM_MossMeal", 2), ("KM_Lard", 1)),
                }),
                At(LootTier.Mountain, new ItemDef
                {
                    Id = "KM_MossSoup", CloneFrom = "TurnipStew",
                    Tint = Make.Rgb(0.8f, 0.9f, 0.75f),
                    NameEn = "Fjällsoppa",
                    DescEn = "Iceland moss boiled soft with roseroot and onion. Bitter, thick and good for a long climb.",
                    Food = Make.Food(22f, 62f, 3f, 25f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 3,
                    Ingredients = Make.Use(("KM_IcelandMoss", 3), ("KM_Roseroot", 1), ("Onion", 1)),
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = "KM_LoxSkewerRaw", CloneFrom = "WolfMeatSkewer",
                    Tint = Make.Rgb(1.0f, 0.6f, 0.6f),
                    NameEn = "Raw lox skewer",
                    DescEn =
                        "Lox meat and beetroot rubbed with mugwort and threaded on deathsquito needles. Grill it on the iron cooking station.",
                    Station = "piece_preptable", Amount = 2,
                    Ingredients = Make.Use(("LoxMeat", 2), ("KM_Beets", 2), ("Needle", 4), ("KM_Mugwort", 1)),
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = "KM_LoxSkewer", CloneFrom = "WolfMeatSkewer",
                    Tint = Make.Rgb(0.85f, 0.7f, 0.65f),
                    NameEn = "Lox-spett",
                    DescEn = "Lox and beetroot charred on a needle as long as your forearm. Mind the point.",
                    Food = Make.Food(74f, 26f, 4f, 25f),
                    CookFrom = "KM_LoxSkewerRaw", CookStation = "piece_cookingstation_iron", CookSeconds = 40f,
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = "KM_BoiledTongue", CloneFrom = "MinceMeatSauce",
                    Tint = Make.Rgb(0.95f, 0.85f, 0.8f),
                    NameEn = "Tunga med pepparrotssås",
                    DescEn =
                        "Lox tongue boiled until the skin slips off, sliced and served under horseradish sauce. A dish " +
                        "for guests.",
                    Food = Make.Food(80f, 30f, 5f, 25f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 4,
                    Ingredients = Make.Use(("KM_LoxTongue", 1), ("KM_HorseradishSauce", 1), ("Onion", 1)),
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = "KM_SmokedTongue", CloneFrom = "Raspberry", Weight = 1.0f, StackSize = 20,
                    Model = Make.Model("tongue", 1.5f, ("meat", "5A2A22")),
                    NameEn = "Rökt loxtunga",
                    DescEn = "A whole lox tongue from the smokehouse. Cut it thin; it lasts a long march.",
                    Food = Make.Food(66f, 22f, 4f, 45f),
                    CookFrom = "KM_LoxTongue", CookStation = "KM_piece_Smokehouse", CookSeconds = 180f,
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = "KM_BeetSoup", CloneFrom = "CarrotSoup",
                    Tint = Make.Rgb(0.9f, 0.3f, 0.45f),
                    NameEn = "Rödbetssoppa",
                    DescEn = "Beetroot simmered in bone stock with onion until the whole pot is red. Sweet, earthy, warming.",
                    Food = Make.Food(28f, 74f, 3f, 25f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 4,
                    Ingredients = Make.Use(("KM_Beets", 3), ("KM_BoneStock", 1), ("Onion", 1)),
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = CarrionPaste, CloneFrom = "QueensJam",
                    Tint = Make.Rgb(0.45f, 0.5f, 0.3f),
                    NameEn = "Carrion paste",
                    DescEn =
                        "Rotten meat boiled down with bukeperries, ectoplasm and ooze. Do not eat it – wear it. For 2 minutes " +
                        "draugr, skeletons, ghosts, wraiths and the vile take you for one of their own, until you hurt " +
                        "something. The living smell you all the sooner, and neither a boss nor a raid is fooled.",
                    Buff = CarrionBuff,
                    Station = "piece_cauldron", StationLevel = 4, Amount = 2,
                    Ingredients = Make.Use(("RottenMeat", 2), ("Pukeberries", 2), ("Ectoplasm", 1), ("Ooze", 1)),
                }),

                At(LootTier.Mistlands, new ItemDef
                {
                    Id = "KM_Lutfisk", CloneFrom = "FishAndBread",
                    Tint = Make.Rgb(1.0f, 1.0f, 0.9f),
                    NameEn = "Lutfisk",
                    DescEn =
                        "Stockfish soaked in gjall bile – the mist's own lye – until it trembles like jelly, served with honey " +
                        "mustard. You love it or you leave the table.",
                    Food = Make.Food(58f, 62f, 4f, 40f),
                    Station = "piece_cauldron", StationLevel = 5, Amount = 2,
                    Ingredients = Make.Use(("KM_Stockfish", 2), ("Bilebag", 1), ("KM_HoneyMustard", 1)),
                }),
                At(LootTier.Mistlands, new ItemDef
                {
                    Id = "KM_TruffleHoney", CloneFrom = "QueensJam",
                    Tint = Make.Rgb(0.75f, 0.6f, 0.4f),
                    NameEn = "Tryffelhonung",
                    DescEn =
                        "A black truffle sliced into honeydew honey and left to steep. A spoonful clears the head for seiðr.",
                    Food = Make.Food(24f, 20f, 3f, 25f, 78f),
                    Station = "piece_cauldron", StationLevel = 5, Amount = 2,
                    Ingredients = Make.Use(("KM_Truffles", 1), ("KM_HoneyHoneydew", 2)),
                }),
                At(LootTier.Ashlands, new ItemDef
                {
                    Id = "KM_HaggisRaw", CloneFrom = "Sausages",
                    Tint = Make.Rgb(0.8f, 0.7f, 0.65f),
                    NameEn = "Raw ash haggis",
                    DescEn =
                        "An asksvin bladder stuffed with volture meat, barley groats and dried fire morels. Bake it in a stone oven.",
                    Station = "piece_preptable", Amount = 2,
                    Ingredients = Make.Use(
                        ("AskBladder", 1), ("VoltureMeat", 2), ("KM_BarleyGroats", 2), ("KM_DriedMorels", 1)),
                }),
                At(LootTier.Ashlands, new ItemDef
                {
                    Id = "KM_Haggis", CloneFrom = "Sausages",
                    Tint = Make.Rgb(0.55f, 0.4f, 0.32f),
                    NameEn = "Ash haggis",
                    DescEn = "Baked until the bladder is tight as a drum. Cut it open at the table and let the steam out first.",
                    Food = Make.Food(106f, 38f, 6f, 35f),
                    CookFrom = "KM_HaggisRaw", CookStation = "piece_oven", CookSeconds = 50f,
                }),
                At(LootTier.Ashlands, new ItemDef
                {
                    Id = "KM_AshseaChowder", CloneFrom = "SerpentStew",
                    Tint = Make.Rgb(1.0f, 0.6f, 0.45f),
                    NameEn = "Ashsea chowder",
                    DescEn = "Bonemaw and lava-roasted barnacles in shell stock: the boiling sea in a bowl.",
                    Food = Make.Food(110f, 38f, 6f, 30f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 6, Amount = 2,
                    Ingredients = Make.Use(
                        ("BoneMawSerpentMeat", 1), ("KM_LavaBarnacles", 2), ("KM_ShellStock", 1)),
                }),
                At(LootTier.Ashlands, new ItemDef
                {
                    Id = "KM_SmokedBonemaw", CloneFrom = "CookedBoneMawSerpentMeat",
                    Tint = Make.Rgb(0.7f, 0.55f, 0.5f),
                    NameEn = "Rökt bonemaw",
                    DescEn = "Bonemaw from the smokehouse. It takes the smoke better than any fish of the old seas.",
                    Food = Make.Food(100f, 32f, 6f, 45f),
                    CookFrom = "BoneMawSerpentMeat", CookStation = "KM_piece_Smokehouse", CookSeconds = 180f,
                }),
                At(LootTier.Ashlands, new ItemDef
                {
                    Id = "KM_BarnacleFern", CloneFrom = "Salad",
                    Tint = Make.Rgb(1.0f, 0.8f, 0.6f),
                    NameEn = "Barnacles with fiddlehead",
                    DescEn =
                        "Lava-roasted barnacles tossed with fiddlehead fern and ember pepper paste. Light, sharp and gone in a moment.",
                    Food = Make.Food(40f, 102f, 4f, 25f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 6, Amount = 2,
                    Ingredients = Make.Use(("KM_LavaBarnacles", 3), ("Fiddleheadfern", 2), ("KM_PepperPaste", 1)),
                }),
                At(LootTier.Ashlands, new ItemDef
                {
                    Id = "KM_BarnacleEggs", CloneFrom = "MushroomOmelette",
                    Tint = Make.Rgb(1.0f, 0.85f, 0.7f),
                    NameEn = "Volture eggs with barnacles",
                    DescEn = "Volture eggs scrambled in lard with lava-roasted barnacles. The best breakfast south of the mist.",
                    Food = Make.Food(70f, 70f, 5f, 25f),
                    Station = "piece_cauldron", StationLevel = 6, Amount = 2,
                    Ingredients = Make.Use(("VoltureEgg", 2), ("KM_LavaBarnacles", 2), ("KM_Lard", 1)),
                }),
                At(LootTier.Ashlands, new ItemDef
                {
                    Id = "KM_MorgenHeart", CloneFrom = "MinceMeatSauce",
                    Tint = Make.Rgb(0.7f, 0.25f, 0.25f),
                    NameEn = "Braised Morgen heart",
                    DescEn = "Sigurd roasted Fáfnir's heart. You braise a Morgen's with emberroot and fireweed honey – and eat all of it.",
                    Food = Make.Food(114f, 36f, 6f, 30f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 6,
                    Ingredients = Make.Use(("MorgenHeart", 1), ("KM_Emberroot", 2), ("KM_FireweedHoney", 1)),
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_MeadBaseDelver", CloneFrom = "MeadBaseTasty",
                    Tint = Make.Rgb(0.6f, 0.65f, 0.8f),
                    NameEn = "Mead base: Delver's mead",
                    DescEn = "Ready for the fermenter. Becomes 6 × Delver's mead. Effect: Pickaxes +30 for 10 minutes.",
                    Station = "piece_MeadCauldron",
                    Ingredients = Make.Use(("KM_MeadDvergr", 2), ("MoleClaws", 4), ("KM_HoneyFrost", 5)),
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_MeadDelver", CloneFrom = "MeadTasty",
                    Tint = Make.Rgb(0.6f, 0.65f, 0.85f),
                    NameEn = "Delver's mead",
                    Drink = true,
                    DescEn =
                        "Dvergr mead steeped on the long claws of the eyeless ones, on frost honey. Pickaxes +30 for 10 minutes.",
                    Buff = "KM_SE_MeadDelver", FermentFrom = "KM_MeadBaseDelver", FermentAmount = 6,
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_FriedLarvae", CloneFrom = "MagicallyStuffedShroom",
                    Tint = Make.Rgb(0.8f, 1.0f, 0.9f),
                    NameEn = "Fried luminous larvae",
                    DescEn =
                        "Luminous larvae crisped in lard with angelica. They pop between the teeth and leave a glow behind the eyes.",
                    Food = Make.Food(36f, 18f, 5f, 25f, 106f),
                    Station = "piece_cauldron", StationLevel = 7,
                    Ingredients = Make.Use(("GlowWorm", 4), ("KM_Lard", 1), ("KM_Angelica", 1)),
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_SmokedMooseNose", CloneFrom = "Raspberry", Weight = 1.0f, StackSize = 20,
                    Model = Make.Model("moose_nose", 1.4f, ("skin", "3E2A20"), ("cut", "7A3A2A")),
                    NameEn = "Rökt älgmule",
                    DescEn = "Moose nose from the smokehouse, sliced thin. The hunters of the far north keep it for themselves.",
                    Food = Make.Food(104f, 36f, 7f, 45f),
                    CookFrom = "KM_MooseNose", CookStation = "KM_piece_Smokehouse", CookSeconds = 180f,
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_MooseNoseLingon", CloneFrom = "BloodPudding",
                    Tint = Make.Rgb(0.95f, 0.7f, 0.7f),
                    NameEn = "Älgmule med lingon",
                    DescEn = "Moose nose boiled tender and served with poteitr and lingonsylt, the way every northern feast begins.",
                    Food = Make.Food(112f, 44f, 7f, 30f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 7,
                    Ingredients = Make.Use(("KM_MooseNose", 1), ("KM_Lingonsylt", 1), ("Poteitr", 1)),
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_GrilledSealLiver", CloneFrom = "Raspberry", Weight = 0.5f, StackSize = 20,
                    Model = Make.Model("liver", 1.3f, ("liver", "33151A")),
                    NameEn = "Grilled seal liver",
                    DescEn = "Seal liver seared over the fire, still dark inside. It does not last long – and neither does the hunger.",
                    Food = Make.Food(100f, 28f, 7f, 15f),
                    CookFrom = "KM_SealLiver", CookStation = "piece_cookingstation", CookSeconds = 25f,
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_SealLiverLingon", CloneFrom = "MinceMeatSauce",
                    Tint = Make.Rgb(0.75f, 0.5f, 0.55f),
                    NameEn = "Seal liver with lingon",
                    DescEn = "Seal liver fried with onions and sharpened with lingonsylt.",
                    Food = Make.Food(112f, 40f, 8f, 20f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 7,
                    Ingredients = Make.Use(("KM_SealLiver", 1), ("Onion", 2), ("KM_Lingonsylt", 1)),
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_RoastedMarrow", CloneFrom = "Raspberry", Weight = 1.0f, StackSize = 20,
                    Model = Make.Model("marrow_bone", 1.4f, ("bone", "C9B89A"), ("marrow", "8A5A32")),
                    NameEn = "Roasted marrow bones",
                    DescEn = "Moose bones roasted until the marrow runs. Scoop it out with a knife and say nothing for a while.",
                    Food = Make.Food(84f, 30f, 7f, 20f),
                    CookFrom = "KM_MarrowBones", CookStation = "KM_piece_ClayOven", CookSeconds = 30f,
                }),
                At(LootTier.DeepNorth, new ItemDef
                {
                    Id = "KM_NorthPorridge", CloneFrom = "YggdrasilPorridge",
                    Tint = Make.Rgb(0.8f, 0.7f, 0.6f),
                    NameEn = "Nordgröt",
                    DescEn = "Oat porridge dark with chaga, with pine nuts and frost honey. The seer's breakfast.",
                    Food = Make.Food(38f, 20f, 5f, 30f, 108f),
                    Station = "piece_cauldron", StationLevel = 7, Amount = 2,
                    Ingredients = Make.Use(("OatFlour", 2), ("KM_PineNuts", 2), ("KM_Chaga", 1), ("KM_HoneyFrost", 1)),
                }),

                // ----- Baking ------------------------------------------------------------------
                At(LootTier.Swamp, new ItemDef
                {
                    Id = "KM_SaffronPancake", CloneFrom = "OatmealLingonberryJam",
                    Tint = Make.Rgb(1.0f, 0.9f, 0.5f),
                    NameEn = "Saffranspannkaka",
                    DescEn =
                        "Rice pudding cooked thick with saffron and raisins until it sets golden, the way it is made on the " +
                        "island of Gotland.",
                    Food = Make.Food(22f, 60f, 3f, 30f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 2, Amount = 2,
                    Ingredients = Make.Use(("KM_Rice", 2), ("KM_Saffron", 1), ("KM_Raisins", 2), ("Honey", 1)),
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = "KM_SpiceCakeDough", CloneFrom = "Raspberry",
                    Model = Make.Dough("A8703A", "F2EEE4"),
                    NameEn = "Kryddkaka dough",
                    DescEn = "Barley flour, honey, cardamom and glögg spice. Bake it in a clay or stone oven.",
                    Station = "piece_preptable", Amount = 2,
                    Ingredients = Make.Use(("BarleyFlour", 2), ("KM_Cardamom", 1), ("KM_GloggSpice", 1), ("Honey", 1)),
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = "KM_SpiceCake", CloneFrom = "VikingCupcake",
                    Tint = Make.Rgb(0.75f, 0.5f, 0.35f),
                    NameEn = "Kryddkaka",
                    DescEn = "Soft dark spice cake. It tastes better on the second day and best on the third.",
                    Food = Make.Food(24f, 76f, 3f, 45f),
                    CookFrom = "KM_SpiceCakeDough", CookStation = "KM_piece_ClayOven", CookSeconds = 40f,
                }),
                At(LootTier.Plains, new ItemDef
                {
                    Id = "KM_SaffronFish", CloneFrom = "FishCooked",
                    Tint = Make.Rgb(1.0f, 0.9f, 0.55f),
                    NameEn = "Saffransfisk",
                    DescEn = "Cod poached with saffron and cardamom. Hildir says the kings of the south eat it every day.",
                    Food = Make.Food(58f, 58f, 5f, 30f),
                    Station = "piece_cauldron", StationLevel = 4, Amount = 2,
                    Ingredients = Make.Use(("Fish8", 1), ("KM_Saffron", 1), ("KM_Cardamom", 1), ("KM_Lard", 1)),
                }),
            },
            Requests = new[]
            {
                new TraderRequestDef { Trader = "Hildir", Item = "JuteRed", RewardItem = "Coins", RewardAmount = 12, WholeStack = true,
                    DialogEn = "Red jute! The cult's weavers knew their craft. I will take all of it." },
                new TraderRequestDef { Trader = "Hildir", Item = "JuteBlue", RewardItem = "Coins", RewardAmount = 25, WholeStack = true,
                    DialogEn = "Dvergr blue. Do you know what a dress of this fetches in the south? All of it, please." },
                new TraderRequestDef { Trader = "Hildir", Item = "KM_SnowHarePelt", RewardItem = "Coins", RewardAmount = 8, WholeStack = true,
                    DialogEn = "Snow hare! Collars, cuffs, linings – I never have enough. Here, for the lot." },
                new TraderRequestDef { Trader = "Hildir", Item = "KM_HareFoot", RewardItem = "Coins", RewardAmount = 30, WholeStack = true,
                    DialogEn = "Lucky feet sell themselves. I will not ask what happened to the hare." },
            },
            Talk = new[]
            {
                new TraderTalkDef { Trader = "Haldor",
                    TextEn = "Heads, friend! Any head that is not a god's pet – hand me the pile and I pay for every one." },
                new TraderTalkDef { Trader = "Hildir",
                    TextEn = "Red jute, dvergr blue, snow hare pelts, lucky feet – I buy what the fine folk want. Just hand it over." },
            },
        };

        /// <summary>
        /// Registers everything that Set does not carry, in four steps. First the stand-alone
        /// recipes, whose names also get tiers. Then each cooking conversion, once per oven. Then
        /// one coal conversion per kiln fuel. Finally the Lurkaka item is patched. Every call adds
        /// new recipe and conversion objects, and Tiers only gains recipe names here, so before
        /// Register runs it holds item ids alone.
        /// </summary>
        public static void Register()
        {
            // ExtraRecipes has seven entries. Each one becomes exactly one CustomRecipe, even the
            // two that share a result, BoneMeal.
            foreach (var r in ExtraRecipes)
            {
                // Recipe names are written into the same map as item ids, keyed by name. A recipe
                // name equal to an item id would overwrite that item's tier. For example,
                // Recipe_KM_FishingBaitPlains maps to Plains here.
                Tiers[r.Name] = r.Tier;

                // Maps each field one to one. None of the ExtraRecipes entries sets StationLevel,
                // so each one passes the default value of that field. AnyOne becomes
                // RequireOnlyOneIngredient.
                var config = new RecipeConfig
                {
                    Name = r.Name,
                    Item = r.Result,
                    Amount = r.Amount,
                    CraftingStation = r.Station,
                    MinStationLevel = r.StationLevel,
                    RequireOnlyOneIngredient = r.AnyOne,
                };
                // Each (item, amount) pair becomes one requirement, in the order written.
                // Recipe_KM_BoneMeal_Trophies therefore gets 28 requirements, and because that
                // recipe also sets AnyOne, any single trophy pays for 3 bone meal.
                foreach (var (item, amount) in r.Ingredients)
                {
                    // In Jotunn's constructor, the third and fourth arguments are the extra amount
                    // per upgrade level, here 0, and whether the material is recovered, here true.
                    // Item names stay plain strings, and this method does no lookup of its own.
                    config.AddRequirement(new RequirementConfig(item, amount, 0, true));
                }

                // A new CustomRecipe is handed to Jotunn's ItemManager on every pass. Nothing here
                // checks whether the result or station name exists.
                ItemManager.Instance.AddRecipe(new CustomRecipe(config));
            }

            // Each ExtraCooks entry is fanned out to two stations. The single entry, KM_BearFat to
            // KM_Lard at 30 seconds, therefore produces two conversions.
            foreach (var c in ExtraCooks)
            {
                // Both ovens are listed here, which is what the ExtraCooks summary promises. A
                // third oven would have to be added to this array, because ExtraCook has no
                // station field.
                foreach (var station in new[] { "KM_piece_ClayOven", "piece_oven" })
                {
                    // A cooking conversion takes the From item to the To item after CookTime
                    // seconds at the given station. With the shown data, this adds KM_BearFat to
                    // KM_Lard in 30 seconds at KM_piece_ClayOven and at piece_oven.
                    ItemManager.Instance.AddItemConversion(
                        new CustomItemConversion(new CookingConversionConfig
                        {
                            Station = station,
                            FromItem = c.From,
                            ToItem = c.To,
                            CookTime = c.Seconds,
                        }));
                }
            }

            // One smelter conversion is added per fuel name: four in all with the shown array, and
            // each one leads to Coal.
            foreach (string fuel in KilnFuel)
            {
                // SmelterConversionConfig is used because the kiln takes raw input and outputs
                // Coal in the way a smelter does. No amount is set here, so the ratio is whatever
                // the config defaults to.
                ItemManager.Instance.AddItemConversion(
                    new CustomItemConversion(new SmelterConversionConfig
                    {
                        Station = Kiln,
                        FromItem = fuel,
                        ToItem = "Coal",
                    }));
            }

            // Looks up the Lurkaka item that was created from its ItemDef in Set. If that item has
            // not been created yet, this returns nothing usable and the else branch runs.
            var lurkaka = ContentLoader.GetItem(Lurkaka);
            // The null-conditional only guards against GetPrefab returning a reference that is
            // actually null. GetComponent then yields the ItemDrop, whose shared data holds the
            // effect that Pukeberries apply when eaten.
            var pukeberries = PrefabManager.Instance.GetPrefab("Pukeberries")?.GetComponent<ItemDrop>();
            // pukeberries is tested through Unity's implicit bool, which is false both for null
            // and for a destroyed object. Both lookups must succeed before any field is touched.
            if (lurkaka != null && pukeberries)
            {
                // m_shared is the SharedData object that the Lurkaka prefab's item data refers to.
                // The edits below go into that object rather than into a local copy.
                var shared = lurkaka.ItemDrop.m_itemData.m_shared;
                // Forces the item type to Consumable, whatever the clone source VikingCupcake or
                // the definition left there. Without it, the copied effect would not be reached by
                // eating the item.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // Assigns the same StatusEffect reference that Pukeberries use. Eating Lurkaka
                // then triggers exactly what Pukeberries trigger, and the cake needs no buff of
                // its own in Set.Buffs.
                shared.m_consumeStatusEffect = pukeberries.m_itemData.m_shared.m_consumeStatusEffect;
            }
            else
            {
                // Reached when either lookup fails. Lurkaka then keeps its cloned settings without
                // the copied effect, and the error names both items so a load-order problem can be
                // seen in the log.
                Jotunn.Logger.LogError("Vorratskammer: Lurkaka oder Pukeberries fehlt");
            }
        }
    }
}
