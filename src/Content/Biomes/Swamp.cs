/*
 * Declares all Swamp content as one static, read-only data set: status effects, items, wild
 * plants, a fruit tree, a planted crop and a feast. Entries link to each other only through Id
 * strings, such as buff Ids on drinks, ingredient Ids in recipes, and the FermentFrom, CookFrom,
 * Item and Seed fields. Data runs from the wild pickables, the bird-cherry tree and the
 * horseradish crop to raw items. Those pass through quern, prep-table, cauldron, fermenter and
 * cooking steps into dishes, and the feast uses six of those dishes. The set is built once, when
 * the class is first touched, and is never changed afterwards.
 */
using UnityEngine;
using static Elvatec.Content.FaunaLook;
using static Elvatec.Content.Biomes.Make;

namespace Elvatec.Content.Biomes;

/// <summary>
/// The Swamp: bog herbs, berries and roots, blood food and the autumn slaughter feast.
/// </summary>
internal static class Swamp
{
    /// <summary>
    /// Renaming any Id means updating every string that names it, because nothing ties them
    /// together. Here is the cattail chain traced through the data. 4 KM_CattailRoots at the quern
    /// give 2 flour. Those 2 flour plus 1 lard at the prep table give 2 dough. Each dough is cooked
    /// for 35 seconds in the clay oven into one flatbread. For ale, one bog ale base takes 2 flour,
    /// 3 bog myrtle and 2 honey, and fermenting it gives 6 ale. Numbers written in the text, such
    /// as "−30 %", "6 ×" and "Yields 2", are kept in step with the fields only by hand.
    /// </summary>
    public static readonly ContentSet Set = new()
    {
        Name = "Swamp",

        Buffs = new[]
        {
            Buff("KM_SE_BogWard", "Bog ward",
                "Bog myrtle keeps the swamp's poison at bay. Resistant to poison.", 10f,
                "KM_BogMyrtleAle", "km_poison",
                se => se.m_mods.Add(Resist(HitData.DamageType.Poison, HitData.DamageModifier.Resistant))),
            Buff("KM_SE_EasyBreath", "Easy breath",
                "Water mint opens the chest. −30 % swimming stamina.", 10f,
                "KM_MintTea", "km_swim",
                se => se.m_swimStaminaUseModifier = -0.3f),
            Buff("KM_SE_SwampHardened", "Swamp-hardened",
                "Blood food for bog folk. Slightly resistant to poison, +10 % health regeneration.", 50f,
                "KM_FeastSlaughter_Material", null,
                se =>
                {
                    // Calling Add appends to whatever modifiers the cloned effect already carries,
                    // so the effect keeps any modifiers it had and gains slight poison resistance.
                    // This effect is milder than the Resistant level used by the bog ward ale.
                    se.m_mods.Add(Resist(HitData.DamageType.Poison, HitData.DamageModifier.SlightlyResistant));
                    // The value 1.1 matches the "+10 % health regeneration" promised in the buff
                    // text and the feast description. If you change this number, change both
                    // strings with it.
                    se.m_healthRegenMultiplier = 1.1f;
                }),
        },

        Items = new ItemDef[]
        {
            new() { Id = "KM_BogMyrtle", CloneFrom = "Raspberry", NameEn = "Bog myrtle",
                    Model = Model("herb_bundle", 1.4f, ("leaf","7A8F6A"),("stem","5A4A3A"),("twine","B59A6A")),
                    DescEn = "Resinous sweet gale from the bog shrubs. Brewers used it long before hops." },
            new() { Id = "KM_BogCranberries", CloneFrom = "Raspberry", NameEn = "Bog cranberries",
                    Model = Model("berry_handful", 1.3f, ("berry","B0202A")),
                    DescEn = "Tart red cranberries from the moss of the swamp.",
                    Food = Food(10f, 30f, 1f, 15f, 0f) },
            new() { Id = "KM_BogBilberries", CloneFrom = "Raspberry", NameEn = "Bog bilberries",
                    Model = Model("berry_handful", 1.3f, ("berry","3E4A6E")),
                    DescEn = "Odon: frosty blue berries from the dry hummocks of the swamp. Mild and sweet.",
                    Food = Food(10f, 32f, 1f, 15f, 0f) },
            new() { Id = "KM_BirdCherries", CloneFrom = "Raspberry", NameEn = "Bird cherries",
                    Model = Model("cherries", 1.4f, ("skin","161018"),("stem","2A262C"),("leaf","1E1A22")),
                    DescEn = "Häggbär: black, bitter-sweet cherries of the svarthägg in the swamp. The stone" +
                             " is best spat out. Plant one with the seed pouch.",
                    Food = Food(12f, 30f, 1f, 15f, 0f) },
            new() { Id = "KM_CattailRoots", CloneFrom = "Raspberry", NameEn = "Cattail roots",
                    Model = Model("root", 1.5f, ("root","E8D8B0"),("leaf","7A9A4A")),
                    DescEn = "Starchy roots of the cattail from the swamp's edges. Grind them into flour" +
                             " on the quern." },
            new() { Id = "KM_Horseradish", CloneFrom = "Raspberry", NameEn = "Horseradish",
                    Model = Model("root", 1.6f, ("root","E0D2B0"),("leaf","5C8F3A")),
                    DescEn = "A sharp root that brings tears to the eyes. Can be replanted with the cultivator." },
            new() { Id = "KM_WaterMint", CloneFrom = "Raspberry", NameEn = "Water mint",
                    Model = Model("herb_bundle", 1.4f, ("leaf","5FA87A"),("stem","4A6B3A"),("twine","B59A6A")),
                    DescEn = "Cool, fresh mint from the water's edge." },

            new() { Id = "KM_CattailFlour", CloneFrom = "OatFlour", Tint = Rgb(1f, .95f, .8f),
                    NameEn = "Cattail flour", Station = "KM_piece_Quern", Amount = 2,
                    DescEn = "Pale flour from dried cattail roots, ground on the quern. Swamp bread starts here.",
                    Ingredients = Use(("KM_CattailRoots", 4)) },
            new() { Id = "KM_CranberryRelish", CloneFrom = "QueensJam", Tint = Rgb(1f, .35f, .35f),
                    NameEn = "Cranberry relish", Station = "piece_cauldron", StationLevel = 2, Amount = 2,
                    DescEn = "Tart cranberry relish. Cuts through fatty sausages.",
                    Ingredients = Use(("KM_BogCranberries", 4), ("Honey", 1)) },
            new() { Id = "KM_BilberryJam", CloneFrom = "QueensJam", Tint = Rgb(.45f, .5f, .85f),
                    NameEn = "Odonsylt", Station = "piece_cauldron", StationLevel = 2, Amount = 2,
                    DescEn = "Bog bilberry jam. Goes on pancakes, porridge and blood sausage.",
                    Ingredients = Use(("KM_BogBilberries", 4), ("Honey", 1)) },
            new() { Id = "KM_BirdCherryMus", CloneFrom = "QueensJam", Tint = Rgb(.35f, .2f, .35f),
                    NameEn = "Häggmos",
                    Station = "KM_piece_HarvestCauldron", StationLevel = 2, Amount = 2,
                    DescEn = "Black bird-cherry butter, boiled thick with honey. Tastes of almonds" +
                             " and late summer.",
                    Food = Food(24f, 48f, 2f, 25f, 0f), Ingredients = Use(("KM_BirdCherries", 4), ("Honey", 1)) },
            new() { Id = "KM_HorseradishSauce", CloneFrom = "QueensJam", NameEn = "Horseradish sauce",
                    Paint = PaintFlat("jamjar", Hex("E8E0CC")),
                    Station = "piece_cauldron", StationLevel = 2, Amount = 2,
                    DescEn = "Grated horseradish whipped into warm lard. Wakes the dead – and the draugr.",
                    Ingredients = Use(("KM_Horseradish", 2), ("KM_Lard", 1)) },

            new() { Id = "KM_CattailDough", CloneFrom = "Raspberry", NameEn = "Cattail dough",
                    Model = Dough("E8DCC0", "F2EEE4"),
                    Station = "piece_preptable", Amount = 2,
                    DescEn = "Cattail flour kneaded with lard. Bake it into flatbread in a clay oven.",
                    Ingredients = Use(("KM_CattailFlour", 2), ("KM_Lard", 1)) },
            new() { Id = "KM_BloodSausageRaw", CloneFrom = "Sausages", Tint = Rgb(.5f,.3f,.3f),
                    NameEn = "Raw blood sausage", Station = "piece_preptable", Amount = 2,
                    DescEn = "Blood, cattail flour and bog myrtle stuffed into cleaned entrails." +
                             " Grill it over the fire.",
                    Ingredients = Use(("Bloodbag", 2), ("Entrails", 2), ("KM_CattailFlour", 1),
                                      ("KM_BogMyrtle", 1)) },
            new() { Id = "KM_SourTurnips", CloneFrom = "Turnip", Tint = Rgb(1f, .95f, .75f),
                    NameEn = "Sour turnips",
                    DescEn = "Turnips left to ferment in their own brine. Sour, crunchy and" +
                             " they keep for a year.",
                    FermentFrom = "Turnip", FermentAmount = 3 },
            new() { Id = "KM_BogAleBase", CloneFrom = "MeadBaseTasty", Tint = Rgb(.8f,.9f,.7f),
                    NameEn = "Bog ale base", Station = "piece_MeadCauldron",
                    DescEn = "Cattail flour, bog myrtle and honey. Ready for the fermenter." +
                             " Becomes 6 × Bog myrtle ale.",
                    Ingredients = Use(("KM_CattailFlour", 2), ("KM_BogMyrtle", 3), ("Honey", 2)) },
            new() { Id = "KM_BogMyrtleAle", CloneFrom = "MeadTasty", Model = Horn("6A5A3A"),
                    NameEn = "Bog myrtle ale", Drink = true,
                    DescEn = "Old swamp ale, bitter and resinous. Resistant to poison for 10 minutes –" +
                             " the poison mead does more.", Buff = "KM_SE_BogWard",
                    FermentFrom = "KM_BogAleBase", FermentAmount = 6 },
            new() { Id = "KM_MintTea", CloneFrom = "MeadTasty", Model = Kuksa("9AC890"),
                    NameEn = "Water mint tea", Drink = true,
                    DescEn = "Fresh mint tea. Swimming costs 30 % less stamina for 10 minutes.",
                    Buff = "KM_SE_EasyBreath", Station = "piece_cauldron", StationLevel = 2,
                    Ingredients = Use(("KM_WaterMint", 3), ("Honey", 1)) },
            new() { Id = "KM_Blodkorv", CloneFrom = "Sausages", Tint = Rgb(.4f,.22f,.22f),
                    NameEn = "Blodkorv",
                    DescEn = "Blood sausage grilled until the skin cracks.",
                    Food = Food(58f, 18f, 4f, 25f, 0f), CookFrom = "KM_BloodSausageRaw",
                    CookStation = "piece_cookingstation", CookSeconds = 30f },
            new() { Id = "KM_BlodkorvBilberry", CloneFrom = "BloodPudding", Tint = Rgb(.6f,.45f,.65f),
                    NameEn = "Blodkorv med odonsylt",
                    DescEn = "Fried blood sausage with sweet bilberry jam – the north's oldest combination.",
                    Food = Food(58f, 30f, 4f, 30f, 0f), Station = "KM_piece_HunterCauldron",
                    StationLevel = 2, Ingredients = Use(("KM_Blodkorv", 1), ("KM_BilberryJam", 1)) },
            new() { Id = "KM_Blodpalt", CloneFrom = "BloodPudding", Tint = Rgb(.5f,.35f,.35f),
                    NameEn = "Blodpalt",
                    DescEn = "Dark blood dumplings of cattail flour, boiled and then fried in lard.",
                    Food = Food(52f, 22f, 3f, 35f, 0f), Station = "KM_piece_HunterCauldron",
                    StationLevel = 2, Ingredients = Use(("KM_CattailFlour", 2), ("Bloodbag", 1),
                                                        ("KM_Lard", 1)) },
            new() { Id = "KM_BloodPancakes", CloneFrom = "Pancakes", Tint = Rgb(.65f,.3f,.3f),
                    NameEn = "Blodplättar",
                    DescEn = "Thin blood pancakes of cattail flour, fried in lard. Northern farm food.",
                    Food = Food(40f, 30f, 3f, 20f, 0f), Station = "piece_cauldron", StationLevel = 2, Amount = 2,
                    Ingredients = Use(("Bloodbag", 1), ("KM_CattailFlour", 2), ("KM_Lard", 1)) },
            new() { Id = "KM_BilberryPancakes", CloneFrom = "Pancakes", Tint = Rgb(.85f,.85f,1f),
                    NameEn = "Pancakes with odonsylt", Station = "KM_piece_HarvestCauldron",
                    StationLevel = 2, Amount = 2,
                    DescEn = "Thin cattail pancakes with neck eggs, rolled around bilberry jam.",
                    Food = Food(20f, 58f, 2f, 30f, 0f), Ingredients = Use(("KM_CattailFlour", 2),
                                                              ("KM_NeckEggs", 2), ("KM_BilberryJam", 1)) },
            new() { Id = "KM_TurnipBaconStew", CloneFrom = "TurnipStew", Tint = Rgb(1f,.9f,.8f),
                    NameEn = "Sour turnip and bacon stew", Station = "KM_piece_HunterCauldron",
                    StationLevel = 2,
                    DescEn = "Fresh and sour turnips, bacon and wild leek. Fills you to the brim.",
                    Food = Food(56f, 24f, 3f, 30f, 0f),
                    Ingredients = Use(("Turnip", 1), ("KM_SourTurnips", 1), ("KM_Bacon", 1),
                                      ("KM_WildLeek", 1)) },
            new() { Id = "KM_Rotmos", CloneFrom = "YggdrasilPorridge", Tint = Rgb(1f,.85f,.6f),
                    NameEn = "Rotmos", Station = "KM_piece_HarvestCauldron", StationLevel = 2,
                    DescEn = "Root mash of turnip, carrot and wild parsnip, beaten smooth with lard.",
                    Food = Food(30f, 46f, 2f, 30f, 0f), Ingredients = Use(("Turnip", 2), ("Carrot", 1),
                                                              ("KM_WildParsnip", 1), ("KM_Lard", 1)) },
            new() { Id = "KM_SausagesCranberry", CloneFrom = "Sausages", Tint = Rgb(1f,.7f,.7f),
                    NameEn = "Sausages with cranberry relish", Station = "KM_piece_HunterCauldron",
                    StationLevel = 2, Amount = 2,
                    DescEn = "Fat sausages warmed in tart cranberry relish.",
                    Food = Food(62f, 26f, 4f, 30f, 0f), Ingredients = Use(("Sausages", 2),
                                                              ("KM_CranberryRelish", 1)) },
            new() { Id = "KM_CattailFlatbread", CloneFrom = "Raspberry",
                    NameEn = "Cattail flatbread", Model = Flatbread("E8D8B0", "8A6A40"),
                    DescEn = "Flat cattail bread from the clay oven. Light food for long marches.",
                    Food = Food(20f, 48f, 2f, 40f, 0f), CookFrom = "KM_CattailDough",
                    CookStation = "KM_piece_ClayOven", CookSeconds = 35f },
            new() { Id = "KM_TurnipHorseradishMash", CloneFrom = "YggdrasilPorridge",
                    Tint = Rgb(1f,1f,.88f), NameEn = "Turnip mash with horseradish",
                    Station = "KM_piece_HarvestCauldron", StationLevel = 2,
                    DescEn = "Smooth turnip mash with a sharp kick of horseradish.",
                    Food = Food(18f, 60f, 3f, 20f, 0f),
                    Ingredients = Use(("Turnip", 3), ("KM_HorseradishSauce", 1)) },
        },

        Plants = new PlantDef[]
        {
            new() { Id = "KM_BogMyrtleBush", CloneFrom = "BlueberryBush", Item = "KM_BogMyrtle",
                    Amount = 2, RespawnMinutes = 300f, Tint = Rgb(.75f,.85f,.7f),
                    FruitModel = Model("berry_handful", 1.2f, ("berry","8A6A3A")),
                    Spawn = Spawn(Heightmap.Biome.Swamp, .45f, 1, 3, 4f, 0f, .3f, 2.5f, 20f),
                    PouchCost = 3, PouchNameEn = "Bog myrtle bush",
                    PouchBiomes = Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest |
                                  Heightmap.Biome.Meadows | Heightmap.Biome.Plains },
            new() { Id = "KM_Pickable_BogCranberries", CloneFrom = "CloudberryBush",
                    Item = "KM_BogCranberries", Amount = 2, RespawnMinutes = 300f,
                    Tint = Rgb(.8f,.9f,.7f), FruitModel = Model("berry_handful", 1.2f, ("berry","B0202A")),
                    Spawn = Spawn(Heightmap.Biome.Swamp, .5f, 3, 5, 3f, 0f, .2f, 1.5f, 15f),
                    PouchCost = 3, PouchNameEn = "Cranberry patch",
                    PouchBiomes = Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest |
                                  Heightmap.Biome.Meadows | Heightmap.Biome.Plains },
            new() { Id = "KM_Pickable_BogBilberries", CloneFrom = "CloudberryBush",
                    Item = "KM_BogBilberries", Amount = 2, RespawnMinutes = 300f,
                    Tint = Rgb(.7f,.85f,.75f), FruitModel = Model("berry_handful", 1.2f, ("berry","3E4A6E")),
                    Spawn = Spawn(Heightmap.Biome.Swamp, .5f, 2, 4, 3f, 0f, .8f, 4f, 20f),
                    PouchCost = 3, PouchNameEn = "Bog bilberry patch",
                    PouchBiomes = Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest |
                                  Heightmap.Biome.Meadows | Heightmap.Biome.Plains },
            new() { Id = "KM_Pickable_Cattail", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_CattailRoots", Amount = 2, RespawnMinutes = 300f,
                    Model = Model("cattail", 1.2f, ("stalk","6B8A3A"),("head","5A3A22"),("leaf","7A9A4A")),
                    Spawn = Spawn(Heightmap.Biome.Swamp, .4f, 4, 7, 3f, 0f, -.4f, .6f, 15f) },
            new() { Id = "KM_Pickable_Horseradish", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Horseradish", RespawnMinutes = 300f,
                    Model = Model("herb_plant", 1.3f, ("leaf","5C8F3A"),("stem","4A6B2A")),
                    Spawn = Spawn(Heightmap.Biome.Swamp, .5f, 1, 3, 3f, 0f, .6f, 8f, 25f) },
            new() { Id = "KM_Pickable_WaterMint", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_WaterMint", Amount = 2, RespawnMinutes = 240f,
                    Model = Model("herb_plant", 0.8f, ("leaf","5FA87A"),("stem","4A6B3A")),
                    Spawn = Spawn(Heightmap.Biome.Swamp, .25f, 2, 4, 3f, 0f, -.2f, 1f, 20f) },
        },

        Trees = new TreeDef[]
        {
            new() { Id = "KM_BirdCherryTree", CloneFrom = "Beech_small2", NameEn = "Bird-cherry",
                    Fruit = "KM_BirdCherries", FruitCount = 18, Amount = 3, RespawnMinutes = 600f,
                    LeafPaint = (c, _, _) => { float s = .04f + c.grayscale * .22f;
                        // The source colour is flattened to its grayscale and mapped into a narrow
                        // dark band. The band is s = .04 + gray × .22, so s runs from .04 to .26.
                        // The colour is then tinted purple-black, with blue highest and green
                        // lowest. For gray 1 the result is (.273, .234, .299), and for gray 0 it
                        // is about (.042, .036, .046). No channel can reach 1, alpha is kept
                        // unchanged, and the two extra arguments are ignored.
                        return new Color(s * 1.05f, s * .9f, s * 1.15f, c.a); },
                    BarkPaint = (c, _, _) => { float b = .03f + c.grayscale * .18f;
                        // Bark uses the same kind of mapping as the leaves, but darker and nearly
                        // neutral. Here b = .03 + gray × .18, so b runs from .03 to .21. For gray
                        // .5 this gives b = .12 and the colour (.12, .114, .126). Alpha is
                        // preserved.
                        return new Color(b, b * .95f, b * 1.05f, c.a); },
                    FruitModel = Model("cherries", 1.6f, ("skin","161018"),("stem","2A262C"),("leaf","1E1A22")),
                    Spawn = Spawn(Heightmap.Biome.Swamp, .35f, 1, 2, 8f, 0f, .8f, 8f, 20f),
                    SaplingId = "KM_Sapling_BirdCherry", SaplingNameEn = "Bird-cherry",
                    SaplingDescEn = "Plant bird cherries with the seed pouch. Grow into a bird-cherry" +
                                    " in the Swamp and anywhere below.",
                    SaplingBiomes = Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest |
                                    Heightmap.Biome.Meadows | Heightmap.Biome.Plains },
        },

        Crops = new[]
        {
            new CropDef { Id = "KM_Sapling_Horseradish", CloneFrom = "sapling_turnip", Seed = "KM_Horseradish",
                          GrownId = "KM_Pickable_Horseradish_Grown", GrownCloneFrom = "Pickable_Turnip",
                          Yield = 2, Tint = Rgb(1f, 1f, .9f),
                          Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest |
                                   Heightmap.Biome.Swamp | Heightmap.Biome.Plains,
                          NameEn = "Horseradish",
                          DescEn = "Plant horseradish. Grows in the Meadows, Black Forest, Swamp" +
                                   " and Plains. Yields 2." },
        },

        Feasts = new[]
        {
            new FeastDef { Id = "KM_FeastSlaughter", CloneFrom = "FeastSwamps", NameEn = "Slaktgille",
                           Tint = Rgb(.85f,.7f,.7f),
                           DescEn = "The autumn slaughter feast: blodpalt, blood pancakes, bilberry" +
                                    " pancakes, turnip mash, sour turnip stew and bog myrtle ale." +
                                    " Place it with the serving tray – slightly resistant to poison," +
                                    " wounds close faster.",
                           Food = Food(42f, 42f, 3f, 50f, 0f), Buff = "KM_SE_SwampHardened",
                           Ingredients = Use(("KM_Blodpalt", 2), ("KM_BloodPancakes", 2),
                                             ("KM_BilberryPancakes", 2), ("KM_TurnipHorseradishMash", 2),
                                             ("KM_TurnipBaconStew", 1), ("KM_BogMyrtleAle", 2)) },
        },
    };
}
