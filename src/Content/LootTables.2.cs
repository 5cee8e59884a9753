/*
 * Holds the loot data for world chests, hidden caches, magpie nests and rare pickable finds. Items
 * are mapped to biome tiers, and tiers are mapped to weighted food pools, valuables and caps.
 * Small private factories (E, Pool, Chest, Rare) build the entries. All fields are set once, as
 * static initializers that run in textual order. For that reason the private pools must stay above
 * Chests, which reads them; constants such as WoodChest and NestItem are exempt because they are
 * compile-time values. The class draws nothing at random itself; it only exposes these tables.
 */
using System.Collections.Generic;
using Elvatec.Content.Biomes;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>The forage tables that feed world chests – one place to balance.</summary>
    internal static class LootTables
    {
        /// <summary>Boss keys that gate loot progression.</summary>
        public static readonly string[] Gates =
        {
            "KM_ElderHeartwood", "KM_HeartwoodKnot", "KM_NjordsLine",
            "KM_FrostTrollHeart", "QueenBee",
        };

        /// <summary>Fixed tier for items whose tier is not derived elsewhere.</summary>
        public static readonly Dictionary<string, LootTier> FixedTiers = new Dictionary<string, LootTier>
        {
            ["KM_HoneyBog"] = LootTier.Swamp,
            ["KM_HoneyHeather"] = LootTier.Mountain,
            ["KM_HoneyHoneydew"] = LootTier.Mistlands,
            ["KM_FireweedHoney"] = LootTier.Ashlands,
            ["KM_HoneyFrost"] = LootTier.DeepNorth,
            ["KM_LavaBarnacles"] = LootTier.Ashlands,

            // food from resources – same tier as their source
            ["KM_CuredHamRaw"] = LootTier.Swamp,
            ["KM_Julskinka"] = LootTier.Plains,

            // fish
            ["Fish1"] = LootTier.BlackForest, ["Fish2"] = LootTier.BlackForest,
            ["FishRaw"] = LootTier.Swamp, ["FishCooked"] = LootTier.Swamp, ["Fish3"] = LootTier.Swamp,
            ["Fish5"] = LootTier.Swamp, ["Fish6"] = LootTier.Swamp, ["Fish8"] = LootTier.Swamp,
            ["Fish4_cave"] = LootTier.Mountain, ["Fish7"] = LootTier.Plains,
            ["Fish9"] = LootTier.Mistlands, ["Fish12"] = LootTier.Mistlands,
            ["Fish11"] = LootTier.Ashlands, ["Fish10"] = LootTier.DeepNorth,

            ["Thunderstone"] = LootTier.BlackForest,
            ["TrophyGreydwarfBrute"] = LootTier.BlackForest,
            ["SerpentMeat"] = LootTier.Ocean, ["Chitin"] = LootTier.Ocean,
            ["Bloodbag"] = LootTier.Swamp, ["Entrails"] = LootTier.Swamp,
            ["Turnip"] = LootTier.Swamp, ["Guck"] = LootTier.Swamp, ["WitheredBone"] = LootTier.Swamp,
            ["TrophySurtling"] = LootTier.Swamp,
            ["CuredSquirrelHamstring"] = LootTier.Swamp, ["Sausages"] = LootTier.Swamp,
            ["Onion"] = LootTier.Mountain, ["WolfMeat"] = LootTier.Mountain,
            ["FreezeGland"] = LootTier.Mountain, ["DragonTear"] = LootTier.Mountain,
            ["Barley"] = LootTier.Plains, ["BarleyFlour"] = LootTier.Plains, ["Flax"] = LootTier.Plains,
            ["Cloudberry"] = LootTier.Plains, ["LoxMeat"] = LootTier.Plains, ["TrophyGoblin"] = LootTier.Plains,
            ["ChickenEgg"] = LootTier.Mistlands, ["ChickenMeat"] = LootTier.Mistlands,
            ["Sap"] = LootTier.Mistlands, ["MushroomMagecap"] = LootTier.Mistlands,
            ["MushroomJotunPuffs"] = LootTier.Mistlands, ["HareMeat"] = LootTier.Mistlands,
            ["RoyalJelly"] = LootTier.Mistlands, ["GiantBloodSack"] = LootTier.Mistlands,
            ["YggdrasilWood"] = LootTier.Mistlands, ["TrophySeeker"] = LootTier.Mistlands,
            ["TrophyHare"] = LootTier.Mistlands,
            ["Vineberry"] = LootTier.Ashlands, ["TrophyCharredMelee"] = LootTier.Ashlands,
            ["SealBlubber"] = LootTier.DeepNorth, ["OatFlour"] = LootTier.DeepNorth,
            ["Poteitr"] = LootTier.DeepNorth, ["Kale"] = LootTier.DeepNorth,
            ["Lingonberry"] = LootTier.DeepNorth, ["MooseMeat"] = LootTier.DeepNorth,
            ["CookedMooseMeat"] = LootTier.DeepNorth, ["Ice"] = LootTier.DeepNorth,
        };

        // tier standards – what a decent chest should offer at least, per biome
        private static readonly LootPool MeadowsLarder = Pool("Meadows: Vorrat eines Siedlers", LootTier.Meadows,
            E("KM_Hazelnuts", 3, 6, 3), E("KM_DriedAppleRings", 2, 4, 3), E("KM_ToastedHazelnuts", 2, 4, 2),
            E("KM_Lard", 1, 2, 2), E("KM_Meadowsweet", 2, 4, 2), E("KM_AcornFlatbread", 1, 2, 2),
            E("KM_KitchenMead", 1, 2, 1.5f), E("KM_Bacon", 1, 2, 1));

        // thematic chests
        private static readonly LootPool BuriedProvisions = Pool("Meadows: vergrabener Proviant", LootTier.Meadows,
            E("KM_KitchenMead", 2, 3, 3), E("KM_MeadPorter", 1, 2, 2), E("KM_DriedAppleRings", 3, 5, 2),
            E("KM_ToastedHazelnuts", 3, 5, 2), E("KM_CrabAppleCider", 1, 2, 1.5f), E("KM_MeadFireside", 1, 1, 1));

        /// <summary>
        /// Black Forest ruin pool, read by TreasureChest_blackforest at a 0.22 chance. Its weights
        /// are 3+3+2+2+2+2+1+1 = 16 in total. Juniper berries and dried ceps carry 3 each, so 6 of
        /// the 16, while the two brews carry 1 each.
        /// </summary>
        private static readonly LootPool ForestRuin = Pool("Black Forest: Ruine", LootTier.BlackForest,
            E("KM_JuniperBerries", 3, 6, 3), E("KM_DriedCeps", 2, 4, 3), E("KM_DriedCherries", 2, 4, 2),
            E("KM_PineBark", 2, 4, 2), E("KM_Hops", 2, 4, 2), E("KM_TrailMix", 1, 3, 2),
            E("KM_SpruceTea", 1, 2, 1), E("KM_MeadWoodsman", 1, 2, 1));

        /// <summary>
        /// Shared by TreasureChest_forestcrypt and TreasureChest_fCrypt, both at 0.32.
        /// KM_KitchenMead also appears in MeadowsLarder and BuriedProvisions with other ranges and
        /// weights. The same item can sit in several pools, and each pool carries its own numbers.
        /// Total weight here is 13.5.
        /// </summary>
        private static readonly LootPool GraveGoods = Pool("Black Forest: Grabbeigaben", LootTier.BlackForest,
            E("KM_KitchenMead", 1, 3, 3), E("KM_MeadBarkskin", 1, 2, 2), E("KM_MeadYarrow", 1, 2, 1.5f),
            E("KM_BarkBread", 1, 2, 2), E("KM_DriedCeps", 2, 4, 2), E("KM_JuniperBerries", 3, 5, 2),
            E("KM_Leverpastej", 1, 2, 1));

        /// <summary>
        /// Used only by TreasureChest_trollcave at 0.35, the highest chest chance in Chests. Most
        /// entries are fats and meat, with minimums of 1 or 2. The ranges here are at most three
        /// wide, for example 2 to 4 lard. Total weight is 15.5.
        /// </summary>
        private static readonly LootPool TrollLarder = Pool("Black Forest: Speisekammer des Trolls", LootTier.BlackForest,
            E("KM_Lard", 2, 4, 3), E("KM_BearFat", 1, 3, 3), E("KM_BoneStock", 1, 3, 2),
            E("KM_BoarFat", 2, 4, 2), E("KM_Bacon", 2, 3, 2), E("KM_DeerLiver", 1, 2, 1.5f),
            E("KM_HunterFryUp", 1, 2, 1), E("KM_MeadPorter", 1, 2, 1));

        /// <summary>
        /// Swamp pool for TreasureChest_swamp at 0.25. KM_BogMyrtleAle also leads CryptCellar with
        /// weight 3, where here it has 1.5. Editing it in one pool leaves the other unchanged.
        /// Total weight is 16.5.
        /// </summary>
        private static readonly LootPool BogFind = Pool("Swamp: Moorfund", LootTier.Swamp,
            E("KM_BogMyrtle", 3, 5, 3), E("KM_CattailFlour", 2, 4, 3), E("KM_BogCranberries", 3, 5, 2),
            E("KM_Horseradish", 2, 3, 2), E("KM_WaterMint", 2, 4, 2), E("KM_CattailFlatbread", 1, 2, 2),
            E("KM_BogMyrtleAle", 1, 2, 1.5f), E("KM_MintTea", 1, 2, 1));

        /// <summary>
        /// Read by TreasureChest_sunkencrypt at 0.33. KM_MeadDvergr also appears in DvergrPantry,
        /// so the same item can be found in two tiers. Total weight is 3+2+2+2+2+2+1+1 = 15.
        /// </summary>
        private static readonly LootPool CryptCellar = Pool("Swamp: Gruftkeller", LootTier.Swamp,
            E("KM_BogMyrtleAle", 1, 3, 3), E("KM_Blodkorv", 1, 2, 2), E("KM_SourTurnips", 2, 3, 2),
            E("KM_CattailFlour", 2, 4, 2), E("KM_BogBilberries", 3, 5, 2), E("KM_Horseradish", 2, 3, 2),
            E("KM_MeadEmber", 1, 2, 1), E("KM_MeadDvergr", 1, 2, 1));

        /// <summary>
        /// Mountain tier standard for TreasureChest_mountains at 0.25. Eight entries with a total
        /// weight of 16, the same total as ForestRuin.
        /// </summary>
        private static readonly LootPool MountainStores = Pool("Mountain: Bergvorrat", LootTier.Mountain,
            E("KM_Crowberries", 3, 5, 3), E("KM_IcelandMoss", 2, 4, 3), E("KM_WildThyme", 2, 4, 2),
            E("KM_Roseroot", 1, 2, 2), E("KM_HerbBundle", 1, 3, 2), E("KM_MossBread", 1, 2, 2),
            E("KM_MeadGoat", 1, 2, 1), E("KM_RoserootBrew", 1, 2, 1));

        /// <summary>
        /// Mountain cave pool at 0.33. KM_HerbBroth has min and max both 1, so it always yields
        /// exactly one when it is picked. Total weight is 14.5.
        /// </summary>
        private static readonly LootPool CultistStores = Pool("Mountain: Vorrat der Kultisten", LootTier.Mountain,
            E("KM_MossMeal", 2, 4, 3), E("KM_WolfLiver", 1, 2, 2), E("KM_WolfSausage", 1, 2, 2),
            E("KM_RowanBerries", 3, 5, 2), E("KM_RowanJelly", 1, 2, 2), E("KM_MeadWolfpack", 1, 2, 1.5f),
            E("KM_HerbBroth", 1, 1, 1), E("KM_MeadFeather", 1, 2, 1));

        /// <summary>
        /// The only pool shared across two Plains chests with different chances: heath at 0.25 and
        /// plains_stone at 0.28. It has nine entries. KM_LoxTongue, at weight 0.8 and a fixed
        /// single item, holds 0.8 of the 18.3 total weight.
        /// </summary>
        private static readonly LootPool FulingPlunder = Pool("Plains: Beute der Fulinge", LootTier.Plains,
            E("KM_Rye", 3, 6, 3), E("KM_Peas", 3, 5, 3), E("KM_Caraway", 2, 4, 2),
            E("KM_MustardSeeds", 2, 4, 2), E("KM_Malt", 2, 4, 2), E("KM_Prunes", 2, 4, 2),
            E("KM_Knackebrod", 1, 3, 2), E("KM_VikingAle", 1, 2, 1.5f), E("KM_LoxTongue", 1, 1, 0.8f));

        /// <summary>
        /// Feeds three Dvergr chests at 0.33, 0.28 and 0.22, all holding a reference to this one
        /// pool object. KM_HareFoot has the smallest weight in the pool, 0.4 of a 16.9 total, and a
        /// fixed count of 1.
        /// </summary>
        private static readonly LootPool DvergrPantry = Pool("Mistlands: Speisekammer der Dvergr", LootTier.Mistlands,
            E("KM_GlowMoss", 2, 4, 3), E("KM_YggaBuds", 2, 4, 3), E("KM_YggSpice", 1, 3, 2),
            E("KM_PuffPowder", 1, 3, 2), E("KM_YggBun", 1, 2, 2), E("KM_Truffles", 1, 2, 1.5f),
            E("KM_MeadGlowmoss", 1, 2, 1.5f), E("KM_MeadDvergr", 1, 2, 1.5f), E("KM_HareFoot", 1, 1, 0.4f));

        /// <summary>
        /// Ashlands pool for charredfortress (0.33) and ashland_stone (0.25). Eight entries, with a
        /// total weight of 16.5.
        /// </summary>
        private static readonly LootPool CharredStores = Pool("Ashlands: Vorrat der Festung", LootTier.Ashlands,
            E("KM_EmberPepper", 2, 4, 3), E("KM_Fireweed", 2, 4, 3), E("KM_DriedMorels", 2, 3, 2),
            E("KM_Emberroot", 1, 2, 2), E("KM_PepperPaste", 1, 2, 2), E("KM_EmberBread", 1, 2, 2),
            E("KM_FireweedTea", 1, 2, 1.5f), E("KM_MeadSecondWind", 1, 2, 1));

        /// <summary>
        /// Referenced by five Chests entries, the most of any pool. Those are deepnorth_village and
        /// morkhalla at 0.3 or lower, Morkhalla_ChestAncient at 0.33, and the Granary and
        /// TimberHall at 0.28. Nine entries, with a total weight of 18.
        /// </summary>
        private static readonly LootPool NorthernStores = Pool("Deep North: Wintervorrat", LootTier.DeepNorth,
            E("KM_PineNuts", 3, 5, 3), E("KM_SeaBuckthorn", 3, 5, 3), E("KM_Angelica", 2, 3, 2),
            E("KM_Chaga", 1, 2, 2), E("KM_ToastedPineNuts", 2, 4, 2), E("KM_Havrekaka", 1, 2, 2),
            E("KM_MarrowBones", 1, 2, 1.5f), E("KM_ChagaTea", 1, 2, 1.5f), E("KM_MeadYmir", 1, 2, 1));

        /// <summary>
        /// Ocean-tier pool for both shipwreck chests at 0.3. KM_LeviathanPearl has the lowest
        /// weight of any chest pool entry shown, 0.55, and always comes as a single item. Total
        /// weight is 16.35.
        /// </summary>
        private static readonly LootPool ShipStores = Pool("Meer: Schiffsproviant", LootTier.Ocean,
            E("KM_SeaSalt", 2, 4, 3), E("KM_Kelp", 2, 5, 3), E("KM_ToastedKelp", 2, 3, 2),
            E("KM_BarnacleMeat", 2, 3, 2), E("KM_Periwinkles", 3, 6, 2), E("KM_SaltPork", 1, 2, 1.5f),
            E("KM_MeadFisherman", 1, 2, 1.5f), E("KM_MeadNecktail", 1, 1, 0.8f),
            E("KM_LeviathanPearl", 1, 1, 0.55f));

        /// <summary>World chests that can hold an extra find, with their chance and pool.</summary>
        public static readonly ChestFindDef[] Chests =
        {
            Chest(WoodChest, 0.22f, MeadowsLarder), Chest("TreasureChest_meadows_01", 0.22f, MeadowsLarder),
            Chest("TreasureChest_meadows_02", 0.22f, MeadowsLarder), Chest("TreasureChest_meadows_combat", 0.22f, MeadowsLarder),
            Chest("TreasureChest_meadows_buried", 0.3f, BuriedProvisions),
            Chest("TreasureChest_blackforest", 0.22f, ForestRuin),
            Chest("TreasureChest_forestcrypt", 0.32f, GraveGoods), Chest("TreasureChest_fCrypt", 0.32f, GraveGoods),
            Chest("TreasureChest_trollcave", 0.35f, TrollLarder),
            Chest("TreasureChest_swamp", 0.25f, BogFind), Chest("TreasureChest_sunkencrypt", 0.33f, CryptCellar),
            Chest("TreasureChest_mountains", 0.25f, MountainStores), Chest("TreasureChest_mountaincave", 0.33f, CultistStores),
            Chest("TreasureChest_heath", 0.25f, FulingPlunder), Chest("TreasureChest_plains_stone", 0.28f, FulingPlunder),
            Chest("TreasureChest_dvergrtown", 0.33f, DvergrPantry), Chest("TreasureChest_dvergrtower", 0.28f, DvergrPantry),
            Chest("TreasureChest_dvergr_loose_stone", 0.22f, DvergrPantry),
            Chest("TreasureChest_charredfortress", 0.33f, CharredStores), Chest("TreasureChest_ashland_stone", 0.25f, CharredStores),
            Chest("TreasureChest_deepnorth_village", 0.25f, NorthernStores), Chest("TreasureChest_morkhalla", 0.3f, NorthernStores),
            Chest("Morkhalla_ChestAncient", 0.33f, NorthernStores), Chest("loot_deepNorth_Granary", 0.28f, NorthernStores),
            Chest("loot_deepNorth_TimberHall", 0.28f, NorthernStores),
            Chest("shipwreck_karve_chest", 0.3f, ShipStores), Chest("shipwreck_vikingship_chest", 0.3f, ShipStores),
        };

        /// <summary>Land caches in the wild – cloned chests in a varied look, each with its own
        /// stock.</summary>
        public const float CacheZoneChance = 0.07f;
        /// <summary>
        /// Two constants declared on one line, for how many stacks a cache holds. Keep Min no
        /// greater than Max; the shown values are 2 and 3.
        /// </summary>
        public const int CacheStacksMin = 2, CacheStacksMax = 3;
        /// <summary>
        /// Base chest for the four Meadows world chests in Chests and for the Meadows cache
        /// Template. It is a const, so Chests can use it even though it is declared lower in the
        /// file.
        /// </summary>
        private const string WoodChest = "TreasureChest_meadows";
        /// <summary>
        /// Template for the Mountain and Mistlands caches. Both of those then differ only by Tint
        /// and contents.
        /// </summary>
        private const string StoneChest = "loot_chest_stone";

        /// <summary>One cache per biome, with its food pool and a filler of coins, arrows and
        /// valuables.</summary>
        public static readonly CacheDef[] Caches =
        {
            new CacheDef { Id = "KM_Cache_Meadows", Template = WoodChest, NameEn = "Herdsman's cache",
                HintEn = "A smali's stores, tucked between the roots.", Biome = Heightmap.Biome.Meadows,
                Tint = Make.Rgb(1f, 0.9f, 0.68f), Kind = HabitatKind.TreeFoot,
                Anchors = new[] { "Beech", "Birch", "Oak", "stubbe" },
                Pool = Pool("Versteck Meadows", LootTier.Meadows, E("KM_Hazelnuts", 3, 6, 2), E("KM_DriedAppleRings", 2, 4, 2),
                    E("KM_Chamomile", 2, 4, 1.5f), E("KM_Lard", 1, 2, 1.5f), E("KM_AcornFlatbread", 1, 2, 1.5f),
                    E("KM_KitchenMead", 1, 2, 1)),
                Filler = new[] { E("Coins", 5, 15, 2), E("ArrowFlint", 5, 10, 1.5f), E(NestItem, 2, 4, 1), E("Amber", 1, 1, 0.7f) }},
            new CacheDef { Id = "KM_Cache_BlackForest", Template = "TreasureChest_blackforest",
                NameEn = "Outlaw's stash", HintEn = "A skógarmaðr hid this and never came back for it.",
                Biome = Heightmap.Biome.BlackForest, Tint = Make.Rgb(0.55f, 0.68f, 0.5f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Black Forest", LootTier.BlackForest, E("KM_JuniperBerries", 3, 6, 2),
                    E("KM_DriedCeps", 2, 4, 2), E("KM_Hops", 2, 4, 1.5f), E("KM_TrailMix", 1, 3, 1.5f),
                    E("KM_BarkBread", 1, 2, 1.5f), E("KM_MeadFox", 1, 2, 1)),
                Filler = new[] { E("Coins", 10, 30, 2), E("ArrowFlint", 8, 12, 1.5f), E("Amber", 1, 2, 0.8f) }},
            new CacheDef { Id = "KM_Cache_Swamp", Template = "TreasureChest_sunkencrypt",
                NameEn = "Bog-walker's coffer", HintEn = "Whoever sank this in the mire meant to return.",
                Biome = Heightmap.Biome.Swamp, Tint = Make.Rgb(0.7f, 0.8f, 0.6f), Kind = HabitatKind.TreeFoot,
                MinAltitude = 0.3f, Anchors = new[] { "SwampTree", "stubbe" },
                Pool = Pool("Versteck Swamp", LootTier.Swamp, E("KM_BogMyrtle", 3, 5, 2),
                    E("KM_CattailFlour", 2, 4, 2), E("KM_BogCranberries", 3, 5, 1.5f), E("KM_Horseradish", 2, 3, 1.5f),
                    E("KM_CattailFlatbread", 1, 2, 1.5f), E("KM_BogMyrtleAle", 1, 2, 1.2f)),
                Filler = new[] { E("Coins", 15, 40, 2), E("ArrowPoison", 5, 10, 1.2f), E("Amber", 1, 3, 0.8f), E("AmberPearl", 1, 1, 0.5f) }},
            new CacheDef { Id = "KM_Cache_Mountain", Template = StoneChest,
                NameEn = "Fell hunter's cache", HintEn = "A hunter's stores under a windbreak of stones.",
                Biome = Heightmap.Biome.Mountain, Tint = Make.Rgb(0.8f, 0.88f, 1f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Mountain", LootTier.Mountain, E("KM_Crowberries", 3, 5, 2),
                    E("KM_IcelandMoss", 2, 4, 2), E("KM_Roseroot", 1, 2, 1.5f), E("KM_HerbBundle", 1, 3, 1.5f),
                    E("KM_MossBread", 1, 2, 1.5f), E("KM_MeadWolfpack", 1, 2, 1)),
                Filler = new[] { E("Coins", 20, 50, 2), E("ArrowFrost", 5, 10, 1.2f), E("Amber", 1, 3, 0.8f), E("AmberPearl", 1, 2, 0.6f) }},
            new CacheDef { Id = "KM_Cache_Plains", Template = "TreasureChest_heath",
                NameEn = "Lox drover's cache", HintEn = "Left by a drover who did not outrun the fulings.",
                Biome = Heightmap.Biome.Plains, Tint = Make.Rgb(1f, 0.84f, 0.55f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Plains", LootTier.Plains, E("KM_Rye", 3, 6, 2), E("KM_Peas", 3, 5, 2),
                    E("KM_Caraway", 2, 4, 1.5f), E("KM_Prunes", 2, 4, 1.5f), E("KM_Knackebrod", 1, 3, 1.5f),
                    E("KM_VikingAle", 1, 2, 1)),
                Filler = new[] { E("Coins", 25, 60, 2), E("ArrowObsidian", 5, 10, 1.2f), E("AmberPearl", 1, 2, 0.7f) }},
            new CacheDef { Id = "KM_Cache_Mistlands", Template = StoneChest,
                NameEn = "Mist-walker's coffer", HintEn = "Dvergr work, sealed against the damp.",
                Biome = Heightmap.Biome.Mistlands, Tint = Make.Rgb(0.46f, 0.42f, 0.6f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Mistlands", LootTier.Mistlands, E("KM_GlowMoss", 2, 4, 2), E("KM_YggaBuds", 2, 4, 2),
                    E("KM_YggSpice", 1, 3, 1.5f), E("KM_YggBun", 1, 2, 1.5f), E("KM_Truffles", 1, 2, 1),
                    E("KM_MeadGlowmoss", 1, 2, 1)),
                Filler = new[] { E("Coins", 30, 70, 2), E("ArrowNeedle", 5, 10, 1.2f), E("AmberPearl", 1, 3, 0.7f), E("Ruby", 1, 1, 0.4f) }},
            new CacheDef { Id = "KM_Cache_Ashlands", Template = "TreasureChest_ashland_stone",
                NameEn = "Ash-farer's coffer", HintEn = "Scorched black, but the lid held.",
                Biome = Heightmap.Biome.AshLands, Tint = Make.Rgb(1f, 0.66f, 0.5f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Ashlands", LootTier.Ashlands, E("KM_EmberPepper", 2, 4, 2), E("KM_Fireweed", 2, 4, 2),
                    E("KM_DriedMorels", 2, 3, 1.5f), E("KM_EmberBread", 1, 2, 1.5f), E("KM_Emberroot", 1, 2, 1.2f),
                    E("KM_FireweedTea", 1, 2, 1.2f)),
                Filler = new[] { E("Coins", 50, 120, 2), E("ArrowCarapace", 5, 10, 1.2f), E("Ruby", 1, 2, 0.6f) }},
            new CacheDef { Id = "KM_Cache_DeepNorth", Template = "TreasureChest_mountains",
                NameEn = "Sealer's winter cache", HintEn = "Frozen shut. Somebody wintered here.",
                Biome = Heightmap.Biome.DeepNorth, Tint = Make.Rgb(0.74f, 0.87f, 1f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Deep North", LootTier.DeepNorth, E("KM_PineNuts", 3, 5, 2), E("KM_SeaBuckthorn", 3, 5, 2),
                    E("KM_ToastedPineNuts", 2, 4, 1.5f), E("KM_Havrekaka", 1, 2, 1.5f), E("KM_Chaga", 1, 2, 1.2f),
                    E("KM_ChagaTea", 1, 2, 1.2f)),
                Filler = new[] { E("Coins", 40, 99, 2), E("ArrowCharred", 5, 10, 1.2f), E("AmberPearl", 2, 4, 0.7f), E("Ruby", 1, 2, 0.5f) }},
        };

        /// <summary>The magpie nest pickable in tree crowns – usually feathers, sometimes something
        /// shiny.</summary>
        public const string NestId = "KM_MagpieNest";
        /// <summary>
        /// Template name for the nest. It is kept as a string, like the CacheDef Template values.
        /// </summary>
        public const string NestTemplate = "Pickable_Dandelion";
        /// <summary>
        /// Besides the nest, the Meadows cache reuses this constant as a filler entry of 2 to 4.
        /// Changing it changes both.
        /// </summary>
        public const string NestItem = "Feathers";
        /// <summary>
        /// Fixed count, unlike NestShinies, whose entries carry their own min and max.
        /// </summary>
        public const int NestFeathers = 3;
        /// <summary>
        /// Exact name strings. Unlike the Meadows cache Anchors, this list includes the conifers
        /// FirTree and Pinetree and uses "Beech1" rather than "Beech".
        /// </summary>
        public static readonly string[] NestTrees = { "Beech1", "Birch", "Oak", "FirTree", "Pinetree" };
        /// <summary>
        /// The constant expression folds to 900f at compile time.
        /// </summary>
        public const float NestRespawnMinutes = 15f * 60f;
        /// <summary>
        /// Per-zone chance for nests. At 0.12 it is higher than CacheZoneChance at 0.07.
        /// </summary>
        public const float NestZoneChance = 0.12f;
        /// <summary>Chance that the nest holds something shiny instead of feathers.</summary>
        public const float NestShinyChance = 0.35f;
        /// <summary>
        /// Weighted list for the shiny case. The weights total 5 + 2.5 + 1.2 + 0.4 + 0.25 = 9.35,
        /// so Coins alone carry more than half the total weight. SilverNecklace carries the least.
        /// </summary>
        public static readonly LootEntry[] NestShinies =
        {
            E("Coins", 5, 15, 5), E("Amber", 1, 1, 2.5f), E("AmberPearl", 1, 1, 1.2f),
            E("Ruby", 1, 1, 0.4f), E("SilverNecklace", 1, 1, 0.25f),
        };

        /// <summary>Valuables per tier.</summary>
        public static readonly Dictionary<LootTier, LootEntry[]> Keepsakes =
            new Dictionary<LootTier, LootEntry[]>
            {
                [LootTier.Meadows] = new[] { E("Coins", 5, 12, 4), E("Amber", 1, 1, 1) },
                [LootTier.BlackForest] = new[] { E("Coins", 8, 20, 4), E("Amber", 1, 2, 1.5f) },
                [LootTier.Swamp] = new[] { E("Coins", 10, 30, 4), E("Amber", 1, 2, 1.5f), E("AmberPearl", 1, 1, 0.7f) },
                [LootTier.Mountain] = new[] { E("Coins", 15, 35, 4), E("Amber", 1, 3, 1.5f), E("AmberPearl", 1, 1, 1f) },
                [LootTier.Plains] = new[] { E("Coins", 20, 50, 4), E("AmberPearl", 1, 2, 1.5f), E("Ruby", 1, 1, 0.3f) },
                [LootTier.Mistlands] = new[] { E("Coins", 30, 60, 4), E("AmberPearl", 1, 2, 1.5f), E("Ruby", 1, 1, 0.6f) },
                [LootTier.Ashlands] = new[] { E("Coins", 40, 80, 4), E("AmberPearl", 2, 3, 1.5f), E("Ruby", 1, 1, 1.0f) },
                [LootTier.DeepNorth] = new[] { E("Coins", 40, 80, 4), E("Ruby", 1, 1, 1.0f), E("SilverNecklace", 1, 1, 0.5f) },
            };

        /// <summary>
        /// Single id shared by the Buff field of KM_MimirsTruffle and by the first argument of the
        /// RareBuffs entry. Renaming it here keeps the item and its status effect linked.
        /// </summary>
        public const string MimirsDraught = "KM_SE_MimirsDraught";

        /// <summary>
        /// Each entry ties a source (the pickable or plant in the first argument) to a rare item, a
        /// chance between 0.01 and 0.04, a tier and an English found message. Only KM_CrabAppleTree
        /// and KM_RowanTree pass true for plantedToo; the rest fall back to the false default in
        /// Rare.
        /// </summary>
        public static readonly RareFindDef[] RareFinds =
        {
            Rare("KM_CrabAppleTree", "KM_IdunsApple", 0.02f, LootTier.Meadows, "A golden apple hangs among the red ones.", true),
            Rare("KM_ElderBush", "KM_HyllemorBerries", 0.02f, LootTier.Meadows, "One cluster is pale as milk. The Elder Mother has been here."),
            Rare("KM_Pickable_Cep", "KM_ElfRingCep", 0.02f, LootTier.BlackForest, "This one grew where the elves danced."),
            Rare("KM_Pickable_Chanterelles", "KM_FreyjasTear", 0.015f, LootTier.BlackForest, "Red gold among the yellow."),
            Rare("KM_Pickable_BogBilberries", "KM_OdinsOdon", 0.02f, LootTier.Swamp, "One handful of odon hums in your hand."),
            Rare("KM_RowanTree", "KM_FlyingRowan", 0.04f, LootTier.Mountain, "A flygrönn in the crown! These berries never touched the ground.", true),
            Rare("KM_Pickable_WildRye", "KM_SifsGold", 0.01f, LootTier.Plains, "A few ears shine like Sif's hair."),
            Rare("KM_Pickable_Truffles", "KM_MimirsTruffle", 0.02f, LootTier.Mistlands, "This truffle is pale as the moon, and warm."),
            Rare("KM_Pickable_FireMorels", "KM_MuspellMorel", 0.02f, LootTier.Ashlands, "One morel glows like an ember."),
            Rare("KM_SeaBuckthornBush", "KM_SolsBerries", 0.02f, LootTier.DeepNorth, "These berries are warm in the cold."),
        };

        /// <summary>
        /// All nine items clone "Raspberry" and share a weight of 0.3 and a stack size of 10. Only
        /// KM_FreyjasTear sets a Value, 45. Only KM_MimirsTruffle passes a fifth argument to
        /// Make.Food and sets Buff, linking it to RareBuffs through MimirsDraught.
        /// </summary>
        public static readonly ItemDef[] RareItems =
        {
            new ItemDef
            {
                // Make.Model takes a mesh name, a scale and any number of (part, hex colour
                // string) tuples. This berry has two parts, while single-colour items such as
                // KM_FreyjasTear pass one tuple.
                Id = "KM_HyllemorBerries", CloneFrom = "Raspberry", NameEn = "Hyllemor's berries", Weight = 0.3f,
                StackSize = 10,
                Model = Make.Model("berry_umbel", 1.6f, ("berry", "F4EBD0"), ("stem", "6B4A2A")),
                DescEn = "In every elder lives Hyllemor, the Elder Mother. Ask before you cut her wood – and thank her for these: one pale cluster among the black ones, sweet enough to eat raw. Wounds close while you chew.",
                Food = Make.Food(30f, 45f, 5f, 40f),
            },
            new ItemDef
            {
                Id = "KM_ElfRingCep", CloneFrom = "Raspberry", NameEn = "Elf-ring cep", Weight = 0.3f,
                StackSize = 10,
                Model = Make.Model("mushroom_cep", 1.9f, ("cap", "EDEFE6"), ("stem", "FBF6E8")),
                DescEn = "It grew in the middle of an älvdans, the ring the elves tread when they dance at night. Folk say you must never step inside one. Nobody said anything about eating what grows there.",
                Food = Make.Food(60f, 20f, 4f, 40f),
            },
            new ItemDef
            {
                Id = "KM_FreyjasTear", CloneFrom = "Raspberry", NameEn = "Freyja's tear", Weight = 0.3f,
                Value = 45, StackSize = 10,
                Model = Make.Model("chanterelle", 1.9f, ("cap", "D8481E")),
                DescEn = "Freyja wept tears of red gold for her lost Óðr, all across the worlds. Woodsfolk call chanterelles the gold of the forest – this one is the real thing. Eat it, or see what Haldor pays for a goddess's sorrow.",
                Food = Make.Food(20f, 60f, 3f, 40f),
            },
            new ItemDef
            {
                Id = "KM_OdinsOdon", CloneFrom = "Raspberry", NameEn = "Odin's odon", Weight = 0.3f,
                StackSize = 10,
                Model = Make.Model("berry_handful", 1.5f, ("berry", "8E5BE8")),
                DescEn = "The bog folk say odon make the head swim. This handful sat on its hummock until it held óðr – the frenzy the Allfather is named for. Eat it, and the mire looks like a fine place for a fight.",
                Food = Make.Food(40f, 65f, 4f, 40f),
            },
            new ItemDef
            {
                Id = "KM_FlyingRowan", CloneFrom = "Raspberry", NameEn = "Flygrönn berries", Weight = 0.3f,
                StackSize = 10,
                Model = Make.Model("berry_umbel", 1.6f, ("berry", "FFD23C"), ("stem", "C9CED6")),
                DescEn = "Now and then a rowan sprouts high in the fork of another tree and never touches the ground: a flygrönn. No troll and no sickness gets past its berries. The rowan is Thor's salvation, and this one twice over.",
                Food = Make.Food(82f, 27f, 5f, 40f),
            },
            new ItemDef
            {
                Id = "KM_SifsGold", CloneFrom = "Raspberry", NameEn = "Sif's gold", Weight = 0.3f,
                StackSize = 10,
                Model = Make.Model("herb_bundle", 1.5f, ("leaf", "F2C230"), ("stem", "D9A521"), ("twine", "8A6A3A")),
                DescEn = "Loki cut off Sif's hair for a jest, and the dwarves had to forge her new hair of living gold. When the wind runs through the rye, that is Sif's hair – and now and then a few ears of it are the real thing.",
                Food = Make.Food(33f, 99f, 4f, 40f),
            },
            new ItemDef
            {
                Id = "KM_MimirsTruffle", CloneFrom = "Raspberry", NameEn = "Mimir's truffle", Weight = 0.3f,
                StackSize = 10,
                Model = Make.Model("truffle", 1.9f, ("truffle", "E6DCC2")),
                DescEn = "Truffles keep to the roots of the great trees. This pale one followed a root of the world tree all the way down to Mimir's well and drank its fill. A few bites, and for a while everything you do teaches you more.",
                Food = Make.Food(35f, 17f, 5f, 40f, 104f), Buff = MimirsDraught,
            },
            new ItemDef
            {
                Id = "KM_MuspellMorel", CloneFrom = "Raspberry", NameEn = "Muspell morel", Weight = 0.3f,
                StackSize = 10,
                Model = Make.Model("mushroom_morel", 1.8f, ("cap", "E2531B"), ("stem", "F2C36B")),
                DescEn = "A spark of Muspell that took root instead of burning out. It stays warm in the hand and tastes of smoke and iron. Surt will want it back one day.",
                Food = Make.Food(121f, 40f, 7f, 40f),
            },
            new ItemDef
            {
                Id = "KM_SolsBerries", CloneFrom = "Raspberry", NameEn = "Sól's berries", Weight = 0.3f,
                StackSize = 10,
                Model = Make.Model("berry_handful", 1.5f, ("berry", "FFE98A")),
                DescEn = "The sun-maiden Sól drives her chariot low over the far north, with the wolf Sköll at her heels. Where she passed closest, the sea buckthorn kept a little of her light.",
                Food = Make.Food(46f, 139f, 6f, 40f),
            },
        };

        /// <summary>Upper bounds per tier.</summary>
        public static readonly Dictionary<LootTier, (float amber, float pearl, float needle)> RareCaps =
            new Dictionary<LootTier, (float, float, float)>
            {
                // The dictionary is declared with unnamed float tuples and stored in a field whose
                // elements are named amber, pearl and needle; tuple names do not affect the
                // conversion. The integer literals widen to float. The needle bound is 0 for the
                // first four tiers. With the indexer initializer, a repeated tier key would
                // overwrite the earlier value instead of throwing.
                [LootTier.Meadows] = (49, 49, 0),
                [LootTier.BlackForest] = (60, 60, 0),
                [LootTier.Swamp] = (71, 71, 0),
                [LootTier.Mountain] = (82, 82, 0),
                [LootTier.Plains] = (93, 99, 93),
                [LootTier.Mistlands] = (115, 110, 104),
                [LootTier.Ashlands] = (121, 126, 115),
                [LootTier.DeepNorth] = (133, 139, 127),
            };

        /// <summary>
        /// The lambda receives the status effect Make.Buff builds and sets its skill fields.
        /// m_raiseSkill = All applies the change to every skill, and 0.1 is the "+10 %" named in
        /// the description. The id is MimirsDraught, and "KM_MimirsTruffle" names the item that
        /// carries it.
        /// </summary>
        public static readonly BuffDef[] RareBuffs =
        {
            Make.Buff(MimirsDraught, "Mimir's draught", "The well's wisdom, passed on through a root. +10 % skill gain.", 40f, "KM_MimirsTruffle", null, se => { se.m_raiseSkill = Skills.SkillType.All; se.m_raiseSkillModifier = 0.1f; }),
        };

        /// <summary>
        /// Positional factory for RareFindDef. plantedToo defaults to false, so only entries that
        /// pass true set PlantedToo.
        /// </summary>
        private static RareFindDef Rare(string source, string item, float chance, LootTier tier, string foundEn, bool plantedToo = false) =>
            new RareFindDef { Source = source, Item = item, Chance = chance, Tier = tier, FoundEn = foundEn, PlantedToo = plantedToo };

        /// <summary>
        /// Builds one weighted entry with no checks; every shown call keeps min at or below max.
        /// Min equal to max, as in E("Amber", 1, 1, 1), gives a fixed amount.
        /// </summary>
        private static LootEntry E(string item, int min, int max, float weight) =>
            new LootEntry { Item = item, Min = min, Max = max, Weight = weight };
        /// <summary>
        /// When called with a list of entries, params builds a new array that becomes Entries
        /// directly. A caller passing an existing array would share it instead. The tier is set
        /// independently of the entries.
        /// </summary>
        private static LootPool Pool(string name, LootTier tier, params LootEntry[] entries) =>
            new LootPool { Name = name, Tier = tier, Entries = entries };
        /// <summary>
        /// Stores a reference to the pool, not a copy. Chest entries that pass the same pool, such
        /// as the four that use MeadowsLarder, share one LootPool object.
        /// </summary>
        private static ChestFindDef Chest(string chest, float chance, LootPool pool) =>
            new ChestFindDef { Chest = chest, Chance = chance, Pool = pool };
    }
}
