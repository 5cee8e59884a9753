/*
 * Holds loot and find data as static tables: item-to-tier assignments, weighted pools of item
 * stacks, chest names paired with a chance and a pool, hidden caches, nest settings, per-tier
 * keepsake entries, rare items with their buff, the finds that yield those items, and per-tier
 * caps on their Food numbers. Nothing runs after type initialisation. The four private factories
 * at the end build every entry, and because they are methods they can be called from any
 * initialiser, whatever its position. Pools declared as fields feed Chests, while each cache
 * builds its own pool inline. Rare items, their buff and their finds are linked only by matching
 * id strings.
 */
using System.Collections.Generic;
using Elvatec.Content.Biomes;

namespace Elvatec.Content
{
    /// <summary>
    /// Static data only. The initialisers run once, in textual order, before the first field is
    /// used, so declaration order matters for fields that refer to other non-const fields. Tiers
    /// run from Meadows to DeepNorth. In this file Ocean appears only for ship chests and two
    /// FixedTiers items.
    /// </summary>
    internal static class LootTables
    {
        /// <summary>
        /// Five item ids kept in declaration order. readonly fixes only the array reference, so a
        /// write to an element would be seen by every reader of this field.
        /// </summary>
        public static readonly string[] Gates = new string[]
        {
            "KM_ElderHeartwood", "KM_HeartwoodKnot", "KM_NjordsLine",
            "KM_FrostTrollHeart", "QueenBee"
        };

        /// <summary>
        /// Maps an item id to one LootTier. The index-initialiser form calls the indexer setter, so
        /// a repeated key would silently overwrite the earlier value instead of throwing. Lookups
        /// use the default string comparer, which is ordinal and case-sensitive: "fish1" would not
        /// find "Fish1". Reading an id that is absent through the indexer throws
        /// KeyNotFoundException, so a caller that may pass unknown ids needs TryGetValue.
        /// </summary>
        public static readonly Dictionary<string, LootTier> FixedTiers = new Dictionary<string, LootTier>
        {
            ["KM_HoneyBog"] = LootTier.Swamp,
            ["KM_HoneyHeather"] = LootTier.Mountain,
            ["KM_HoneyHoneydew"] = LootTier.Mistlands,
            ["KM_FireweedHoney"] = LootTier.Ashlands,
            ["KM_HoneyFrost"] = LootTier.DeepNorth,
            ["KM_LavaBarnacles"] = LootTier.Ashlands,
            ["KM_CuredHamRaw"] = LootTier.Swamp,
            ["KM_Julskinka"] = LootTier.Plains,
            ["Fish1"] = LootTier.BlackForest,
            ["Fish2"] = LootTier.BlackForest,
            ["FishRaw"] = LootTier.Swamp,
            ["FishCooked"] = LootTier.Swamp,
            ["Fish3"] = LootTier.Swamp,
            ["Fish5"] = LootTier.Swamp,
            ["Fish6"] = LootTier.Swamp,
            ["Fish8"] = LootTier.Swamp,
            ["Fish4_cave"] = LootTier.Mountain,
            ["Fish7"] = LootTier.Plains,
            ["Fish9"] = LootTier.Mistlands,
            ["Fish12"] = LootTier.Mistlands,
            ["Fish11"] = LootTier.Ashlands,
            ["Fish10"] = LootTier.DeepNorth,
            ["Thunderstone"] = LootTier.BlackForest,
            ["TrophyGreydwarfBrute"] = LootTier.BlackForest,
            ["SerpentMeat"] = LootTier.Ocean,
            ["Chitin"] = LootTier.Ocean,
            ["Bloodbag"] = LootTier.Swamp,
            ["Entrails"] = LootTier.Swamp,
            ["Turnip"] = LootTier.Swamp,
            ["Guck"] = LootTier.Swamp,
            ["WitheredBone"] = LootTier.Swamp,
            ["TrophySurtling"] = LootTier.Swamp,
            ["CuredSquirrelHamstring"] = LootTier.Swamp,
            ["Sausages"] = LootTier.Swamp,
            ["Onion"] = LootTier.Mountain,
            ["WolfMeat"] = LootTier.Mountain,
            ["FreezeGland"] = LootTier.Mountain,
            ["DragonTear"] = LootTier.Mountain,
            ["Barley"] = LootTier.Plains,
            ["BarleyFlour"] = LootTier.Plains,
            ["Flax"] = LootTier.Plains,
            ["Cloudberry"] = LootTier.Plains,
            ["LoxMeat"] = LootTier.Plains,
            ["TrophyGoblin"] = LootTier.Plains,
            ["ChickenEgg"] = LootTier.Mistlands,
            ["ChickenMeat"] = LootTier.Mistlands,
            ["Sap"] = LootTier.Mistlands,
            ["MushroomMagecap"] = LootTier.Mistlands,
            ["MushroomJotunPuffs"] = LootTier.Mistlands,
            ["HareMeat"] = LootTier.Mistlands,
            ["RoyalJelly"] = LootTier.Mistlands,
            ["GiantBloodSack"] = LootTier.Mistlands,
            ["YggdrasilWood"] = LootTier.Mistlands,
            ["TrophySeeker"] = LootTier.Mistlands,
            ["TrophyHare"] = LootTier.Mistlands,
            ["Vineberry"] = LootTier.Ashlands,
            ["TrophyCharredMelee"] = LootTier.Ashlands,
            ["SealBlubber"] = LootTier.DeepNorth,
            ["OatFlour"] = LootTier.DeepNorth,
            ["Poteitr"] = LootTier.DeepNorth,
            ["Kale"] = LootTier.DeepNorth,
            ["Lingonberry"] = LootTier.DeepNorth,
            ["MooseMeat"] = LootTier.DeepNorth,
            ["CookedMooseMeat"] = LootTier.DeepNorth,
            ["Ice"] = LootTier.DeepNorth
        };

        // ===== pools =====
        private static readonly LootPool MeadowsLarder = Pool("Meadows: Vorrat eines Siedlers", LootTier.Meadows,
            E("KM_Hazelnuts", 3, 6, 3f), E("KM_DriedAppleRings", 2, 4, 3f),
            E("KM_ToastedHazelnuts", 2, 4, 2.2f), E("KM_Lard", 1, 2, 2f),
            E("KM_Meadowsweet", 2, 4, 2f), E("KM_AcornFlatbread", 1, 2, 2.2f),
            E("KM_KitchenMead", 1, 2, 1.5f), E("KM_Bacon", 1, 2, 1.2f));
        /// <summary>
        /// Every entry reads as E(item, min, max, weight). Here the weights add up to 11.9, so
        /// KM_KitchenMead's 3 is about a quarter of the total, and KM_MeadFireside is fixed at a
        /// single item because its min and max are both 1.
        /// </summary>
        private static readonly LootPool BuriedProvisions = Pool("Meadows: vergrabener Proviant", LootTier.Meadows,
            E("KM_KitchenMead", 2, 3, 3f), E("KM_MeadPorter", 1, 2, 2f),
            E("KM_DriedAppleRings", 3, 5, 2f), E("KM_ToastedHazelnuts", 3, 5, 2.2f),
            E("KM_CrabAppleCider", 1, 2, 1.5f), E("KM_MeadFireside", 1, 1, 1.2f));
        /// <summary>
        /// Weights total 16, so KM_SpruceTea and KM_MeadWoodsman each hold a sixteenth of the
        /// pool's weight, and the two 3f entries together hold three eighths.
        /// </summary>
        private static readonly LootPool ForestRuin = Pool("Black Forest: Ruine", LootTier.BlackForest,
            E("KM_JuniperBerries", 3, 6, 3f), E("KM_DriedCeps", 2, 4, 3f),
            E("KM_DriedCherries", 2, 4, 2f), E("KM_PineBark", 2, 4, 2f),
            E("KM_Hops", 2, 4, 2f), E("KM_TrailMix", 1, 3, 2f),
            E("KM_SpruceTea", 1, 2, 1f), E("KM_MeadWoodsman", 1, 2, 1f));
        /// <summary>
        /// Passed to two chest entries, TreasureChest_forestcrypt and TreasureChest_fCrypt, so any
        /// edit here changes both chests. KM_KitchenMead also appears in two Meadows pools with
        /// different counts and weights.
        /// </summary>
        private static readonly LootPool GraveGoods = Pool("Black Forest: Grabbeigaben", LootTier.BlackForest,
            E("KM_KitchenMead", 1, 3, 3f), E("KM_MeadBarkskin", 1, 2, 2f),
            E("KM_MeadYarrow", 1, 2, 1.5f), E("KM_BarkBread", 1, 2, 2f),
            E("KM_DriedCeps", 2, 4, 2f), E("KM_JuniperBerries", 3, 5, 2f),
            E("KM_Leverpastej", 1, 2, 1f));
        /// <summary>
        /// Fats and stock lead at weight 3, and KM_HunterFryUp and KM_MeadPorter close at 1. The
        /// weights add up to 15.5.
        /// </summary>
        private static readonly LootPool TrollLarder = Pool("Black Forest: Speisekammer des Trolls", LootTier.BlackForest,
            E("KM_Lard", 2, 4, 3f), E("KM_BearFat", 1, 3, 3f),
            E("KM_BoneStock", 1, 3, 2f), E("KM_BoarFat", 2, 4, 2f),
            E("KM_Bacon", 2, 3, 2f), E("KM_DeerLiver", 1, 2, 1.5f),
            E("KM_HunterFryUp", 1, 2, 1f), E("KM_MeadPorter", 1, 2, 1f));
        /// <summary>
        /// KM_BogMyrtle and KM_CattailFlour share the top weight, 3f. KM_CattailFlour also appears
        /// in the crypt pool below and in the Swamp cache, each time with its own count range.
        /// </summary>
        private static readonly LootPool BogFind = Pool("Swamp: Moorfund", LootTier.Swamp,
            E("KM_BogMyrtle", 3, 5, 3f), E("KM_CattailFlour", 2, 4, 3f),
            E("KM_BogCranberries", 3, 5, 2f), E("KM_Horseradish", 2, 3, 2f),
            E("KM_WaterMint", 2, 4, 2f), E("KM_CattailFlatbread", 1, 2, 2f),
            E("KM_BogMyrtleAle", 1, 2, 1.5f), E("KM_MintTea", 1, 2, 1f));
        /// <summary>
        /// Two meads, KM_MeadEmber and KM_MeadDvergr, sit at the lowest weight. KM_MeadDvergr also
        /// appears in the Mistlands pantry at 1.5f, so each pool weights it on its own.
        /// </summary>
        private static readonly LootPool CryptCellar = Pool("Swamp: Gruftkeller", LootTier.Swamp,
            E("KM_BogMyrtleAle", 1, 3, 3f), E("KM_Blodkorv", 1, 2, 2f),
            E("KM_SourTurnips", 2, 3, 2f), E("KM_CattailFlour", 2, 4, 2f),
            E("KM_BogBilberries", 3, 5, 2f), E("KM_Horseradish", 2, 3, 2f),
            E("KM_MeadEmber", 1, 2, 1f), E("KM_MeadDvergr", 1, 2, 1f));
        /// <summary>
        /// Weights total 16, the same as the Black Forest ruin: two entries at 3f, four at 2f and
        /// two at 1f.
        /// </summary>
        private static readonly LootPool MountainStores = Pool("Mountain: Bergvorrat", LootTier.Mountain,
            E("KM_Crowberries", 3, 5, 3f), E("KM_IcelandMoss", 2, 4, 3f),
            E("KM_WildThyme", 2, 4, 2f), E("KM_Roseroot", 1, 2, 2f),
            E("KM_HerbBundle", 1, 3, 2f), E("KM_MossBread", 1, 2, 2f),
            E("KM_MeadGoat", 1, 2, 1f), E("KM_RoserootBrew", 1, 2, 1f));
        /// <summary>
        /// KM_HerbBroth is fixed at one item (min and max both 1). KM_MossMeal is the only entry at
        /// weight 3.
        /// </summary>
        private static readonly LootPool CultistStores = Pool("Mountain: Vorrat der Kultisten", LootTier.Mountain,
            E("KM_MossMeal", 2, 4, 3f), E("KM_WolfLiver", 1, 2, 2f),
            E("KM_WolfSausage", 1, 2, 2f), E("KM_RowanBerries", 3, 5, 2f),
            E("KM_RowanJelly", 1, 2, 2f), E("KM_MeadWolfpack", 1, 2, 1.5f),
            E("KM_HerbBroth", 1, 1, 1f), E("KM_MeadFeather", 1, 2, 1f));
        /// <summary>
        /// Serves two chests, TreasureChest_heath and TreasureChest_plains_stone. Weights total
        /// 19.3, and KM_LoxTongue, at 0.8 and always a single item, is its scarcest entry.
        /// </summary>
        private static readonly LootPool FulingPlunder = Pool("Plains: Beute der Fulinge", LootTier.Plains,
            E("KM_Rye", 3, 6, 3f), E("KM_Peas", 3, 5, 3f),
            E("KM_Caraway", 2, 4, 2f), E("KM_MustardSeeds", 2, 4, 2f),
            E("KM_Malt", 2, 4, 2f), E("KM_Prunes", 2, 4, 2f),
            E("KM_Knackebrod", 1, 3, 2f), E("KM_VikingAle", 1, 2, 1.5f),
            E("KM_LoxTongue", 1, 1, 0.8f));
        /// <summary>
        /// Shared by three Dvergr chests. KM_HareFoot's 0.4f is the lowest weight in any
        /// field-level pool in this class.
        /// </summary>
        private static readonly LootPool DvergrPantry = Pool("Mistlands: Speisekammer der Dvergr", LootTier.Mistlands,
            E("KM_GlowMoss", 2, 4, 3f), E("KM_YggaBuds", 2, 4, 3f),
            E("KM_YggSpice", 1, 3, 2f), E("KM_PuffPowder", 1, 3, 2f),
            E("KM_YggBun", 1, 2, 2f), E("KM_Truffles", 1, 2, 1.5f),
            E("KM_MeadGlowmoss", 1, 2, 1.5f), E("KM_MeadDvergr", 1, 2, 1.5f),
            E("KM_HareFoot", 1, 1, 0.4f));
        /// <summary>
        /// Used by TreasureChest_charredfortress and TreasureChest_ashland_stone. Weights add up to
        /// 16.5.
        /// </summary>
        private static readonly LootPool CharredStores = Pool("Ashlands: Vorrat der Festung", LootTier.Ashlands,
            E("KM_EmberPepper", 2, 4, 3f), E("KM_Fireweed", 2, 4, 3f),
            E("KM_DriedMorels", 2, 3, 2f), E("KM_Emberroot", 1, 2, 2f),
            E("KM_PepperPaste", 1, 2, 2f), E("KM_EmberBread", 1, 2, 2f),
            E("KM_FireweedTea", 1, 2, 1.5f), E("KM_MeadSecondWind", 1, 2, 1f));
        /// <summary>
        /// The five Deep North chest entries all point at this pool, so it carries the most chest
        /// entries of any pool. Weights total 18.
        /// </summary>
        private static readonly LootPool NorthernStores = Pool("Deep North: Wintervorrat", LootTier.DeepNorth,
            E("KM_PineNuts", 3, 5, 3f), E("KM_SeaBuckthorn", 3, 5, 3f),
            E("KM_Angelica", 2, 3, 2f), E("KM_Chaga", 1, 2, 2f),
            E("KM_ToastedPineNuts", 2, 4, 2f), E("KM_Havrekaka", 1, 2, 2f),
            E("KM_MarrowBones", 1, 2, 1.5f), E("KM_ChagaTea", 1, 2, 1.5f),
            E("KM_MeadYmir", 1, 2, 1f));
        /// <summary>
        /// The only pool at LootTier.Ocean, and it is used by both shipwreck chests.
        /// KM_LeviathanPearl, at 0.55f and always one item, is its rarest entry.
        /// </summary>
        private static readonly LootPool ShipStores = Pool("Meer: Schiffsproviant", LootTier.Ocean,
            E("KM_SeaSalt", 2, 4, 3f), E("KM_Kelp", 2, 5, 3f),
            E("KM_ToastedKelp", 2, 3, 2f), E("KM_BarnacleMeat", 2, 3, 2f),
            E("KM_Periwinkles", 3, 6, 2f), E("KM_SaltPork", 1, 2, 1.5f),
            E("KM_MeadFisherman", 1, 2, 1.5f), E("KM_MeadNecktail", 1, 1, 0.8f),
            E("KM_LeviathanPearl", 1, 1, 0.55f));

        /// <summary>
        /// Twenty-seven chest names, each paired with a chance between 0.22 and 0.35 and one pool.
        /// Several names share a pool. This array must stay below every pool field it names: placed
        /// above one, it would read that field before its initialiser had run and get the field's
        /// default value.
        /// </summary>
        public static readonly ChestFindDef[] Chests = new ChestFindDef[]
        {
            Chest("TreasureChest_meadows", 0.22f, MeadowsLarder), Chest("TreasureChest_meadows_01", 0.22f, MeadowsLarder),
            Chest("TreasureChest_meadows_02", 0.22f, MeadowsLarder), Chest("TreasureChest_meadows_combat", 0.22f, MeadowsLarder),
            Chest("TreasureChest_meadows_buried", 0.30f, BuriedProvisions),
            Chest("TreasureChest_blackforest", 0.22f, ForestRuin), Chest("TreasureChest_forestcrypt", 0.32f, GraveGoods),
            Chest("TreasureChest_fCrypt", 0.32f, GraveGoods), Chest("TreasureChest_trollcave", 0.35f, TrollLarder),
            Chest("TreasureChest_swamp", 0.25f, BogFind), Chest("TreasureChest_sunkencrypt", 0.33f, CryptCellar),
            Chest("TreasureChest_mountains", 0.25f, MountainStores), Chest("TreasureChest_mountaincave", 0.33f, CultistStores),
            Chest("TreasureChest_heath", 0.25f, FulingPlunder), Chest("TreasureChest_plains_stone", 0.28f, FulingPlunder),
            Chest("TreasureChest_dvergrtown", 0.33f, DvergrPantry), Chest("TreasureChest_dvergrtower", 0.28f, DvergrPantry),
            Chest("TreasureChest_dvergr_loose_stone", 0.22f, DvergrPantry),
            Chest("TreasureChest_charredfortress", 0.33f, CharredStores), Chest("TreasureChest_ashland_stone", 0.25f, CharredStores),
            Chest("TreasureChest_deepnorth_village", 0.25f, NorthernStores), Chest("TreasureChest_morkhalla", 0.30f, NorthernStores),
            Chest("Morkhalla_ChestAncient", 0.33f, NorthernStores), Chest("loot_deepNorth_Granary", 0.28f, NorthernStores),
            Chest("loot_deepNorth_TimberHall", 0.28f, NorthernStores), Chest("shipwreck_karve_chest", 0.30f, ShipStores),
            Chest("shipwreck_vikingship_chest", 0.30f, ShipStores)
        };

        /// <summary>
        /// A bare fraction, 0.07. Its meaning rests with the code that reads it.
        /// </summary>
        public const float CacheZoneChance = 0.07f;
        /// <summary>
        /// Together with CacheStacksMax this gives an inclusive-looking range of 2 to 3. Keep Min
        /// at or below Max when changing either one.
        /// </summary>
        public const int CacheStacksMin = 2;
        public const int CacheStacksMax = 3;
        /// <summary>
        /// The same string as the first entry in Chests. Because it is const, it is fixed at
        /// compile time and has no place in the initialisation order.
        /// </summary>
        private const string WoodChest = "TreasureChest_meadows";
        /// <summary>
        /// Used as the Template of the Mountain and Mistlands caches.
        /// </summary>
        private const string StoneChest = "loot_chest_stone";

        /// <summary>
        /// Eight caches, one per land tier from Meadows to DeepNorth, and none for Ocean. Each
        /// builds its own pool inline, so editing a cache pool never touches Chests. Only the
        /// TreeFoot caches (Meadows and Swamp) set Anchors, and only Swamp sets MinAltitude; the
        /// other caches keep whatever defaults CacheDef gives. The Meadows filler uses NestItem
        /// before that constant's declaration, which works because consts need no initialisation.
        /// Coin ranges climb from 5–15 up to 50–120 at Ashlands, with Deep North at 40–99.
        /// </summary>
        public static readonly CacheDef[] Caches = new CacheDef[]
        {
            new CacheDef { Id = "KM_Cache_Meadows", Template = WoodChest, NameEn = "Herdsman's cache",
                HintEn = "A smali's stores, tucked between the roots.", Biome = Heightmap.Biome.Meadows,
                Tint = Make.Rgb(1f, 0.9f, 0.68f), Kind = HabitatKind.TreeFoot,
                Anchors = new string[] { "Beech", "Birch", "Oak", "stubbe" },
                Pool = Pool("Versteck Meadows", LootTier.Meadows,
                    E("KM_Hazelnuts", 3, 6, 2f), E("KM_DriedAppleRings", 2, 4, 2f),
                    E("KM_Chamomile", 2, 4, 1.5f), E("KM_Lard", 1, 2, 1.5f),
                    E("KM_AcornFlatbread", 1, 2, 1.5f), E("KM_KitchenMead", 1, 2, 1f)),
                Filler = new LootEntry[] { E("Coins", 5, 15, 2f), E("ArrowFlint", 5, 10, 1.5f), E(NestItem, 2, 4, 1f), E("Amber", 1, 1, 0.7f) } },
            new CacheDef { Id = "KM_Cache_BlackForest", Template = "TreasureChest_blackforest", NameEn = "Outlaw's stash",
                HintEn = "A skógarmaðr hid this and never came back for it.", Biome = Heightmap.Biome.BlackForest,
                Tint = Make.Rgb(0.55f, 0.68f, 0.5f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Black Forest", LootTier.BlackForest,
                    E("KM_JuniperBerries", 3, 6, 2f), E("KM_DriedCeps", 2, 4, 2f),
                    E("KM_Hops", 2, 4, 1.5f), E("KM_TrailMix", 1, 3, 1.5f),
                    E("KM_BarkBread", 1, 2, 1.5f), E("KM_MeadFox", 1, 2, 1f)),
                Filler = new LootEntry[] { E("Coins", 10, 30, 2f), E("ArrowFlint", 8, 12, 1.5f), E("Amber", 1, 2, 0.8f) } },
            new CacheDef { Id = "KM_Cache_Swamp", Template = "TreasureChest_sunkencrypt", NameEn = "Bog-walker's coffer",
                HintEn = "Whoever sank this in the mire meant to return.", Biome = Heightmap.Biome.Swamp,
                Tint = Make.Rgb(0.7f, 0.8f, 0.6f), Kind = HabitatKind.TreeFoot, MinAltitude = 0.3f,
                Anchors = new string[] { "SwampTree", "stubbe" },
                Pool = Pool("Versteck Swamp", LootTier.Swamp,
                    E("KM_BogMyrtle", 3, 5, 2f), E("KM_CattailFlour", 2, 4, 2f),
                    E("KM_BogCranberries", 3, 5, 1.5f), E("KM_Horseradish", 2, 3, 1.5f),
                    E("KM_CattailFlatbread", 1, 2, 1.5f), E("KM_BogMyrtleAle", 1, 2, 1.2f)),
                Filler = new LootEntry[] { E("Coins", 15, 40, 2f), E("ArrowPoison", 5, 10, 1.2f), E("Amber", 1, 3, 0.8f), E("AmberPearl", 1, 1, 0.5f) } },
            new CacheDef { Id = "KM_Cache_Mountain", Template = StoneChest, NameEn = "Fell hunter's cache",
                HintEn = "A hunter's stores under a windbreak of stones.", Biome = Heightmap.Biome.Mountain,
                Tint = Make.Rgb(0.8f, 0.88f, 1f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Mountain", LootTier.Mountain,
                    E("KM_Crowberries", 3, 5, 2f), E("KM_IcelandMoss", 2, 4, 2f),
                    E("KM_Roseroot", 1, 2, 1.5f), E("KM_HerbBundle", 1, 3, 1.5f),
                    E("KM_MossBread", 1, 2, 1.5f), E("KM_MeadWolfpack", 1, 2, 1f)),
                Filler = new LootEntry[] { E("Coins", 20, 50, 2f), E("ArrowFrost", 5, 10, 1.2f), E("Amber", 1, 3, 0.8f), E("AmberPearl", 1, 2, 0.6f) } },
            new CacheDef { Id = "KM_Cache_Plains", Template = "TreasureChest_heath", NameEn = "Lox drover's cache",
                HintEn = "Left by a drover who did not outrun the fulings.", Biome = Heightmap.Biome.Plains,
                Tint = Make.Rgb(1f, 0.84f, 0.55f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Plains", LootTier.Plains,
                    E("KM_Rye", 3, 6, 2f), E("KM_Peas", 3, 5, 2f),
                    E("KM_Caraway", 2, 4, 1.5f), E("KM_Prunes", 2, 4, 1.5f),
                    E("KM_Knackebrod", 1, 3, 1.5f), E("KM_VikingAle", 1, 2, 1f)),
                Filler = new LootEntry[] { E("Coins", 25, 60, 2f), E("ArrowObsidian", 5, 10, 1.2f), E("AmberPearl", 1, 2, 0.7f) } },
            new CacheDef { Id = "KM_Cache_Mistlands", Template = StoneChest, NameEn = "Mist-walker's coffer",
                HintEn = "Dvergr work, sealed against the damp.", Biome = Heightmap.Biome.Mistlands,
                Tint = Make.Rgb(0.46f, 0.42f, 0.6f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Mistlands", LootTier.Mistlands,
                    E("KM_GlowMoss", 2, 4, 2f), E("KM_YggaBuds", 2, 4, 2f),
                    E("KM_YggSpice", 1, 3, 1.5f), E("KM_YggBun", 1, 2, 1.5f),
                    E("KM_Truffles", 1, 2, 1f), E("KM_MeadGlowmoss", 1, 2, 1f)),
                Filler = new LootEntry[] { E("Coins", 30, 70, 2f), E("ArrowNeedle", 5, 10, 1.2f), E("AmberPearl", 1, 3, 0.7f), E("Ruby", 1, 1, 0.4f) } },
            new CacheDef { Id = "KM_Cache_Ashlands", Template = "TreasureChest_ashland_stone", NameEn = "Ash-farer's coffer",
                HintEn = "Scorched black, but the lid held.", Biome = Heightmap.Biome.AshLands,
                Tint = Make.Rgb(1f, 0.66f, 0.5f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Ashlands", LootTier.Ashlands,
                    E("KM_EmberPepper", 2, 4, 2f), E("KM_Fireweed", 2, 4, 2f),
                    E("KM_DriedMorels", 2, 3, 1.5f), E("KM_EmberBread", 1, 2, 1.5f),
                    E("KM_Emberroot", 1, 2, 1.2f), E("KM_FireweedTea", 1, 2, 1.2f)),
                Filler = new LootEntry[] { E("Coins", 50, 120, 2f), E("ArrowCarapace", 5, 10, 1.2f), E("Ruby", 1, 2, 0.6f) } },
            new CacheDef { Id = "KM_Cache_DeepNorth", Template = "TreasureChest_mountains", NameEn = "Sealer's winter cache",
                HintEn = "Frozen shut. Somebody wintered here.", Biome = Heightmap.Biome.DeepNorth,
                Tint = Make.Rgb(0.74f, 0.87f, 1f), Kind = HabitatKind.RockSide,
                Pool = Pool("Versteck Deep North", LootTier.DeepNorth,
                    E("KM_PineNuts", 3, 5, 2f), E("KM_SeaBuckthorn", 3, 5, 2f),
                    E("KM_ToastedPineNuts", 2, 4, 1.5f), E("KM_Havrekaka", 1, 2, 1.5f),
                    E("KM_Chaga", 1, 2, 1.2f), E("KM_ChagaTea", 1, 2, 1.2f)),
                Filler = new LootEntry[] { E("Coins", 40, 99, 2f), E("ArrowCharred", 5, 10, 1.2f), E("AmberPearl", 2, 4, 0.7f), E("Ruby", 1, 2, 0.5f) } }
        };

        /// <summary>
        /// Nest settings, all const except NestTrees, so they can be used from any initialiser in
        /// the class.
        /// </summary>
        public const string NestId = "KM_MagpieNest";
        public const string NestTemplate = "Pickable_Dandelion";
        /// <summary>
        /// Also used as a filler item in the Meadows cache, so changing it changes that cache as
        /// well.
        /// </summary>
        public const string NestItem = "Feathers";
        /// <summary>
        /// A plain count of 3, separate from NestItem.
        /// </summary>
        public const int NestFeathers = 3;
        /// <summary>
        /// Five tree names, held in a readonly array. As with Gates, only the array reference is
        /// fixed.
        /// </summary>
        public static readonly string[] NestTrees = new string[] { "Beech1", "Birch", "Oak", "FirTree", "Pinetree" };
        /// <summary>
        /// 900 minutes is 15 hours.
        /// </summary>
        public const float NestRespawnMinutes = 900f;
        /// <summary>
        /// Like CacheZoneChance, a bare fraction, here 0.12.
        /// </summary>
        public const float NestZoneChance = 0.12f;
        /// <summary>
        /// 0.40 is a fraction of one. It is stated separately from the weights in NestShinies.
        /// </summary>
        public const float NestShinyChance = 0.40f;

        /// <summary>
        /// The weights add up to exactly 10, so each one reads directly as tenths of the total:
        /// Coins at 5 are half, Amber at 2.8 is 28 %, and SilverNecklace at 0.3 is 3 %.
        /// </summary>
        public static readonly LootEntry[] NestShinies = new LootEntry[]
        {
            E("Coins", 5, 18, 5f), E("Amber", 1, 1, 2.8f), E("AmberPearl", 1, 1, 1.4f),
            E("Ruby", 1, 1, 0.5f), E("SilverNecklace", 1, 1, 0.3f)
        };

        /// <summary>
        /// One entry list per land tier, eight in all, and Ocean has no key, so the indexer throws
        /// KeyNotFoundException for it. Coins carry weight 4 in every tier. Ashlands and DeepNorth
        /// share the coin range 44–86 and differ only in their other entries.
        /// </summary>
        public static readonly Dictionary<LootTier, LootEntry[]> Keepsakes = new Dictionary<LootTier, LootEntry[]>
        {
            [LootTier.Meadows] = new LootEntry[] { E("Coins", 5, 14, 4f), E("Amber", 1, 1, 1.2f) },
            [LootTier.BlackForest] = new LootEntry[] { E("Coins", 8, 22, 4f), E("Amber", 1, 2, 1.6f) },
            [LootTier.Swamp] = new LootEntry[] { E("Coins", 10, 32, 4f), E("Amber", 1, 2, 1.6f), E("AmberPearl", 1, 1, 0.8f) },
            [LootTier.Mountain] = new LootEntry[] { E("Coins", 15, 38, 4f), E("Amber", 1, 3, 1.6f), E("AmberPearl", 1, 1, 1.1f) },
            [LootTier.Plains] = new LootEntry[] { E("Coins", 22, 54, 4f), E("AmberPearl", 1, 2, 1.6f), E("Ruby", 1, 1, 0.4f) },
            [LootTier.Mistlands] = new LootEntry[] { E("Coins", 32, 64, 4f), E("AmberPearl", 1, 2, 1.6f), E("Ruby", 1, 1, 0.7f) },
            [LootTier.Ashlands] = new LootEntry[] { E("Coins", 44, 86, 4f), E("AmberPearl", 2, 3, 1.6f), E("Ruby", 1, 1, 1.1f) },
            [LootTier.DeepNorth] = new LootEntry[] { E("Coins", 44, 86, 4f), E("Ruby", 1, 1, 1.1f), E("SilverNecklace", 1, 1, 0.6f) }
        };

        // ===== Raritaten =====
        public const string MimirsDraught = "KM_SE_MimirsDraught";

        /// <summary>
        /// Nine rare items, all cloned from "Raspberry" with Weight 0.3 and StackSize 10. Only
        /// Freyja's tear sets Value, and only Mimir's truffle sets Buff. An item's tier is not
        /// stored here; it comes from its RareFinds entry, so after editing a Food number, check it
        /// against RareCaps under that tier. For example, Mimir's truffle is Mistlands, so (35, 17,
        /// 5, 40, 104) must stay within (115, 110, 104).
        /// </summary>
        public static readonly ItemDef[] RareItems = new ItemDef[]
        {
            new ItemDef { Id = "KM_HyllemorBerries", CloneFrom = "Raspberry", NameEn = "Hyllemor's berries", Weight = 0.3f, StackSize = 10,
                Model = Make.Model("berry_umbel", 1.6f, ("berry", "F4EBD0"), ("stem", "6B4A2A")),
                DescEn = "In every elder lives Hyllemor, the Elder Mother. Ask before you cut her wood – and thank her for these: one pale cluster among the black ones, sweet enough to eat raw. Wounds close while you chew.",
                Food = Make.Food(30f, 45f, 5f, 40f, 0f) },
            new ItemDef { Id = "KM_ElfRingCep", CloneFrom = "Raspberry", NameEn = "Elf-ring cep", Weight = 0.3f, StackSize = 10,
                Model = Make.Model("mushroom_cep", 1.9f, ("cap", "EDEFE6"), ("stem", "FBF6E8")),
                DescEn = "It grew in the middle of an älvdans, the ring the elves tread when they dance at night. Folk say you must never step inside one. Nobody said anything about eating what grows there.",
                Food = Make.Food(60f, 20f, 4f, 40f, 0f) },
            new ItemDef { Id = "KM_FreyjasTear", CloneFrom = "Raspberry", NameEn = "Freyja's tear", Weight = 0.3f, StackSize = 10, Value = 45,
                Model = Make.Model("chanterelle", 1.9f, ("cap", "D8481E")),
                DescEn = "Freyja wept tears of red gold for her lost Óðr, all across the worlds. Woodsfolk call chanterelles the gold of the forest – this one is the real thing. Eat it, or see what Haldor pays for a goddess's sorrow.",
                Food = Make.Food(20f, 60f, 3f, 40f, 0f) },
            new ItemDef { Id = "KM_OdinsOdon", CloneFrom = "Raspberry", NameEn = "Odin's odon", Weight = 0.3f, StackSize = 10,
                Model = Make.Model("berry_handful", 1.5f, ("berry", "8E5BE8")),
                DescEn = "The bog folk say odon make the head swim. This handful sat on its hummock until it held óðr – the frenzy the Allfather is named for. Eat it, and the mire looks like a fine place for a fight.",
                Food = Make.Food(40f, 65f, 4f, 40f, 0f) },
            new ItemDef { Id = "KM_FlyingRowan", CloneFrom = "Raspberry", NameEn = "Flygrönn berries", Weight = 0.3f, StackSize = 10,
                Model = Make.Model("berry_umbel", 1.6f, ("berry", "FFD23C"), ("stem", "C9CED6")),
                DescEn = "Now and then a rowan sprouts high in the fork of another tree and never touches the ground: a flygrönn. No troll and no sickness gets past its berries. The rowan is Thor's salvation, and this one twice over.",
                Food = Make.Food(82f, 27f, 5f, 40f, 0f) },
            new ItemDef { Id = "KM_SifsGold", CloneFrom = "Raspberry", NameEn = "Sif's gold", Weight = 0.3f, StackSize = 10,
                Model = Make.Model("herb_bundle", 1.5f, ("leaf", "F2C230"), ("stem", "D9A521"), ("twine", "8A6A3A")),
                DescEn = "Loki cut off Sif's hair for a jest, and the dwarves had to forge her new hair of living gold. When the wind runs through the rye, that is Sif's hair – and now and then a few ears of it are the real thing.",
                Food = Make.Food(33f, 99f, 4f, 40f, 0f) },
            new ItemDef { Id = "KM_MimirsTruffle", CloneFrom = "Raspberry", NameEn = "Mimir's truffle", Weight = 0.3f, StackSize = 10, Buff = MimirsDraught,
                Model = Make.Model("truffle", 1.9f, ("truffle", "E6DCC2")),
                DescEn = "Truffles keep to the roots of the great trees. This pale one followed a root of the world tree all the way down to Mimir's well and drank its fill. A few bites, and for a while everything you do teaches you more.",
                Food = Make.Food(35f, 17f, 5f, 40f, 104f) },
            new ItemDef { Id = "KM_MuspellMorel", CloneFrom = "Raspberry", NameEn = "Muspell morel", Weight = 0.3f, StackSize = 10,
                Model = Make.Model("mushroom_morel", 1.8f, ("cap", "E2531B"), ("stem", "F2C36B")),
                DescEn = "A spark of Muspell that took root instead of burning out. It stays warm in the hand and tastes of smoke and iron. Surt will want it back one day.",
                Food = Make.Food(121f, 40f, 7f, 40f, 0f) },
            new ItemDef { Id = "KM_SolsBerries", CloneFrom = "Raspberry", NameEn = "Sól's berries", Weight = 0.3f, StackSize = 10,
                Model = Make.Model("berry_handful", 1.5f, ("berry", "FFE98A")),
                DescEn = "The sun-maiden Sól drives her chariot low over the far north, with the wolf Sköll at her heels. Where she passed closest, the sea buckthorn kept a little of her light.",
                Food = Make.Food(46f, 139f, 6f, 40f, 0f) }
        };

        /// <summary>
        /// A single buff, registered under MimirsDraught, the same constant Mimir's truffle names
        /// in its Buff field. The lambda receives the status effect as se and sets skill raising
        /// for all skills to 0.10. The "+10 %" in the description is plain text, so it has to be
        /// updated by hand whenever the modifier changes.
        /// </summary>
        public static readonly BuffDef[] RareBuffs = new BuffDef[]
        {
            Make.Buff(MimirsDraught, "Mimir's draught", "The well's wisdom, passed on through a root. +10 % skill gain.", 40f, "KM_MimirsTruffle", null,
                se => { se.m_raiseSkill = Skills.SkillType.All; se.m_raiseSkillModifier = 0.10f; })
        };

        /// <summary>
        /// Ten finds, each linking a source id to a rare item id, a chance between 0.01 and 0.04, a
        /// tier and the message shown when found. Only the crab apple tree and the rowan tree pass
        /// plantedToo: true; every other entry takes the default, false. The tier given here is
        /// what RareCaps is checked against for that item. Meadows and BlackForest each have two
        /// entries, and Ocean has none.
        /// </summary>
        public static readonly RareFindDef[] RareFinds = new RareFindDef[]
        {
            Rare("KM_CrabAppleTree", "KM_IdunsApple", 0.02f, LootTier.Meadows, "A golden apple hangs among the red ones.", plantedToo: true),
            Rare("KM_ElderBush", "KM_HyllemorBerries", 0.02f, LootTier.Meadows, "One cluster is pale as milk. The Elder Mother has been here."),
            Rare("KM_Pickable_Cep", "KM_ElfRingCep", 0.02f, LootTier.BlackForest, "This one grew where the elves danced."),
            Rare("KM_Pickable_Chanterelles", "KM_FreyjasTear", 0.015f, LootTier.BlackForest, "Red gold among the yellow."),
            Rare("KM_Pickable_BogBilberries", "KM_OdinsOdon", 0.02f, LootTier.Swamp, "One handful of odon hums in your hand."),
            Rare("KM_RowanTree", "KM_FlyingRowan", 0.04f, LootTier.Mountain, "A flygrönn in the crown! These berries never touched the ground.", plantedToo: true),
            Rare("KM_Pickable_WildRye", "KM_SifsGold", 0.01f, LootTier.Plains, "A few ears shine like Sif's hair."),
            Rare("KM_Pickable_Truffles", "KM_MimirsTruffle", 0.02f, LootTier.Mistlands, "This truffle is pale as the moon, and warm."),
            Rare("KM_Pickable_FireMorels", "KM_MuspellMorel", 0.02f, LootTier.Ashlands, "One morel glows like an ember."),
            Rare("KM_SeaBuckthornBush", "KM_SolsBerries", 0.02f, LootTier.DeepNorth, "These berries are warm in the cold.")
        };
        /// <summary>
        /// The tuple elements are unnamed, so only their position carries meaning. In this file
        /// each rare item's first two Food values stay at or under the first two numbers of its
        /// tier, and its fifth stays at or under the third. The flygrönn (82), Sif's gold (99), Mimir's
        /// truffle (104), the Muspell morel (121) and Sól's berries (139) each sit exactly on a
        /// cap. Ocean has no entry, so reading it through the indexer throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<LootTier, (float, float, float)> RareCaps = new Dictionary<LootTier, (float, float, float)>
        {
            // Up to Mountain the first two caps are equal and rise by 11 per tier (49, 60, 71,
            // 82), and the third is 0, so rare items of those tiers must use 0 as their fifth Food
            // value. From Plains on, the first two caps differ and the third becomes non-zero.
            [LootTier.Meadows] = (49f, 49f, 0f), [LootTier.BlackForest] = (60f, 60f, 0f), [LootTier.Swamp] = (71f, 71f, 0f),
            [LootTier.Mountain] = (82f, 82f, 0f), [LootTier.Plains] = (93f, 99f, 93f), [LootTier.Mistlands] = (115f, 110f, 104f),
            [LootTier.Ashlands] = (121f, 126f, 115f), [LootTier.DeepNorth] = (133f, 139f, 127f)
        };

        /// <summary>
        /// Builds one weighted stack entry. The positional order (item, min, max, weight) is the
        /// same in every call in this class.
        /// </summary>
        private static LootEntry E(string item, int min, int max, float weight)
        {
            // No checks are made: a min above max or a weight of zero or less is stored exactly as
            // passed.
            return new LootEntry { Item = item, Min = min, Max = max, Weight = weight };
        }

        /// <summary>
        /// Thanks to params, entries can be written inline. A call with no entries would pass an
        /// empty array rather than null.
        /// </summary>
        private static LootPool Pool(string name, LootTier tier, params LootEntry[] entries)
        {
            // Entries receives the params array that the call built, together with the name and
            // tier unchanged.
            return new LootPool { Name = name, Tier = tier, Entries = entries };
        }

        /// <summary>
        /// Pairs a chest name with a chance and a pool. The same pool value may be given to several
        /// chests.
        /// </summary>
        private static ChestFindDef Chest(string chest, float chance, LootPool pool)
        {
            // The chance is stored as passed, without checking it against any range.
            return new ChestFindDef { Chest = chest, Chance = chance, Pool = pool };
        }

        /// <summary>
        /// plantedToo defaults to false, and callers set it by name, so adding a parameter before
        /// it would leave the existing calls valid.
        /// </summary>
        private static RareFindDef Rare(string source, string item, float chance, LootTier tier, string foundEn, bool plantedToo = false)
        {
            // All six arguments are stored as given. The found message is English text only.
            return new RareFindDef { Source = source, Item = item, Chance = chance, Tier = tier, FoundEn = foundEn, PlantedToo = plantedToo };
        }
    }
}
