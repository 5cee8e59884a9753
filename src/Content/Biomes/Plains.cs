/*
 * Defines everything the Plains biome adds as one static ContentSet: four status-effect buffs, raw
 * pickables and the goods processed from them, drinks, baked and cooked dishes, wild plants with
 * spawn settings, three field crops, a plum tree with its sapling, one creature drop and one
 * feast. Entries link to each other only by string Id, so the lists form production chains. For
 * example, wild rye or the rye crop gives KM_Rye, the windmill turns it into KM_RyeFlour, the prep
 * table makes KM_RyeDough, the clay oven bakes KM_RyeBread, and two loaves go into the harvest
 * feast. Apart from the Make helper calls, the buff lambdas are the only code; every other entry
 * is plain data.
 */
using UnityEngine;

namespace Elvatec.Content.Biomes;

/// <summary>
/// The Plains: rye, beets, peas, mustard, caraway, hemp, sloes, plums, lox, mugwort,
/// Viking ale, waffles, knäckebröd.
/// </summary>
internal static class Plains
{
    /// <summary>
    /// The static field initializer builds this object before Set is first read. The reference is
    /// readonly, but that does not freeze the lists inside it. Links are plain strings, so the
    /// compiler cannot catch a mismatch: renaming any Id means updating every Ingredients,
    /// CookFrom, MillFrom, FermentFrom, Buff, Seed, Item, Fruit and Drops entry that names it. The
    /// single drop gives KM_LoxTongue at Chance 0.15, about 15 kills in 100 if read as a
    /// probability. The tongue then roasts into KM_LoxTongueRoast on the iron cooking station.
    /// </summary>
    public static readonly ContentSet Set = new()
    {
        Name = "Plains",
        Buffs =
        [
            // Thor's pea soup: +50 carry weight.
            Make.Buff("KM_SE_ThorsStrength", "Thor's strength",
                "A bowl of Thor's pea soup and you could carry a mountain. Almost. +50 carry weight.",
                30, "KM_ThorsPeaSoup", null, se =>
                {
                    // Writes into the status effect handed to the callback, and 50 is an amount
                    // added to the carry cap. The Thor's day buff below sets the same 50 and names
                    // the same soup, so with both active the bonus would reach the 100 that the
                    // soup's description promises for a Thursday. The soup's own Buff field names
                    // only this one. The 30 passed before the soup id equals the 30 minutes quoted
                    // in that description.
                    se.m_addMaxCarryWeight = 50f;
                }),
            Make.Buff("KM_SE_ThorsDay", "Thor's day", "Pea soup on a Thursday, as the gods intended. Another +50 carry weight.",
                30, "KM_ThorsPeaSoup", null, se => { se.m_addMaxCarryWeight = 50f; }),
            Make.Buff("KM_SE_AleCourage", "Ale courage", "A horn of Viking ale: +5 % damage, −10 % attack stamina.",
                10, "KM_VikingAle", "km_damage", se =>
                {
                    // SkillType.All puts the attack modifier on every skill rather than on one
                    // weapon skill.
                    // Replacing it with a named skill would narrow the damage bonus to that one
                    // skill.
                    se.m_modifyAttackSkill = Skills.SkillType.All;
                    // 1.05 is written as a multiplier, so a 100-damage hit becomes 105, the +5 %
                    // in the description. The 10 passed to Make.Buff matches the 10 minutes stated
                    // in the Viking ale item's text, and that item links back here through Buff =
                    // KM_SE_AleCourage. Raising this to 1.10 would mean +10 %, and the item
                    // description would then need the same change, since nothing ties the text to
                    // the number.
                    se.m_damageModifier = 1.05f;
                    // The two modifiers use different forms. The description pairs 1.05 with +5 %
                    // but −0.1 with −10 %, so the stamina change is an offset from zero, and −0.25
                    // would read as −25 %. Copying the 1-based style of the damage line here would
                    // not express the same change.
                    se.m_attackStaminaUseModifier = -0.1f;
                }),
            // blessing of the harvest: the gods smile on a full table – everyone learns faster.
            Make.Buff("KM_SE_BlotBlessing", "Blót blessing",
                "The gods smile on a full table. +15 % skill gain.", 50,
                "KM_FeastHarvest_Material", null, se =>
                {
                    // This uses SkillType.All like the ale buff, so the skill-gain bonus is not
                    // bound to one named skill. 0.15 is the "+15 %" in the description.
                    se.m_raiseSkill = Skills.SkillType.All;
                    // The 50 passed to Make.Buff matches the last number of the harvest feast's
                    // Make.Food call. That feast links here through Buff = KM_SE_BlotBlessing, and
                    // changing one figure without the other lets them drift apart.
                    se.m_raiseSkillModifier = 0.15f;
                })
        ],
        Items =
        [
            // ---- plains pickables ----
            // vilda ärter: plainsy raw food
            new()
            {
                // Peas feed five uses in this file. The wild pickable KM_Pickable_WildPeas gives 2
                // per pick, and the KM_Sapling_Peas crop takes them as seed and yields 3. The clay
                // oven roasts them into Gråärter, Thor's soup takes 4, and the uncooked pie takes
                // 3. CloneFrom Raspberry supplies the base item while Model replaces its look, the
                // pattern nine of the ten raw goods follow. Entries such as rye, rye flour and
                // malt instead keep the cloned mesh and change only Tint.
                Id = "KM_Peas", CloneFrom = "Raspberry", NameEn = "Peas",
                Model = Make.Model("pea_pod", 1.5f, ("pod", "6FA03A"), ("pea", "9CC94A")),
                DescEn = "Sweet green peas. They grow wild on the Plains and can be planted with the cultivator.",
                Food = Make.Food(12, 30, 1f, 15)
            },
            // råg: barley grain tinted dark
            new() { Id = "KM_Rye", CloneFrom = "Barley", Tint = Make.Rgb(0.75f, 0.7f, 0.6f),
                NameEn = "Rye", DescEn = "Hardy rye from the Plains. Grind it in the windmill. Can be planted with the cultivator." },
            // rödbetor
            new()
            {
                Id = "KM_Beets", CloneFrom = "Raspberry", NameEn = "Beetroot",
                Model = Make.Model("root", 1.5f, ("root", "7A1A3A"), ("leaf", "5A8A3A")),
                DescEn = "Dark red beets from the Plains. Pickled, they colour everything they touch. Can be planted with the cultivator.",
                Food = Make.Food(10, 30, 1f, 15)
            },
            // kummin / senapsfrö: tiny plains spices, pickables only
            new() { Id = "KM_Caraway", CloneFrom = "Raspberry", NameEn = "Caraway",
                Model = Make.Pile("7A5A30", 1.4f),
                DescEn = "Caraway seeds, sharp and sweet. Made for rye bread." },
            new() { Id = "KM_MustardSeeds", CloneFrom = "Raspberry", NameEn = "Mustard seeds",
                Model = Make.Pile("C8A030", 1.4f),
                DescEn = "Hot little mustard seeds from the yellow fields of the Plains." },
            // slån: raw only – too sour to eat as is
            new()
            {
                Id = "KM_Sloes", CloneFrom = "Raspberry", NameEn = "Sloes",
                Model = Make.Model("berry_handful", 1.3f, ("berry", "2A2A55")),
                DescEn = "Blackthorn sloes. Far too sour to eat – boil them with honey."
            },
            // vildplommon
            new()
            {
                Id = "KM_WildPlums", CloneFrom = "Raspberry", NameEn = "Wild plums",
                Model = Make.Model("plum", 1.5f, ("skin", "4B2A5E"), ("stem", "5A3A1E")),
                DescEn = "Sweet wild plums from the lonely plum trees of the Plains. Plant one with the seed pouch to grow a tree.",
                Food = Make.Food(10, 34, 1f, 15)
            },
            // lodtunga
            new() { Id = "KM_LoxTongue", CloneFrom = "Raspberry", NameEn = "Lox tongue",
                Weight = 1f, StackSize = 20, Model = Make.Model("tongue", 1.5f, ("meat", "B4605A")),
                DescEn = "A lox tongue. Big, tough – and a delicacy when roasted on the iron cooking station." },
            // hampa: seeds för knäckebröd
            new() { Id = "KM_HempSeeds", CloneFrom = "Raspberry",
                NameEn = "Hemp seeds", Model = Make.Pile("8A8A6A", 1.4f),
                DescEn = "Nutty hemp seeds. The Vikings took them on their ships." },
            // gråbo
            new() { Id = "KM_Mugwort", CloneFrom = "Raspberry", NameEn = "Mugwort",
                Model = Make.Model("herb_bundle", 1.4f, ("leaf", "9AA88A"), ("stem", "5A6A4A"), ("twine", "B59A6A")),
                DescEn = "Silvery mugwort. Cooks stuff fowl with it, brewers bitter their ale." },
            // ---- processed goods (quern/windmill) ----
            new() { Id = "KM_RyeFlour", CloneFrom = "OatFlour", Tint = Make.Rgb(0.8f, 0.72f, 0.62f),
                NameEn = "Rye flour", DescEn = "Dark rye flour from the windmill.", MillFrom = "KM_Rye" },
            new()
            {
                Id = "KM_MustardPowder", CloneFrom = "Raspberry", NameEn = "Ground mustard",
                Model = Make.Pile("D8B848", 1.3f),
                DescEn = "Mustard seeds ground fine on the quern. Careful – it bites.",
                Station = "KM_piece_Quern", Amount = 2,
                Ingredients = Make.Use(("KM_MustardSeeds", 3))
            },
            new()
            {
                Id = "KM_BarleyGroats", CloneFrom = "Raspberry", NameEn = "Barley groats",
                Model = Make.Pile("D8C898", 1.3f),
                DescEn = "Barley cracked coarse on the quern. For graut, pölsa and anything that should stick to the ribs.",
                Station = "KM_piece_Quern", Amount = 2,
                Ingredients = Make.Use(("Barley", 4))
            },
            new()
            {
                Id = "KM_LinseedMeal", CloneFrom = "Raspberry", NameEn = "Linseed meal",
                Model = Make.Pile("8A6A40", 1.3f),
                DescEn = "Flax seeds ground on the quern. Nutty and a little oily – good in crispbread and thin bread.",
                Station = "KM_piece_Quern", Amount = 2,
                Ingredients = Make.Use(("Flax", 4))
            },
            // hjortronsylt
            new()
            {
                Id = "KM_CloudberryJam", CloneFrom = "QueensJam",
                Tint = Make.Rgb(1f, 0.75f, 0.4f), NameEn = "Hjortronsylt",
                DescEn = "Golden cloudberry jam. In the north they serve it with waffles – and keep the best jar hidden.",
                Station = "piece_cauldron", StationLevel = 4, Amount = 2,
                Ingredients = Make.Use(("Cloudberry", 4), ("Honey", 1))
            },
            new()
            {
                Id = "KM_WaffleBatter", CloneFrom = "Raspberry", NameEn = "Waffle batter",
                // a loose ball, not a disc – `disc` reads as a potato at pile scale
                Model = Make.Dough("F0D8A0", "F8F0E0"),
                DescEn = "Barley flour, egg and lard beaten smooth. Bake it into waffles in a clay or stone oven.",
                Station = "piece_preptable", Amount = 2,
                Ingredients = Make.Use(("BarleyFlour", 2), ("ChickenEgg", 1), ("KM_Lard", 1))
            },
            new() { Id = "KM_Malt", CloneFrom = "Barley", Tint = Make.Rgb(1f, 0.82f, 0.5f),
                NameEn = "Malt", DescEn = "Barley sprouted and then dried, on the rack or in the oven. The heart of every ale.",
                CookFrom = "Barley", CookStation = "KM_piece_ClayOven", CookSeconds = 30f },
            new() { Id = "KM_Prunes", CloneFrom = "Raspberry", NameEn = "Prunes",
                Model = Make.Model("plum", 1.3f, ("skin", "2A1A24"), ("stem", "3A2A1E")),
                DescEn = "Wild plums dried on the rack or in the oven until black and wrinkled. Sweeter than honey.",
                Food = Make.Food(10, 34, 1f, 45),
                CookFrom = "KM_WildPlums", CookStation = "KM_piece_ClayOven", CookSeconds = 35f },
            // ---- förädlade sylter/lös ----
            new()
            {
                Id = "KM_HoneyMustard", CloneFrom = "QueensJam",
                Tint = Make.Rgb(1f, 0.9f, 0.3f), NameEn = "Honey mustard",
                DescEn = "Sweet and hot. Goes with everything that once had legs.",
                Station = "piece_cauldron", StationLevel = 4, Amount = 2,
                Ingredients = Make.Use(("KM_MustardPowder", 1), ("Honey", 1))
            },
            // slånsaft
            new()
            {
                Id = "KM_SloeSyrup", CloneFrom = "QueensJam",
                Tint = Make.Rgb(0.4f, 0.4f, 0.8f), NameEn = "Sloe syrup",
                DescEn = "Deep purple sloe syrup. Sour, sweet, strong.",
                Station = "piece_cauldron", StationLevel = 4, Amount = 2,
                Ingredients = Make.Use(("KM_Sloes", 5), ("Honey", 1))
            },
            // plommonsylt
            new()
            {
                Id = "KM_PlumButter", CloneFrom = "QueensJam",
                Tint = Make.Rgb(0.55f, 0.3f, 0.4f), NameEn = "Plum butter",
                DescEn = "Wild plums cooked down for a whole day into dark plum butter.",
                Station = "piece_cauldron", StationLevel = 4, Amount = 2,
                Ingredients = Make.Use(("KM_WildPlums", 5))
            },
            // inlagda rödbetor
            new()
            {
                Id = "KM_PickledBeets", CloneFrom = "QueensJam",
                Tint = Make.Rgb(0.7f, 0.25f, 0.4f), NameEn = "Pickled beets",
                DescEn = "Inlagda rödbetor: beetroot in cider vinegar with caraway. Bright red and sour.",
                Station = "piece_cauldron", StationLevel = 4, Amount = 2,
                Ingredients = Make.Use(("KM_Beets", 3), ("KM_CiderVinegar", 1), ("KM_Caraway", 1))
            },
            // ---- drycker ----
            // bas på malt/humle/enris/röllika
            new()
            {
                Id = "KM_AleBase", CloneFrom = "MeadBaseTasty", Tint = Make.Rgb(1f, 0.8f, 0.5f),
                NameEn = "Viking ale base",
                DescEn = "Malt, hops, juniper and yarrow. Ready for the fermenter. Becomes 6 × Viking ale.",
                Station = "piece_MeadCauldron",
                Ingredients = Make.Use(("KM_Malt", 4), ("KM_Hops", 2), ("KM_JuniperBerries", 1), ("KM_Yarrow", 1))
            },
            // ---- baked goods ----
            new()
            {
                Id = "KM_RyeDough", CloneFrom = "BreadDough", Tint = Make.Rgb(0.85f, 0.78f, 0.7f),
                NameEn = "Caraway rye dough", DescEn = "Rye dough with caraway. Bake it in a clay or stone oven.",
                Station = "piece_preptable", Amount = 2,
                Ingredients = Make.Use(("KM_RyeFlour", 3), ("KM_Caraway", 1))
            },
            new()
            {
                Id = "KM_KnackebrodDough", CloneFrom = "Raspberry", NameEn = "Crispbread dough",
                Model = Make.Dough("B8A88A", "D8CCB0"),
                DescEn = "Rye flour, linseed, hemp seeds and caraway, rolled thin with a hole in the middle. Bake it in a clay or stone oven.",
                Station = "piece_preptable", Amount = 2,
                Ingredients = Make.Use(("KM_RyeFlour", 2), ("KM_LinseedMeal", 1), ("KM_HempSeeds", 1), ("KM_Caraway", 1))
            },
            new()
            {
                Id = "KM_TunnbrodDough", CloneFrom = "Raspberry", NameEn = "Thin bread dough",
                Model = Make.Dough("E0D4B8", "F2EEE4"),
                DescEn = "Barley flour, linseed and lard, rolled out paper-thin. Bake it in a clay or stone oven.",
                Station = "piece_preptable", Amount = 2,
                Ingredients = Make.Use(("BarleyFlour", 3), ("KM_LinseedMeal", 1), ("KM_Lard", 1))
            },
            new()
            {
                Id = "KM_PlumCakeUnbaked", CloneFrom = "Raspberry", NameEn = "Unbaked prune cake",
                Model = Make.Dough("C8A88A", "F0E8D8"),
                DescEn = "Rye flour, eggs, honey and prunes. Bake it in a clay or stone oven.",
                Station = "piece_preptable",
                Ingredients = Make.Use(("KM_RyeFlour", 2), ("KM_Prunes", 2), ("ChickenEgg", 1), ("Honey", 1))
            },
            // uncooked: baked in the stone oven
            new()
            {
                Id = "KM_PeaBaconPieUncooked", CloneFrom = "LoxPieUncooked", Tint = Make.Rgb(0.85f, 1f, 0.75f),
                NameEn = "Uncooked pea and bacon pie", DescEn = "Peas and bacon in rye crust. Bake it in the stone oven.",
                Station = "piece_preptable",
                Ingredients = Make.Use(("KM_Peas", 3), ("KM_Bacon", 1), ("KM_RyeFlour", 2))
            },
            new()
            {
                Id = "KM_MugwortChickenUncooked", CloneFrom = "HoneyGlazedChickenUncooked",
                Tint = Make.Rgb(0.9f, 1f, 0.85f), NameEn = "Uncooked mugwort chicken",
                DescEn = "A chicken stuffed with mugwort and crab apple. Roast it in the stone oven.",
                Station = "piece_preptable",
                Ingredients = Make.Use(("ChickenMeat", 1), ("KM_Mugwort", 2), ("KM_CrabApple", 1))
            },
            // ---- baked ----
            new() { Id = "KM_RyeBread", CloneFrom = "Bread", Tint = Make.Rgb(0.7f, 0.6f, 0.5f),
                NameEn = "Caraway rye bread", DescEn = "Dark, sour rye bread with caraway. It keeps for days.",
                Food = Make.Food(24, 68, 2f, 35), CookFrom = "KM_RyeDough", CookStation = "KM_piece_ClayOven", CookSeconds = 50f },
            // wikipedia: "knäckebröd" – thin, crisp, hole in the middle, keeps for a year.
            new()
            {
                Id = "KM_Knackebrod", CloneFrom = "Raspberry", NameEn = "Knäckebröd",
                Model = Make.Flatbread("B8946A", "6A4A2A"),
                DescEn = "Crispbread with a hole in the middle, so it can hang on a pole under the roof. It keeps for a year.",
                Food = Make.Food(20, 56, 2f, 60),
                CookFrom = "KM_KnackebrodDough", CookStation = "KM_piece_ClayOven", CookSeconds = 40f
            },
            // wikipedia: "Tunnbröd"
            new()
            {
                Id = "KM_Tunnbrod", CloneFrom = "Raspberry", NameEn = "Tunnbröd",
                Model = Make.Flatbread("E8DCC0", "A07A4A"),
                DescEn = "Soft thin bread from the north. Roll something up in it.",
                Food = Make.Food(22, 60, 2f, 40),
                CookFrom = "KM_TunnbrodDough", CookStation = "KM_piece_ClayOven", CookSeconds = 30f
            },
            new() { Id = "KM_PlumCake", CloneFrom = "VikingCupcake", Tint = Make.Rgb(0.75f, 0.6f, 0.75f),
                NameEn = "Prune cake", DescEn = "A dense, sticky rye cake full of prunes.",
                Food = Make.Food(26, 84, 3f), CookFrom = "KM_PlumCakeUnbaked", CookStation = "KM_piece_ClayOven", CookSeconds = 45f },
            new()
            {
                Id = "KM_Waffles", CloneFrom = "Raspberry", NameEn = "Våfflor",
                Model = Make.Flatbread("E8B860", "B07830"),
                DescEn = "Crisp golden waffles from the oven.", Food = Make.Food(24, 72, 2f),
                CookFrom = "KM_WaffleBatter", CookStation = "KM_piece_ClayOven", CookSeconds = 25f
            },
            new()
            {
                Id = "KM_WafflesCloudberry", CloneFrom = "Raspberry", NameEn = "Våfflor med hjortronsylt",
                Model = Make.Flatbread("E8B860", "F09030"),
                DescEn = "Waffles with cloudberry jam. On Waffle Day the whole longhouse queues for them.",
                Food = Make.Food(28, 90, 3f), Station = "piece_preptable", Amount = 2,
                Ingredients = Make.Use(("KM_Waffles", 2), ("KM_CloudberryJam", 1))
            },
            new()
            {
                Id = "KM_RoastedPeas", CloneFrom = "Raspberry", NameEn = "Gråärter",
                Model = Make.Pile("7A7A4A", 1.3f),
                DescEn = "Peas roasted dry in the oven. A handful in the pocket keeps you going for a long time.",
                Food = Make.Food(16, 40, 1f, 40),
                CookFrom = "KM_Peas", CookStation = "KM_piece_ClayOven", CookSeconds = 25f
            },
            new() { Id = "KM_VikingAle", CloneFrom = "MeadTasty", Model = Make.Horn("A06A2A"), NameEn = "Viking ale", Drink = true,
                DescEn = "Brown ale with hops, juniper and yarrow, drunk from the horn. +5 % damage and −10 % attack stamina for 10 minutes.",
                Buff = "KM_SE_AleCourage", FermentFrom = "KM_AleBase", FermentAmount = 6 },
            // ---- cooked (cauldron/pan) ----
            new()
            {
                Id = "KM_ThorsPeaSoup", CloneFrom = "CarrotSoup",
                Tint = Make.Rgb(0.85f, 1f, 0.4f), NameEn = "Thor's ärtsoppa",
                DescEn = "Thick pea soup with pork and onion, eaten on Thor's day. +50 carry weight for 30 minutes – twice that if you eat it on a Thursday.",
                Food = Make.Food(44, 44, 3f, 30), Buff = "KM_SE_ThorsStrength",
                Station = "piece_cauldron", StationLevel = 4,
                Ingredients = Make.Use(("KM_Peas", 4), ("RawMeat", 1), ("Onion", 1))
            },
            new()
            {
                Id = "KM_PlumButterBread", CloneFrom = "Bread",
                Tint = Make.Rgb(0.75f, 0.55f, 0.6f), NameEn = "Rye bread with plum butter",
                DescEn = "Thick slices of rye bread with dark plum butter. Lasts all day.",
                Food = Make.Food(28, 76, 3f, 45), Station = "piece_preptable",
                Ingredients = Make.Use(("KM_RyeBread", 1), ("KM_PlumButter", 1))
            },
            new()
            {
                Id = "KM_PeaBaconPie", CloneFrom = "LoxPie", Tint = Make.Rgb(0.9f, 1f, 0.8f),
                NameEn = "Pea and bacon pie", DescEn = "A golden pie full of peas and bacon from the stone oven.",
                Food = Make.Food(82, 26, 4f), CookFrom = "KM_PeaBaconPieUncooked", CookStation = "piece_oven", CookSeconds = 50f
            },
            new()
            {
                Id = "KM_MugwortChicken", CloneFrom = "HoneyGlazedChicken", Tint = Make.Rgb(0.9f, 1f, 0.85f),
                NameEn = "Mugwort-stuffed chicken",
                DescEn = "Chicken roasted in the stone oven with a stuffing of mugwort and crab apple, as the old cooks did it.",
                Food = Make.Food(80, 28, 5f), CookFrom = "KM_MugwortChickenUncooked", CookStation = "piece_oven", CookSeconds = 50f
            },
            new()
            {
                Id = "KM_LoxTongueRoast", CloneFrom = "Raspberry", NameEn = "Roasted lox tongue",
                Weight = 1f, StackSize = 20,
                Model = Make.Model("tongue", 1.5f, ("meat", "7A3A2A")), DescEn = "Slow-roasted lox tongue. Tender as butter.",
                Food = Make.Food(78, 24, 5f, 20), CookFrom = "KM_LoxTongue",
                CookStation = "piece_cookingstation_iron", CookSeconds = 40f
            },
            new()
            {
                Id = "KM_LoxHoneyMustard", CloneFrom = "CookedLoxMeat", Tint = Make.Rgb(1f, 0.95f, 0.6f),
                NameEn = "Lox in honey mustard", DescEn = "Roast lox turned in hot honey mustard.",
                Food = Make.Food(76, 26, 4f), Station = "KM_piece_HunterCauldron", StationLevel = 4,
                Ingredients = Make.Use(("CookedLoxMeat", 1), ("KM_HoneyMustard", 1))
            },
            // wikipedia: "pölsa"
            new() { Id = "KM_Polsa", CloneFrom = "MinceMeatSauce", Tint = Make.Rgb(0.85f, 0.7f, 0.6f),
                NameEn = "Pölsa", DescEn = "Old farm hash of liver, entrails, barley and onion, served with pickled beets and sour turnips. Nothing goes to waste.",
                Food = Make.Food(70, 40, 5f, 40), Station = "KM_piece_HunterCauldron", StationLevel = 4,
                Ingredients = Make.Use(("KM_DeerLiver", 1), ("Entrails", 2), ("KM_BarleyGroats", 2), ("KM_PickledBeets", 1), ("KM_SourTurnips", 1)) },
            // wikipedia: "tunnbrödsrulle"
            new() { Id = "KM_Tunnbrodsrulle", CloneFrom = "FishWraps", Tint = Make.Rgb(1f, 0.9f, 0.8f),
                NameEn = "Tunnbrödsrulle", DescEn = "Thin bread rolled around sausage and root mash. Some say it was invented by a very hungry skald.",
                Food = Make.Food(54, 54, 4f, 35), Station = "piece_preptable", Amount = 2,
                Ingredients = Make.Use(("KM_Tunnbrod", 1), ("Sausages", 1), ("KM_Rotmos", 1)) },
            new() { Id = "KM_PlumPorridge", CloneFrom = "OatmealLingonberryJam", Tint = Make.Rgb(0.8f, 0.65f, 0.9f),
                NameEn = "Plum and rye porridge", DescEn = "Rye porridge with wild plums and honey.",
                Food = Make.Food(26, 68, 2f, 40), Station = "KM_piece_HarvestCauldron", StationLevel = 4,
                Ingredients = Make.Use(("KM_RyeFlour", 2), ("KM_WildPlums", 2), ("Honey", 1)) },
            new() { Id = "KM_SloeChicken", CloneFrom = "HoneyGlazedChicken", Tint = Make.Rgb(0.75f, 0.55f, 0.75f),
                NameEn = "Chicken braised in sloe syrup", DescEn = "Chicken lacquered in a pot of dark sloe syrup.",
                Food = Make.Food(68, 44, 5f, 30), Station = "KM_piece_HunterCauldron", StationLevel = 4,
                Ingredients = Make.Use(("ChickenMeat", 1), ("KM_SloeSyrup", 1)) },
            new() { Id = "KM_HempGraut", CloneFrom = "YggdrasilPorridge", Tint = Make.Rgb(0.9f, 0.9f, 0.8f),
                NameEn = "Hemp seed graut", DescEn = "Barley graut with hemp seeds and lard.",
                Food = Make.Food(28, 80, 3f, 30), Station = "KM_piece_HarvestCauldron", StationLevel = 4,
                Ingredients = Make.Use(("KM_HempSeeds", 3), ("KM_BarleyGroats", 2), ("KM_Lard", 1)) }
        ],
        // ---- plains plants ----
        Plants =
        [
            // vilda ärter: dandelion as the shape source
            new()
            {
                // Item and Amount tie the plant to KM_Peas, two per pick. A RespawnMinutes of 300
                // is shared by every plant in this list, half the plum tree's 600. Make.Forest is
                // applied to the Make.Spawn result in seven of the eight plant entries, while wild
                // beets pass Make.Spawn alone. Beets and mugwort give no Amount, so they keep
                // whatever value the plant type starts with. The sloe bush is the only plant here
                // with pouch fields: its PouchBiomes lists three biomes while its Spawn names only
                // the Plains.
                Id = "KM_Pickable_WildPeas", CloneFrom = "Pickable_Dandelion", Item = "KM_Peas", Amount = 2,
                RespawnMinutes = 300, Model = Make.Model("herb_plant", 1f, ("leaf", "7FB050"), ("stem", "5A8A3A")),
                Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Plains, 0.5f, 2, 4, 3f, 0f, 2f, 50f, 25f), 1f, 1.3f)
            },
            // råg: grows on the Plains
            new() { Id = "KM_Pickable_WildRye", CloneFrom = "Pickable_Barley_Wild",
                Tint = Make.Rgb(0.85f, 0.8f, 0.7f), Item = "KM_Rye", Amount = 2, RespawnMinutes = 300,
                Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Plains, 0.5f, 4, 7, 4f, 0f, 2f, 60f, 20f), 1.1f, 5f) },
            // wild beets on the Plains too
            new()
            {
                Id = "KM_Pickable_WildBeets", CloneFrom = "Pickable_Dandelion", Item = "KM_Beets",
                RespawnMinutes = 300, Model = Make.Model("herb_plant", 1f, ("leaf", "4E7A2E"), ("stem", "8A2A4A")),
                Spawn = Make.Spawn(Heightmap.Biome.Plains, 0.5f, 2, 3, 3f, 0f, 0.5f, 6f, 25f)
            },
            // kummin & senapsfrö: plains herbs
            new()
            {
                Id = "KM_Pickable_Caraway", CloneFrom = "Pickable_Dandelion", Item = "KM_Caraway", Amount = 2,
                RespawnMinutes = 300, Model = Make.Model("flower_plant", 1f, ("stem", "5A7A3A"), ("flower", "F2EEE0"), ("leaf", "6A9A4A")),
                Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Plains, 0.5f, 2, 4, 3f, 0f, 2f, 40f, 25f), 1.05f, 5f)
            },
            new()
            {
                Id = "KM_Pickable_Mustard", CloneFrom = "Pickable_Dandelion", Item = "KM_MustardSeeds", Amount = 2,
                RespawnMinutes = 300, Model = Make.Model("flower_plant", 1.1f, ("stem", "5A7A3A"), ("flower", "E8C820"), ("leaf", "6A9A4A")),
                Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Plains, 0.45f, 4, 7, 4f, 0f, 2f, 50f, 20f), 1.15f, 5f)
            },
            // slåntörne (perennial): raspberry-bush clone
            new()
            {
                Id = "KM_SloeBush", CloneFrom = "RaspberryBush", Item = "KM_Sloes", Amount = 2,
                RespawnMinutes = 300, Tint = Make.Rgb(0.7f, 0.8f, 0.6f),
                FruitModel = Make.Model("berry_handful", 1.3f, ("berry", "2A2A55")),
                Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Plains, 0.5f, 2, 4, 4f, 0f, 2f, 50f, 30f), 1f, 1.2f),
                PouchCost = 3, PouchNameEn = "Blackthorn",
                PouchBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains
            },
            // hampa: Plains wild
            new() { Id = "KM_Pickable_Hemp", CloneFrom = "Pickable_Dandelion", Item = "KM_HempSeeds", Amount = 2,
                RespawnMinutes = 300, Model = Make.Model("flower_plant", 1.5f, ("stem", "5A7A3A"), ("flower", "8A9A5A"), ("leaf", "5C8F3A")),
                Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Plains, 0.5f, 2, 4, 3f, 0f, 1f, 12f, 20f), 1f, 5f) },
            // gråbo
            new()
            {
                Id = "KM_Pickable_Mugwort", CloneFrom = "Pickable_Dandelion", Item = "KM_Mugwort",
                RespawnMinutes = 300, Model = Make.Model("herb_plant", 1.1f, ("leaf", "9AA88A"), ("stem", "5A6A4A")),
                Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Plains, 0.5f, 1, 3, 3f, 0f, 1f, 40f, 30f), 1f, 1.3f)
            }
        ],
        // ---- the field ----
        Crops =
        [
            new() { Id = "KM_Sapling_Peas", CloneFrom = "sapling_carrot", Seed = "KM_Peas",
                GrownId = "KM_Pickable_Peas_Grown", GrownCloneFrom = "Pickable_Kale",
                Yield = 3, Tint = Make.Rgb(0.8f, 1f, 0.6f),
                Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                NameEn = "Peas", DescEn = "Plant peas. Grow in the Meadows, Black Forest and Plains. Yields 3." },
            new() { Id = "KM_Sapling_Rye", CloneFrom = "sapling_barley", Seed = "KM_Rye",
                GrownId = "KM_Pickable_Rye_Grown", GrownCloneFrom = "Pickable_Barley",
                Yield = 2, Tint = Make.Rgb(0.85f, 0.8f, 0.7f), Biomes = Heightmap.Biome.Plains,
                NameEn = "Rye", DescEn = "Plant rye. Grows on the Plains. Yields 2." },
            new() { Id = "KM_Sapling_Beets", CloneFrom = "sapling_turnip", Seed = "KM_Beets",
                GrownId = "KM_Pickable_Beets_Grown", GrownCloneFrom = "Pickable_Turnip",
                Yield = 2, Tint = Make.Rgb(0.8f, 0.5f, 0.6f),
                Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                NameEn = "Beetroot", DescEn = "Plant beetroot. Grows in the Meadows, Black Forest and Plains. Yields 2." }
        ],
        // ---- plommonträd ----
        Trees =
        [
            // planting a sapling through the seed pouch grows a real tree
            new()
            {
                // The wild tree spawns only on the Plains, yet SaplingBiomes lists Meadows, Black
                // Forest and Plains. A planted sapling is therefore listed for more biomes than
                // the wild range, the same split the pea and beet crops show against their
                // Plains-only wild plants. Fruit and Amount link to KM_WildPlums at 3 per pick. A
                // RespawnMinutes of 600 is twice that of each plant above. Wild plums then become
                // prunes in the clay oven, plum butter in the cauldron and porridge in the harvest
                // cauldron, and the prunes also go into the prune cake.
                Id = "KM_PlumTree", CloneFrom = "Beech_small2", NameEn = "Wild plum tree",
                Fruit = "KM_WildPlums", Amount = 3,
                FruitModel = Make.Model("plum", 2f, ("skin", "4B2A5E"), ("stem", "5A3A1E")), FruitCount = 16,
                RespawnMinutes = 600,
                LeafTint = Make.Rgb(0.95f, 1f, 0.85f),
                Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Plains, 0.6f, 1, 2, 8f, 0f, 2f, 40f, 20f), 1f, 1.25f),
                SaplingId = "KM_Sapling_Plum", SaplingNameEn = "Wild plum tree",
                SaplingDescEn = "Plant a wild plum with the seed pouch. Grows into a plum tree in the Meadows, Black Forest and Plains.",
                SaplingBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains
            }
        ],
        Drops = [new() { Creature = "Lox", Item = "KM_LoxTongue", Chance = 0.15f }],
        // ---- biome feast ----
        Feasts =
        [
            // feast: autumn blót with everything the Plains grew
            new()
            {
                // One feast takes six kinds of dish and nine units in all (2 + 1 + 1 + 2 + 2 + 1),
                // so it sits at the end of several chains. The two ales come from one KM_AleBase,
                // since FermentAmount 6 turns one base into six horns and leaves four over. The
                // two rye breads start as rye milled into flour (MillFrom) and a dough craft that
                // makes 2 per batch. The prune cake needs plums dried into prunes first. Unlike
                // the dishes, no Station or Amount is set here.
                Id = "KM_FeastHarvest", CloneFrom = "FeastPlains",
                NameEn = "Harvest blót feast", Tint = Make.Rgb(1f, 0.92f, 0.8f),
                DescEn = "The autumn blót: rye bread, pea pie, prune cake, roasted peas, cloudberry jam and ale for the whole hall. Place it with the serving tray – everyone learns faster.",
                Food = Make.Food(60, 60, 4f, 50), Buff = "KM_SE_BlotBlessing",
                Ingredients = Make.Use(
                    ("KM_RyeBread", 2), ("KM_PeaBaconPie", 1), ("KM_PlumCake", 1), ("KM_RoastedPeas", 2),
                    ("KM_VikingAle", 2), ("KM_CloudberryJam", 1))
            }
        ]
    };
}
