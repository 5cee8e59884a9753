/*
 * Defines the Mountains food content as one data-only ContentSet: status effects, raw and
 * processed items, wild plants, a fruiting tree, a creature drop and a feast. Entries refer to
 * each other only by string Id, so an Id here must match every Use(...), CookFrom, Buff, Item or
 * Fruit that names it. Wild plants and the rowan tree supply raw goods. Station recipes turn those
 * into intermediates, then into dishes, and the dishes end in the KM_FeastShieling ingredient
 * list. Helpers such as Buff, Resist, Model, Food, Spawn and Use come in through the static import
 * of Make. The only behaviour in the file is the two status-effect lambdas.
 */
using Jotunn.Entities;
using static Elvatec.Content.Biomes.Make;

namespace Elvatec.Content.Biomes
{
    /// <summary>
    /// Holds everything in one static readonly field. The language runs its initializer once,
    /// before Mountains is first used. After that the reference cannot be replaced, but the arrays
    /// and def objects it points to are not frozen.
    /// </summary>
    static class Mountains
    {
        /// <summary>
        /// Items are chained by recipe, so changing an Amount or ingredient count ripples down the
        /// chain. For example, three KM_IcelandMoss at KM_piece_Quern give two KM_MossMeal (Amount
        /// = 2). One KM_MossBreadDough batch uses exactly those two meal, plus one KM_CattailFlour
        /// and one KM_Lard, and yields two dough. So one quern batch feeds exactly one dough batch.
        /// The sausage chain works the same way. One prep-table batch gives two KM_WolfSausageRaw.
        /// Each KM_WolfSausage is cooked from these on the iron cooking station.
        /// KM_WolfSausageOnion then needs one sausage, and the feast asks for two. The PouchBiomes
        /// and SaplingBiomes values combine four biome flags with bitwise OR.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Mountains",
            Buffs = new[]
            {
                Buff("KM_SE_WarmBelly", "Warm belly",
                     "A hot mountain broth keeps the cold out. Resistant to frost.", 30f, "KM_HerbBroth", null,
                     se => se.m_mods.Add(Resist(HitData.DamageType.Frost, HitData.DamageModifier.Resistant))),
                Buff("KM_SE_MountainBlood", "Mountain blood",
                     "Fed like a shieling herder. Slightly resistant to frost, −10 % running stamina.", 50f,
                     "KM_FeastShieling_Material", null,
                     se => { se.m_mods.Add(Resist(HitData.DamageType.Frost, HitData.DamageModifier.SlightlyResistant));
                             // The MountainBlood lambda does two things to the status effect it
                             // receives. It appends a single SlightlyResistant frost entry to
                             // m_mods and sets m_runStaminaDrainModifier to -0.1f, matching the
                             // "−10 % running stamina" its description states. That description is
                             // a plain string, so changing either value means editing the text by
                             // hand. Two strings tie this buff to the feast: the FeastDef's Buff
                             // "KM_SE_MountainBlood" and the "KM_FeastShieling_Material" argument,
                             // which is the feast Id with a suffix. WarmBelly differs by adding
                             // the stronger Resistant frost modifier and leaving stamina
                             // untouched.
                             se.m_runStaminaDrainModifier = -0.1f; }),
            },
            Items = new[]
            {
                // ---------- råvaror ----------
                new ItemDef { Id = "KM_RowanBerries", CloneFrom = "Raspberry",
                    NameEn = "Rowan berries", Model = Model("berry_umbel", 1.4f, ("berry","D9541E"),("stem","6B4A2A")),
                    DescEn = "Bitter berries of the rowan – Thor's tree, which saved him from the river Vimur. Boiled with honey they make a fine jelly." },
                new ItemDef { Id = "KM_Crowberries", CloneFrom = "Raspberry",
                    NameEn = "Crowberries", Model = Model("berry_handful", 1.3f, ("berry","1E1E2A")),
                    DescEn = "Black crowberries from the mountain heath. Juicy, a little bland.",
                    Food = Food(12f, 38f, 1f, 15f) },
                new ItemDef { Id = "KM_Akerbar", CloneFrom = "Raspberry",
                    NameEn = "Arctic brambles", Model = Model("berry_handful", 1.3f, ("berry","8A1E3A")),
                    DescEn = "Åkerbär: rare dark-red berries of the high meadows, said to be the finest berry of the north.",
                    Food = Food(14f, 40f, 1f, 15f) },
                new ItemDef { Id = "KM_IcelandMoss", CloneFrom = "Raspberry",
                    NameEn = "Iceland moss", Model = Model("moss_clump", 1.4f, ("moss","9A8F5A")),
                    DescEn = "Lichen scraped from mountain rocks. Bitter until cooked – then it feeds a whole village." },
                new ItemDef { Id = "KM_WildThyme", CloneFrom = "Raspberry",
                    NameEn = "Wild thyme", Model = Model("flower_bunch", 1.4f, ("stem","4E6A3A"),("flower","B07AC0"),("leaf","6A8A5A")),
                    DescEn = "Fragrant wild thyme from sunny mountain slopes." },
                new ItemDef { Id = "KM_Roseroot", CloneFrom = "Raspberry",
                    NameEn = "Roseroot", Model = Model("root", 1.5f, ("root","D8A060"),("leaf","6A8A5A")),
                    DescEn = "Golden root. It smells like roses, and warriors chewed it for strength." },
                new ItemDef { Id = "KM_AlpineChives", CloneFrom = "Raspberry",
                    NameEn = "Alpine chives", Model = Model("herb_bundle", 1.4f, ("leaf","4F8A3A"),("stem","4A6B2A"),("twine","B59A6A")),
                    DescEn = "Thin, oniony chives from the mountain meadows.", Food = Food(4f, 14f, 1f, 10f) },
                new ItemDef { Id = "KM_WolfLiver", CloneFrom = "Raspberry",
                    NameEn = "Wolf liver", Weight = 0.5f, StackSize = 20,
                    Model = Model("liver", 1.3f, ("liver","5A1A16")),
                    DescEn = "Dark wolf liver. Strong taste for strong people." },
                // ---------- förädlat ----------
                new ItemDef { Id = "KM_RowanJelly", CloneFrom = "QueensJam",
                    Tint = Rgb(1f, 0.5f, 0.3f),
                    NameEn = "Rowan jelly", DescEn = "Bitter-sweet rowan jelly. The classic for wolf and game.",
                    Station = "piece_cauldron", StationLevel = 3, Amount = 2,
                    Ingredients = Use(("KM_RowanBerries",4), ("Honey",1)) },
                new ItemDef { Id = "KM_AkerbarJam", CloneFrom = "QueensJam",
                    Tint = Rgb(0.85f, 0.35f, 0.5f),
                    NameEn = "Åkerbärssylt", DescEn = "Arctic bramble jam – a jar of it was a gift fit for a jarl.",
                    Station = "piece_cauldron", StationLevel = 3, Amount = 2,
                    Ingredients = Use(("KM_Akerbar",4), ("Honey",1)) },
                new ItemDef { Id = "KM_OnionJam", CloneFrom = "QueensJam",
                    Tint = Rgb(0.8f, 0.6f, 0.4f),
                    NameEn = "Onion marmalade", DescEn = "Onions cooked down slowly with honey and cider vinegar until dark and sticky.",
                    Station = "piece_cauldron", StationLevel = 3, Amount = 2,
                    Ingredients = Use(("Onion",3), ("Honey",1), ("KM_CiderVinegar",1)) },
                new ItemDef { Id = "KM_MossMeal", CloneFrom = "OatFlour",
                    Tint = Rgb(0.8f, 0.8f, 0.65f),
                    NameEn = "Iceland moss meal", DescEn = "Dried Iceland moss ground on the quern. Stretches porridge and bread.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Use(("KM_IcelandMoss",3)) },
                new ItemDef { Id = "KM_HerbBundle", CloneFrom = "Raspberry",
                    NameEn = "Mountain herb mix", Model = Pile("6A8A50", 1.4f),
                    DescEn = "Dried thyme, chives and sorrel ground together on the quern. For broths, sausages and roasts.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Use(("KM_WildThyme",2), ("KM_AlpineChives",2), ("KM_Sorrel",1)) },
                new ItemDef { Id = "KM_MossBreadDough", CloneFrom = "Raspberry",
                    NameEn = "Moss bread dough", Model = Dough("B8B48A","F2EEE4"),
                    DescEn = "Iceland moss meal and cattail flour kneaded with lard. Bake it in a clay oven.",
                    Station = "piece_preptable", Amount = 2,
                    Ingredients = Use(("KM_MossMeal",2), ("KM_CattailFlour",1), ("KM_Lard",1)) },
                // ---------- mat ----------
                new ItemDef { Id = "KM_WolfSausageRaw", CloneFrom = "Sausages", Tint = Rgb(0.85f,0.7f,0.7f),
                    NameEn = "Raw wolf sausage", DescEn = "Wolf meat and mountain herbs stuffed into entrails. Grill it on the iron cooking station.",
                    Station = "piece_preptable", Amount = 2,
                    Ingredients = Use(("WolfMeat",1), ("Entrails",2), ("KM_HerbBundle",1)) },
                new ItemDef { Id = "KM_WolfSausage", CloneFrom = "Sausages", Tint = Rgb(0.7f,0.5f,0.45f),
                    NameEn = "Wolf sausage", DescEn = "Coarse wolf sausage with thyme and chives, grilled over iron.",
                    Food = Food(64f, 22f, 3f, 25f), CookFrom = "KM_WolfSausageRaw",
                    CookStation = "piece_cookingstation_iron", CookSeconds = 35f },
                new ItemDef { Id = "KM_WolfSausageOnion", CloneFrom = "MeatPlatter", Tint = Rgb(0.95f,0.8f,0.65f),
                    NameEn = "Wolf sausage with onion marmalade",
                    DescEn = "Grilled wolf sausage warmed through in dark onion marmalade.",
                    Food = Food(70f, 28f, 4f, 30f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 3, Ingredients = Use(("KM_WolfSausage",1), ("KM_OnionJam",1)) },
                new ItemDef { Id = "KM_MossBread", CloneFrom = "Bread", Tint = Rgb(0.8f,0.78f,0.6f),
                    NameEn = "Iceland moss bread", DescEn = "Dark, slightly bitter moss bread from the clay oven, the way the island folk bake it.",
                    Food = Food(22f, 54f, 2f, 45f), CookFrom = "KM_MossBreadDough",
                    CookStation = "KM_piece_ClayOven", CookSeconds = 50f },
                new ItemDef { Id = "KM_WolfRoastRowan", CloneFrom = "CookedWolfMeat", Tint = Rgb(1f,0.7f,0.55f),
                    NameEn = "Wolf roast in rowan jelly", DescEn = "Roast wolf turned in bitter-sweet rowan jelly.",
                    Food = Food(60f, 26f, 4f, 30f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 3, Ingredients = Use(("CookedWolfMeat",1), ("KM_RowanJelly",1)) },
                new ItemDef { Id = "KM_MossPorridge", CloneFrom = "OatmealLingonberryJam", Tint = Rgb(0.85f,0.85f,0.8f),
                    NameEn = "Moss porridge with åkerbär", DescEn = "Iceland moss porridge with honey and arctic bramble jam. Mountain folk lived on it.",
                    Food = Food(26f, 58f, 2f, 40f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 3, Ingredients = Use(("KM_MossMeal",2), ("Honey",1), ("KM_AkerbarJam",1)) },
                new ItemDef { Id = "KM_CrowberrySoup", CloneFrom = "BlackSoup", Tint = Rgb(0.8f,0.6f,0.9f),
                    NameEn = "Crowberry soup", DescEn = "Dark crowberry soup thickened with moss meal.",
                    Food = Food(20f, 64f, 2f, 25f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 3, Ingredients = Use(("KM_Crowberries",4), ("KM_MossMeal",1)) },
                new ItemDef { Id = "KM_ThymeWolf", CloneFrom = "WolfMeatSkewer", Tint = Rgb(0.9f,1f,0.85f),
                    NameEn = "Herb-braised wolf", DescEn = "Wolf meat braised with mountain herbs until it falls apart.",
                    Food = Food(66f, 22f, 3f, 30f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 3, Ingredients = Use(("WolfMeat",1), ("KM_HerbBundle",1)) },
                new ItemDef { Id = "KM_HerbBroth", CloneFrom = "OnionSoup", Tint = Rgb(0.85f,0.95f,0.8f),
                    NameEn = "Mountain herb broth", DescEn = "A hot broth of bone stock, onion and mountain herbs. Resistant to frost for 30 minutes.",
                    Food = Food(40f, 40f, 3f, 30f), Buff = "KM_SE_WarmBelly",
                    Station = "piece_cauldron", StationLevel = 3,
                    Ingredients = Use(("KM_HerbBundle",1), ("Onion",1), ("KM_BoneStock",1)) },
                new ItemDef { Id = "KM_WolfLiverOnions", CloneFrom = "MinceMeatSauce", Tint = Rgb(0.8f,0.65f,0.6f),
                    NameEn = "Wolf liver with onions", DescEn = "Wolf liver fried in lard with onions.",
                    Food = Food(72f, 24f, 5f, 20f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 3,
                    Ingredients = Use(("KM_WolfLiver",1), ("Onion",2), ("KM_Lard",1)) },
            },
            Plants = new []
            {
                new PlantDef { Id = "KM_CrowberryBush", CloneFrom = "LingonberryBush", Item = "KM_Crowberries", Amount = 2,
                    RespawnMinutes = 300f, FruitModel = Model("berry_handful", 1.2f, ("berry","1E1E2A")),
                    Spawn = Spawn(Heightmap.Biome.Mountain, 0.3f, 2, 4, 4f, minAltitude: 70f, maxAltitude: 250f, maxTilt: 35f),
                    PouchCost = 3, PouchNameEn = "Crowberry bush",
                    PouchBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains },
                new PlantDef { Id = "KM_Pickable_Akerbar", CloneFrom = "CloudberryBush", Item = "KM_Akerbar", Amount = 2,
                    RespawnMinutes = 300f, Tint = Rgb(0.85f,0.9f,0.75f), FruitModel = Model("berry_handful", 1.2f, ("berry","8A1E3A")),
                    Spawn = Spawn(Heightmap.Biome.Mountain, 0.6f, 2, 4, 3f, minAltitude: 50f, maxAltitude: 100f, maxTilt: 15f),
                    PouchCost = 3, PouchNameEn = "Arctic bramble patch",
                    PouchBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains },
                new PlantDef { Id = "KM_Pickable_IcelandMoss", CloneFrom = "Pickable_Dandelion", Item = "KM_IcelandMoss", Amount = 2,
                    RespawnMinutes = 300f, Model = Model("moss_clump", 2.2f, ("moss","9A8F5A")),
                    Spawn = Spawn(Heightmap.Biome.Mountain, 0.4f, 2, 5, 4f, minAltitude: 80f, maxAltitude: 1000f, maxTilt: 40f) },
                new PlantDef { Id = "KM_Pickable_WildThyme", CloneFrom = "Pickable_Dandelion", Item = "KM_WildThyme", Amount = 2,
                    RespawnMinutes = 240f, Model = Model("flower_plant", 0.6f, ("stem","4E6A3A"),("flower","B07AC0"),("leaf","6A8A5A")),
                    Spawn = Make.Forest(Spawn(Heightmap.Biome.Mountain, 0.5f, 2, 4, 3f, minAltitude: 50f, maxAltitude: 150f, maxTilt: 35f), 1.1f, 5f) },
                new PlantDef { Id = "KM_Pickable_Roseroot", CloneFrom = "Pickable_Dandelion", Item = "KM_Roseroot",
                    RespawnMinutes = 300f, Model = Model("herb_plant", 0.8f, ("leaf","6A8A5A"),("stem","9A6A3A")),
                    Spawn = Spawn(Heightmap.Biome.Mountain, 0.45f, 1, 2, 3f, minAltitude: 100f, maxAltitude: 1000f, maxTilt: 50f) },
                new PlantDef { Id = "KM_Pickable_AlpineChives", CloneFrom = "Pickable_SeedOnion", Tint = Rgb(0.9f,0.8f,1f), Item = "KM_AlpineChives", Amount = 2,
                    RespawnMinutes = 240f, Spawn = Spawn(Heightmap.Biome.Mountain, 0.4f, 2, 4, 3f, minAltitude: 50f, maxAltitude: 130f, maxTilt: 20f) },
            },
            Trees = new []
            {
                new TreeDef { Id = "KM_RowanTree", CloneFrom = "Beech_small2", NameEn = "Rowan tree",
                    Fruit = "KM_RowanBerries", FruitModel = Model("berry_umbel", 1.6f, ("berry","D9541E"),("stem","6B4A2A")), FruitCount = 16,
                    Amount = 3, RespawnMinutes = 600f,
                    LeafTint = Rgb(0.9f, 1f, 0.75f),
                    Spawn = Make.Area(Spawn(Heightmap.Biome.Mountain, 0.5f, 1, 2, 8f, minAltitude: 50f, maxAltitude: 140f, maxTilt: 25f), Heightmap.BiomeArea.Edge),
                    SaplingId = "KM_Sapling_Rowan", SaplingNameEn = "Rowan tree",
                    SaplingDescEn = "Plant rowan berries with the seed pouch. Grow into a rowan tree – in the Mountains and anywhere below.",
                    SaplingBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains },
            },
            Drops = new[] { new DropDef { Creature = "Wolf", Item = "KM_WolfLiver", Chance = 0.12f } },
            Feasts = new[]
            {
                new FeastDef { Id = "KM_FeastShieling", CloneFrom = "FeastMountains", NameEn = "Fäbodbord",
                    Tint = Rgb(0.9f, 0.9f, 0.85f),
                    DescEn = "The shieling table of the high pastures: wolf sausage with onion marmalade, wolf liver, moss bread, moss porridge, crowberry soup and a wolfpack mead. Place it with the serving tray – slightly resistant to frost, running costs less stamina.",
                    Food = Food(50f, 50f, 3f, 50f), Buff = "KM_SE_MountainBlood",
                    Ingredients = Use(("KM_WolfSausageOnion",2), ("KM_WolfLiverOnions",1), ("KM_MossBread",2),
                                      ("KM_MossPorridge",2), ("KM_CrowberrySoup",2), ("KM_MeadWolfpack",1)) },
            },
        };
    }
}
