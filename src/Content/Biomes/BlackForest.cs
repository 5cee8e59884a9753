/*
 * Declares the Black Forest content as one static data object: two status-effect buffs, gathered
 * and cooked items, wild plants, a replantable crop, two fruit trees, a bear drop and a feast. The
 * only code is the lambdas handed to Make.Buff and the whitebeam's LeafPaint and BarkPaint, and
 * none of them is invoked in this file. Entries link to each other only through string ids, so a
 * plant's Item, a Make.Use tuple, a CookFrom source or a Buff name must match an Id exactly.
 * Produce flows from spawns and drops through station recipes and cook steps into dishes, several
 * of which feed the KM_FeastHunter feast.
 */
using Jotunn.Managers;
using UnityEngine;
using static Heightmap;
using static Skills.SkillType;

namespace Elvatec.Content.Biomes {
  // Berries, mushrooms, the hunter's fry-up, and the FEAST of FOREST –
  // kalops, venison in svampsås, smoked venison and liver pâté on bark bread.
  internal static class BlackForest {
    /// <summary>
    /// Set comes from a static field initializer, so it is built once, before its first read, and
    /// every later read gets the same instance. readonly only stops the field being reassigned; the
    /// arrays and their entries can still be changed. Items with Station and Ingredients are
    /// crafted, and items with CookFrom are cooked from the named item at CookStation. The rest
    /// appear as an Item, Fruit or drop Item below. One chain: KM_Pickable_PineBark gives
    /// KM_PineBark, which becomes KM_BarkFlour, then KM_BarkBreadDough, which bakes in
    /// KM_piece_ClayOven into KM_BarkBread, then goes into KM_PateSmorgas, a feast ingredient.
    /// </summary>
    public static readonly ContentSet Set = new() {
      Name = "Black Forest",
      Buffs = new[] {
        Make.Buff("KM_SE_ForestBreath", "Forest breath",
          "Spruce tea clears the head and quiets the steps. −30 % sneaking stamina.", 10f, "KM_SpruceTea", "km_sneak", se => {
            // The lambda receives the status effect that Make.Buff builds for KM_SE_ForestBreath,
            // and KM_SpruceTea names that effect in its Buff field. The buff text states this
            // value as −30 % sneaking stamina, so a sneak cost of 10 stamina is meant to drop to
            // 7. The number here, the "−30 %" in this buff's text and the one in the tea's DescEn
            // are three separate literals. Editing one does not update the others.
            se.m_sneakStaminaUseModifier = -0.30f;
          }),
        Make.Buff("KM_SE_HuntersTable", "Hunter's table",
          "Fed by the hunt, ready for the next. Sneak +10, bows +10.", 50f, "KM_FeastHunter_Material", null, se => {
            // This is the first skill slot. m_skillLevel picks the skill and m_skillLevelModifier
            // on the next line gives its bonus. Sneak is the bare enum name supplied by the using
            // static Skills.SkillType import, so it needs no prefix. The KM_FeastHunter feast
            // refers to this effect by its Id "KM_SE_HuntersTable" in its Buff field, so renaming
            // the Id means renaming that reference as well.
            se.m_skillLevel = Sneak;
            // This gives a flat +10 to the Sneak skill level, the figure quoted as "Sneak +10" in
            // this buff's text and again as "sneak +10" in the feast's DescEn. Those strings are
            // literals that read nothing from this field, so they have to be edited by hand if the
            // value changes.
            se.m_skillLevelModifier = 10f;
            // The second skill slot is set up the same way as the first: m_skillLevel2 names Bows
            // and the next line gives its bonus. The skill and its modifier belong together. If
            // only the skill is set, the modifier keeps whatever value the effect object already
            // held when Make.Buff passed it in.
            se.m_skillLevel2 = Bows;
            // This gives +10 to Bows, the second figure in "Sneak +10, bows +10". The same number
            // is repeated in the feast description, which is also a fixed string.
            se.m_skillLevelModifier2 = 10f;
          }),
      },
      Items = new[] {
        // ── Wild forest produce ────────────────────────────────────────────────
        new ItemDef { Id = "KM_JuniperBerries", CloneFrom = "Raspberry", NameEn = "Juniper berries",
          Model = Make.Model("berry_sprig", 1.4f, ("berry", "3A4A70"), ("stem", "6B4A2A"), ("leaf", "3E5E3A")),
          DescEn = "Bitter blue juniper berries from the bushes of the Black Forest. A pinch makes game meat sing." },

        new ItemDef { Id = "KM_WildCherries", CloneFrom = "Raspberry", NameEn = "Wild cherries",
          Model = Make.Model("cherries", 1.5f, ("skin", "7A0F1A"), ("stem", "4E6B2A"), ("leaf", "4E7A2E")),
          DescEn = "Small, dark and sour-sweet. Wild cherry trees grow in the Black Forest – plant one with the seed pouch.",
          Food = Make.Food(9f, 24f, 1f, 15f) },

        new ItemDef { Id = "KM_WhitebeamBerries", CloneFrom = "Raspberry", NameEn = "Whitebeam berries",
          Model = Make.Model("berry_umbel", 1.4f, ("berry", "EFE7D6"), ("stem", "C9C4BA")),
          DescEn = "Pale, mealy berries of the vitoxel, the whitebeam with silver leaves. Sweet once the frost has touched them. Plant one with the seed pouch.",
          Food = Make.Food(10f, 26f, 1f, 15f) },

        new ItemDef { Id = "KM_Cep", CloneFrom = "Raspberry", NameEn = "Cep",
          Model = Make.Model("mushroom_cep", 1.6f, ("cap", "7A4A26"), ("stem", "E6D6B0")),
          DescEn = "A fat, meaty cep from the forest floor. The king of mushrooms.",
          Food = Make.Food(12f, 18f, 1f, 15f) },

        new ItemDef { Id = "KM_Chanterelles", CloneFrom = "Raspberry", NameEn = "Chanterelles",
          Model = Make.Model("chanterelle", 1.6f, ("cap", "E8A23A")),
          DescEn = "Golden chanterelles. They smell faintly of apricots.",
          Food = Make.Food(8f, 24f, 1f, 15f) },

        new ItemDef { Id = "KM_FunnelChanterelles", CloneFrom = "Raspberry", NameEn = "Funnel chanterelles",
          Model = Make.Model("chanterelle", 1.5f, ("cap", "6A5A48")),
          DescEn = "Trattkantareller: grey-brown autumn chanterelles from mossy spruce woods. They make the best gravy.",
          Food = Make.Food(8f, 20f, 1f, 15f) },

        new ItemDef { Id = "KM_BearFat", CloneFrom = "Raspberry", NameEn = "Bear fat", Weight = 0.5f, StackSize = 30,
          Model = Make.Model("fat_chunk", 1.3f, ("fat", "F0DFB0")),
          DescEn = "Thick yellow bear fat. Hunters swore it keeps the cold out of the bones." },

        new ItemDef { Id = "KM_Hops", CloneFrom = "Raspberry", NameEn = "Hops",
          Model = Make.Model("flower_bunch", 1.4f, ("stem", "4E7A2E"), ("flower", "B8D27A"), ("leaf", "5C8F3A")),
          DescEn = "Wild hop cones from the forest edge. Bitter – and the soul of a good ale." },

        new ItemDef { Id = "KM_WildParsnip", CloneFrom = "Raspberry", NameEn = "Wild parsnip",
          Model = Make.Model("root", 1.5f, ("root", "E8DCB5"), ("leaf", "5C8F3A")),
          DescEn = "A sweet, pale root from forest clearings. Can be replanted with the cultivator.",
          Food = Make.Food(8f, 26f, 1f, 15f) },

        new ItemDef { Id = "KM_WildStrawberries", CloneFrom = "Raspberry", NameEn = "Wild strawberries",
          Model = Make.Model("berry_handful", 1.3f, ("berry", "C81E28")),
          DescEn = "Tiny wild strawberries from the forest floor. Worth every bent back.",
          Food = Make.Food(6f, 22f, 1f, 10f) },

        new ItemDef { Id = "KM_SpruceTips", CloneFrom = "Raspberry", NameEn = "Spruce tips",
          Model = Make.Model("herb_bundle", 1.4f, ("leaf", "7FC24A"), ("stem", "5A7A3A"), ("twine", "B59A6A")),
          DescEn = "Fresh, soft spruce tips. Sour and resinous." },

        new ItemDef { Id = "KM_PineBark", CloneFrom = "Raspberry", NameEn = "Pine bark", Weight = 0.3f,
          Model = Make.Model("bark", 1.4f, ("bark", "5A4030"), ("inner", "D8B98A")),
          DescEn = "Loose bark on the trunks of pines and firs – look at chest height. In hungry years its soft inner layer was ground into flour." },

        // ── Provisions ─────────────────────────────────────────────────────────
        new ItemDef { Id = "KM_JuniperRub", CloneFrom = "Raspberry", NameEn = "Juniper rub",
          Model = Make.Pile("3A3050", 1.4f), Station = "KM_piece_Quern", Amount = 2,
          Ingredients = Make.Use(("KM_JuniperBerries", 3), ("KM_WildLeek", 1)),
          DescEn = "Juniper berries and wild leek, crushed on the quern. Rub it into game meat." },

        new ItemDef { Id = "KM_JuniperSalt", CloneFrom = "Raspberry", NameEn = "Juniper salt",
          Model = Make.Pile("C8C8D8", 1.3f), Station = "KM_piece_Quern", Amount = 2,
          Ingredients = Make.Use(("KM_SeaSalt", 1), ("KM_JuniperBerries", 2)),
          DescEn = "Leviathan salt ground with juniper berries on the quern. For curing game." },

        new ItemDef {
          Id = "KM_CuredVenisonRaw", CloneFrom = "DeerMeat", Tint = Make.Rgb(0.8f, 0.6f, 0.6f),
          NameEn = "Cured venison", Station = "piece_preptable", Amount = 2,
          Ingredients = Make.Use(("DeerMeat", 2), ("KM_JuniperSalt", 1)),
          DescEn = "Venison rubbed with juniper salt and left to cure. Smoke it over the fire or, better, in a smokehouse.",
        },
        new ItemDef {
          Id = "KM_SmokedVenison", CloneFrom = "CookedDeerMeat", Tint = Make.Rgb(0.6f, 0.45f, 0.4f),
          NameEn = "Smoked venison",
          Food = Make.Food(46f, 16f, 2f, 45f), CookFrom = "KM_CuredVenisonRaw",
          CookStation = "piece_cookingstation", CookSeconds = 40f,
          DescEn = "Juniper-cured venison, smoked dark over the fire or in the smokehouse. It keeps for weeks on the trail.",
        },

        new ItemDef {
          Id = "KM_BarkFlour", CloneFrom = "OatFlour", Tint = Make.Rgb(0.75f, 0.5f, 0.4f),
          NameEn = "Bark flour", Station = "KM_piece_Quern", Amount = 2,
          Ingredients = Make.Use(("KM_PineBark", 4)),
          DescEn = "The soft inner bark of pines, dried and ground on the quern. Hunger bread – but bread.",
        },
        new ItemDef {
          Id = "KM_SpruceSyrup", CloneFrom = "QueensJam", Tint = Make.Rgb(0.6f, 0.85f, 0.4f),
          NameEn = "Spruce tip syrup", Station = "piece_cauldron", Amount = 2,
          Ingredients = Make.Use(("KM_SpruceTips", 4), ("Honey", 1)),
          DescEn = "Sweet, resinous syrup from spruce tips and honey.",
        },
        new ItemDef {
          Id = "KM_CherryGlaze", CloneFrom = "QueensJam", Tint = Make.Rgb(0.7f, 0.25f, 0.3f),
          NameEn = "Cherry glaze", Station = "piece_cauldron", Amount = 2,
          Ingredients = Make.Use(("KM_WildCherries", 4), ("Honey", 1)),
          DescEn = "Thick, dark cherry glaze for roasts.",
        },
        new ItemDef {
          Id = "KM_WhitebeamJelly", CloneFrom = "QueensJam", Tint = Make.Rgb(1f, 0.92f, 0.78f),
          NameEn = "Oxelbärsgelé", Food = Make.Food(18f, 40f, 2f, 25f),
          Station = "KM_piece_HarvestCauldron", Amount = 2,
          Ingredients = Make.Use(("KM_WhitebeamBerries", 4), ("Honey", 1)),
          DescEn = "Pale whitebeam jelly, sweet and a little mealy – spread thick on flatbread.",
        },
        new ItemDef {
          Id = "KM_MushroomGravy", CloneFrom = "QueensJam", Paint = Make.PaintFlat("jamjar", Make.Hex("8A6A4A")),
          NameEn = "Svampsås", Station = "piece_cauldron", Amount = 2,
          Ingredients = Make.Use(("KM_FunnelChanterelles", 3), ("KM_BoneStock", 1)),
          DescEn = "Mushroom gravy of funnel chanterelles cooked down in bone stock. Pour it over anything that was once a deer.",
        },

        new ItemDef {
          Id = "KM_DriedCherries", CloneFrom = "Raspberry", NameEn = "Dried cherries",
          Model = Make.Model("cherries", 1.4f, ("skin", "3E0A12"), ("stem", "5A4A2A"), ("leaf", "5A5A30")),
          Food = Make.Food(8f, 26f, 1f, 40f), CookFrom = "KM_WildCherries",
          CookStation = "KM_piece_ClayOven", CookSeconds = 30f,
          DescEn = "Wild cherries dried on the rack or in the clay oven. Sweet and chewy, they keep all winter.",
        },
        new ItemDef {
          Id = "KM_DriedCeps", CloneFrom = "Raspberry", NameEn = "Dried ceps",
          Model = Make.Model("mushroom_cep", 1.4f, ("cap", "4E3018"), ("stem", "C8B48A")),
          CookFrom = "KM_Cep", CookStation = "KM_piece_ClayOven", CookSeconds = 30f,
          DescEn = "Ceps dried on the rack or in the clay oven. A handful in the pot tastes of the whole forest.",
        },
        new ItemDef {
          Id = "KM_RoastedParsnip", CloneFrom = "Raspberry", NameEn = "Roasted parsnip",
          Model = Make.Model("root", 1.5f, ("root", "C8A060"), ("leaf", "4A4A2A")),
          Food = Make.Food(12f, 32f, 1f, 20f), CookFrom = "KM_WildParsnip",
          CookStation = "KM_piece_ClayOven", CookSeconds = 25f,
          DescEn = "Wild parsnip roasted in the clay oven until the edges turn sweet and brown.",
        },

        new ItemDef {
          Id = "KM_BarkBreadDough", CloneFrom = "Raspberry",
          Model = Make.Dough("8A6A50", "C8B090"), NameEn = "Bark bread dough",
          Station = "piece_preptable", Amount = 2,
          Ingredients = Make.Use(("KM_BarkFlour", 2), ("KM_AcornFlour", 1), ("KM_Lard", 1)),
          DescEn = "Bark flour and acorn meal kneaded with lard. Bake it in a clay oven.",
        },
        new ItemDef {
          Id = "KM_SpruceCakeUnbaked", CloneFrom = "Raspberry",
          Model = Make.Dough("B8C890", "F2EEE4"), NameEn = "Unbaked spruce tip cake",
          Station = "piece_preptable", Amount = 2,
          Ingredients = Make.Use(("KM_GroundHazelnuts", 2), ("KM_SpruceSyrup", 1), ("KM_AcornFlour", 1)),
          DescEn = "Hazelnut meal, acorn meal and spruce syrup. Bake it in a clay oven.",
        },
        new ItemDef {
          Id = "KM_PateUnbaked", CloneFrom = "Raspberry",
          Model = Make.Dough("8A4A3E", "5A3028"), NameEn = "Unbaked liver pâté",
          Station = "piece_preptable", Amount = 2,
          Ingredients = Make.Use(("KM_DeerLiver", 2), ("KM_Lard", 1), ("KM_WildLeek", 1), ("KM_JuniperBerries", 1)),
          DescEn = "Deer liver minced with lard, wild leek and juniper, pressed into a form. Bake it in a clay oven.",
        },
        new ItemDef {
          Id = "KM_Leverpastej", CloneFrom = "BloodPudding", Tint = Make.Rgb(0.8f, 0.6f, 0.5f),
          NameEn = "Leverpastej", Food = Make.Food(40f, 24f, 3f, 30f),
          CookFrom = "KM_PateUnbaked", CookStation = "KM_piece_ClayOven", CookSeconds = 50f,
          DescEn = "Baked liver pâté. Spread thick on bread, it feeds a whole crew.",
        },
        new ItemDef {
          Id = "KM_BarkBread", CloneFrom = "Bread", Tint = Make.Rgb(0.7f, 0.55f, 0.45f),
          NameEn = "Barkbröd", Food = Make.Food(18f, 42f, 2f, 45f),
          CookFrom = "KM_BarkBreadDough", CookStation = "KM_piece_ClayOven", CookSeconds = 50f,
          DescEn = "Dense bread of bark and acorn meal from the clay oven. It got the north through many a hard winter.",
        },
        new ItemDef {
          Id = "KM_SpruceCake", CloneFrom = "VikingCupcake", Tint = Make.Rgb(0.8f, 1f, 0.75f),
          NameEn = "Spruce tip cake", Food = Make.Food(16f, 52f, 3f, 35f),
          CookFrom = "KM_SpruceCakeUnbaked", CookStation = "KM_piece_ClayOven", CookSeconds = 40f,
          DescEn = "A sticky little cake of hazelnut meal, acorn meal and spruce syrup, baked in the clay oven.",
        },
        new ItemDef {
          Id = "KM_PateSmorgas", CloneFrom = "Raspberry",
          Model = Make.Flatbread("6A4A36", "8A5A48"), NameEn = "Leverpastej on barkbröd",
          Food = Make.Food(40f, 38f, 3f, 35f),
          Station = "piece_preptable", Amount = 2,
          Ingredients = Make.Use(("KM_BarkBread", 1), ("KM_Leverpastej", 1), ("KM_Sorrel", 1)),
          DescEn = "Thick slices of bark bread under a thicker layer of liver pâté, with sour sorrel on top.",
        },

        new ItemDef {
          Id = "KM_JuniperVenison", CloneFrom = "CookedDeerMeat", Tint = Make.Rgb(0.8f, 0.75f, 0.85f),
          NameEn = "Juniper-braised venison", Food = Make.Food(48f, 16f, 3f, 30f),
          Station = "KM_piece_HunterCauldron",
          Ingredients = Make.Use(("CookedDeerMeat", 1), ("KM_JuniperRub", 1)),
          DescEn = "Venison rubbed with juniper and braised in the pot. Hunters' food.",
        },
        new ItemDef {
          Id = "KM_VenisonGravy", CloneFrom = "DeerStew", Tint = Make.Rgb(0.85f, 0.75f, 0.6f),
          NameEn = "Venison in svampsås", Food = Make.Food(44f, 24f, 3f, 30f),
          Station = "KM_piece_HunterCauldron",
          Ingredients = Make.Use(("CookedDeerMeat", 1), ("KM_MushroomGravy", 1)),
          DescEn = "Tender venison simmered in funnel chanterelle gravy.",
        },
        new ItemDef {
          Id = "KM_Kalops", CloneFrom = "DeerStew", Tint = Make.Rgb(0.8f, 0.65f, 0.55f),
          NameEn = "Kalops", Food = Make.Food(46f, 16f, 3f, 40f),
          Station = "KM_piece_HunterCauldron",
          Ingredients = Make.Use(("RawMeat", 2), ("KM_JuniperBerries", 2), ("KM_WildLeek", 1), ("KM_DriedCeps", 1)),
          DescEn = "A slow stew of boar, juniper, wild leek and dried ceps. The longer it simmers, the better.",
        },
        new ItemDef {
          Id = "KM_BearJuniperStew", CloneFrom = "FierySvinstew", Tint = Make.Rgb(0.85f, 0.75f, 0.65f),
          NameEn = "Bear and juniper stew", Food = Make.Food(50f, 18f, 4f, 25f),
          Station = "KM_piece_HunterCauldron",
          Ingredients = Make.Use(("BjornMeat", 1), ("KM_JuniperBerries", 2), ("KM_WildParsnip", 1)),
          DescEn = "Dark bear meat stewed with juniper and wild parsnip.",
        },
        new ItemDef {
          Id = "KM_CepSoup", CloneFrom = "TurnipStew", Tint = Make.Rgb(0.9f, 0.75f, 0.55f),
          NameEn = "Svampsoppa", Food = Make.Food(28f, 36f, 3f, 30f),
          Station = "piece_cauldron",
          Ingredients = Make.Use(("KM_Cep", 2), ("KM_DriedCeps", 1), ("KM_Lard", 1), ("KM_WildLeek", 1)),
          DescEn = "Thick cep soup with dried ceps, cooked in lard with wild leek.",
        },
        new ItemDef {
          Id = "KM_ChanterelleFry", CloneFrom = "SpicyMarmalade", Tint = Make.Rgb(1f, 0.95f, 0.8f),
          NameEn = "Chanterelles fried in lard", Food = Make.Food(18f, 44f, 2f, 25f),
          Station = "KM_piece_HarvestCauldron",
          Ingredients = Make.Use(("KM_Chanterelles", 4), ("KM_Lard", 1)),
          DescEn = "Golden chanterelles sizzled in lard. Simple and perfect.",
        },
        new ItemDef {
          Id = "KM_PickledChanterelles", CloneFrom = "QueensJam", Tint = Make.Rgb(1f, 0.85f, 0.45f),
          NameEn = "Pickled chanterelles", Food = Make.Food(14f, 40f, 2f, 50f),
          Station = "KM_piece_HarvestCauldron", Amount = 2,
          Ingredients = Make.Use(("KM_Chanterelles", 4), ("KM_CiderVinegar", 1), ("KM_Dill", 1)),
          DescEn = "Chanterelles in cider vinegar with dill. A taste of autumn in the dead of winter.",
        },
        new ItemDef {
          Id = "KM_ParsnipMash", CloneFrom = "YggdrasilPorridge", Tint = Make.Rgb(1f, 0.95f, 0.75f),
          NameEn = "Parsnip mash with bacon", Food = Make.Food(32f, 32f, 3f, 25f),
          Station = "piece_cauldron",
          Ingredients = Make.Use(("KM_WildParsnip", 3), ("KM_Bacon", 1)),
          DescEn = "Sweet parsnip mash with crispy bacon.",
        },
        new ItemDef {
          Id = "KM_CherryGlazedBoar", CloneFrom = "CookedMeat", NameEn = "Boar braised in cherry glaze",
          Paint = Make.PaintKeep("Meat_Cooked", Make.Rgb(0.45f, 0.15f, 0.15f)),
          Food = Make.Food(38f, 22f, 3f, 30f),
          Station = "KM_piece_HunterCauldron",
          Ingredients = Make.Use(("CookedMeat", 1), ("KM_CherryGlaze", 1)),
          DescEn = "Roast boar turned in a pot of sticky wild cherry glaze.",
        },
        new ItemDef {
          Id = "KM_HoneyedStrawberries", CloneFrom = "Salad", Tint = Make.Rgb(1f, 0.6f, 0.6f),
          NameEn = "Honeyed wild strawberries", Food = Make.Food(10f, 52f, 2f, 15f),
          Station = "KM_piece_HarvestCauldron",
          Ingredients = Make.Use(("KM_WildStrawberries", 5), ("Honey", 1)),
          DescEn = "Wild strawberries warmed in honey. Pure summer.",
        },
        new ItemDef {
          Id = "KM_TrailMix", CloneFrom = "Raspberry", Model = Make.Pile("8A5A3A", 1.4f),
          NameEn = "Wanderer's trail mix", Food = Make.Food(18f, 36f, 1f, 60f),
          Station = "piece_preptable", Amount = 3,
          Ingredients = Make.Use(("KM_ToastedHazelnuts", 2), ("KM_DriedCherries", 2), ("KM_WildStrawberries", 2)),
          DescEn = "Toasted hazelnuts, dried cherries and wild strawberries in a leather bag. For long roads.",
        },
        new ItemDef {
          Id = "KM_HunterFryUp", CloneFrom = "MeatPlatter", Tint = Make.Rgb(0.9f, 0.8f, 0.65f),
          NameEn = "Hunter's fry-up", Food = Make.Food(48f, 26f, 3f, 20f),
          Station = "KM_piece_HunterCauldron",
          Ingredients = Make.Use(("CookedDeerMeat", 1), ("KM_Cep", 2), ("KM_BearFat", 1)),
          DescEn = "Venison and ceps fried in bear fat.",
        },

        new ItemDef {
          Id = "KM_SpruceTea", CloneFrom = "MeadTasty", Model = Make.Kuksa("A8C860"), NameEn = "Spruce tip tea", Drink = true,
          Station = "piece_cauldron",
          Ingredients = Make.Use(("KM_SpruceTips", 3), ("Honey", 1)),
          DescEn = "Resinous spruce tea. Sneaking costs 30 % less stamina for 10 minutes.",
          Buff = "KM_SE_ForestBreath",
        },
      },
      Plants = new[] {
        new PlantDef { Id = "KM_JuniperBush", CloneFrom = "BlueberryBush", Item = "KM_JuniperBerries", Amount = 2, RespawnMinutes = 300f,
          Tint = Make.Rgb(0.7f, 0.85f, 0.75f),
          FruitModel = Make.Model("berry_sprig", 1.4f, ("berry", "3A4A70"), ("stem", "6B4A2A"), ("leaf", "3E5E3A")),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.55f, 1, 3, 5f, 0f, 5f, 150f, 35f), 1f, 1.4f),
          PouchCost = 3, PouchNameEn = "Juniper bush", PouchBiomes = Biome.BlackForest | Biome.Meadows | Biome.Plains | Biome.Mountain },
        new PlantDef { Id = "KM_Pickable_Cep", CloneFrom = "Pickable_Mushroom", Item = "KM_Cep", RespawnMinutes = 300f,
          Model = Make.Model("mushroom_cep", 2f, ("cap", "7A4A26"), ("stem", "E6D6B0")),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.55f, 1, 3, 4f, 0f, 1f, 150f, 30f), 0.85f, 1.1f) },
        new PlantDef { Id = "KM_Pickable_Chanterelles", CloneFrom = "Pickable_Mushroom", Item = "KM_Chanterelles", Amount = 2, RespawnMinutes = 300f,
          Model = Make.Model("chanterelle", 2f, ("cap", "E8A23A")),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.55f, 3, 5, 3f, 0f, 1f, 150f, 30f), 0f, 1f) },
        new PlantDef { Id = "KM_Pickable_FunnelChanterelles", CloneFrom = "Pickable_Mushroom", Item = "KM_FunnelChanterelles", Amount = 2, RespawnMinutes = 300f,
          Model = Make.Model("chanterelle", 1.9f, ("cap", "6A5A48")),
          Spawn = Make.Area(Make.Forest(Make.Spawn(Biome.BlackForest, 0.3f, 3, 6, 3f, 0f, 1f, 80f, 30f), 0f, 0.95f), BiomeArea.Median) },
        new PlantDef { Id = "KM_Pickable_Hops", CloneFrom = "Pickable_Dandelion", Item = "KM_Hops", Amount = 2, RespawnMinutes = 300f,
          Model = Make.Model("flower_plant", 1.4f, ("stem", "4E7A2E"), ("flower", "B8D27A"), ("leaf", "5C8F3A")),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.6f, 2, 3, 3f, 0f, 1f, 20f, 25f), 1f, 1.2f) },
        new PlantDef { Id = "KM_Pickable_WildParsnip", CloneFrom = "Pickable_Dandelion", Item = "KM_WildParsnip", RespawnMinutes = 300f,
          Model = Make.Model("herb_plant", 1.0f, ("leaf", "6F9A45"), ("stem", "4A6B2A")),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.5f, 2, 3, 3f, 0f, 1f, 80f, 25f), 1.15f, 5f) },
        new PlantDef { Id = "KM_Pickable_WildStrawberries", CloneFrom = "CloudberryBush", Item = "KM_WildStrawberries", Amount = 2, RespawnMinutes = 240f,
          Tint = Make.Rgb(0.7f, 1f, 0.7f),
          FruitModel = Make.Model("berry_handful", 1.2f, ("berry", "C81E28")),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.47f, 3, 5, 3f, 0f, 1f, 100f, 30f), 1.05f, 1.3f),
          PouchCost = 3, PouchNameEn = "Wild strawberry patch", PouchBiomes = Biome.Meadows | Biome.Plains | Biome.BlackForest },
        new PlantDef { Id = "KM_Pickable_SpruceTips", CloneFrom = "Pickable_Dandelion", Item = "KM_SpruceTips", Amount = 2, RespawnMinutes = 240f,
          Model = Make.Model("herb_plant", 0.9f, ("leaf", "7FC24A"), ("stem", "5A7A3A")),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.5f, 2, 4, 3f, 0f, 1f, 150f, 35f), 0f, 1.1f) },
        new PlantDef { Id = "KM_Pickable_PineBark", CloneFrom = "Pickable_Branch", Item = "KM_PineBark", Amount = 2, RespawnMinutes = 480f,
          Model = Make.Model("bark", 2.2f, ("bark", "5A4030"), ("inner", "D8B98A")),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.4f, 1, 2, 4f, 0f, 10f, 150f, 35f), 0f, 1.05f) },
      },
      Crops = new[] {
        new CropDef { Id = "KM_Sapling_WildParsnip", CloneFrom = "sapling_carrot", Seed = "KM_WildParsnip",
          GrownId = "KM_Pickable_WildParsnip_Grown", GrownCloneFrom = "Pickable_Carrot", Yield = 2,
          Paint = Make.PaintKeep("carrot", Make.Rgb(0.93f, 0.88f, 0.72f)),
          Biomes = Biome.BlackForest | Biome.Meadows | Biome.Plains, NameEn = "Wild parsnip",
          DescEn = "Plant wild parsnip. Grows in the Meadows, Black Forest and Plains. Yields 2." },
      },
      Trees = new[] {
        new TreeDef { Id = "KM_WildCherryTree", CloneFrom = "Beech_small2", NameEn = "Wild cherry tree",
          Fruit = "KM_WildCherries", FruitCount = 18, Amount = 3, RespawnMinutes = 600f,
          FruitModel = Make.Model("cherries", 1.8f, ("skin", "7A0F1A"), ("stem", "4E6B2A"), ("leaf", "4E7A2E")),
          LeafTint = Make.Rgb(1f, 0.9f, 0.82f),
          Spawn = Make.Forest(Make.Spawn(Biome.BlackForest, 0.4f, 1, 2, 8f, 0f, 2f, 60f, 25f), 1.05f, 1.4f),
          SaplingId = "KM_Sapling_WildCherry", SaplingNameEn = "Wild cherry tree",
          SaplingDescEn = "Plant wild cherries with the seed pouch. Grow into a wild cherry tree in the Meadows, Black Forest and Plains.",
          SaplingBiomes = Biome.Meadows | Biome.Plains | Biome.BlackForest },
        new TreeDef { Id = "KM_WhitebeamTree", CloneFrom = "Beech_small2", NameEn = "Whitebeam",
          Fruit = "KM_WhitebeamBerries", FruitCount = 16, Amount = 3, RespawnMinutes = 600f,
          FruitModel = Make.Model("berry_umbel", 1.6f, ("berry", "EFE7D6"), ("stem", "C9C4BA")),
          LeafPaint = (c, u, v) => {
            // Leaf colours drop their hue and are rebuilt from brightness alone, which matches the
            // pale, silver-leaved look the berry text describes. u and v are not used, so the
            // result depends only on c. Color.grayscale weights red, green and blue as 0.299,
            // 0.587 and 0.114. lum maps that 0–1 range onto 0.6–1.1, so even black leaves come out
            // mid-grey. For example, pure green (0, 1, 0) has a grayscale of 0.587, which gives
            // lum = 0.6 + 0.2935 = 0.8935.
            float lum = 0.6f + c.grayscale * 0.5f;
            // Each channel scales lum by its own factor: green highest, then blue, then red, which
            // gives a faint green-grey cast. The pure-green example ends near (0.840, 0.876,
            // 0.849). Mathf.Min caps each channel at 1, and because lum can reach 1.1, bright
            // inputs lose the cast. Green clamps once grayscale passes about 0.84, blue near 0.91
            // and red near 0.93, and a grayscale of 1 gives plain white. Alpha is copied from c,
            // so any transparency in the source is kept.
            return new Color(Mathf.Min(1f, lum * 0.94f), Mathf.Min(1f, lum * 0.98f), Mathf.Min(1f, lum * 0.95f), c.a);
          },
          BarkPaint = (c, u, v) => {
            // Bark uses the same brightness-only rebuild with a higher floor and a narrower
            // spread. lum runs from 0.62 at grayscale 0 to 1.02 at grayscale 1, so the trunk stays
            // light and shows less contrast than the leaves. For example, a dark brown (0.35,
            // 0.25, 0.15) has a grayscale of 0.299·0.35 + 0.587·0.25 + 0.114·0.15 ≈ 0.2685, so lum
            // ≈ 0.62 + 0.1074 = 0.7274.
            float lum = 0.62f + c.grayscale * 0.4f;
            // Red keeps lum, green takes 98 % of it and blue 94 %, which gives a slightly warm
            // grey, unlike the greener leaves. The brown example ends near (0.727, 0.713, 0.684).
            // Only red can reach the cap, once grayscale exceeds 0.95 and lum rises above 1. Green
            // peaks at 1.02 × 0.98 ≈ 0.9996 and blue at about 0.959, so their Mathf.Min calls
            // never change the value while grayscale stays within 0–1. Alpha passes through from c
            // unchanged.
            return new Color(Mathf.Min(1f, lum), Mathf.Min(1f, lum * 0.98f), Mathf.Min(1f, lum * 0.94f), c.a);
          },
          Spawn = Make.Spawn(Biome.BlackForest, 0.25f, 1, 1, 8f, 0f, 2f, 60f, 25f),
          SaplingId = "KM_Sapling_Whitebeam", SaplingNameEn = "Whitebeam",
          SaplingDescEn = "Plant whitebeam berries with the seed pouch. Grow into a whitebeam in the Meadows, Black Forest and Plains.",
          SaplingBiomes = Biome.Meadows | Biome.Plains | Biome.BlackForest },
      },
      Drops = new[] {
        new DropDef { Creature = "Bjorn", Item = "KM_BearFat", Min = 1, Max = 2, Chance = 0.3f },
      },
      Feasts = new[] {
        new FeastDef { Id = "KM_FeastHunter", CloneFrom = "FeastBlackforest", NameEn = "Jägarbord",
          Tint = Make.Rgb(0.9f, 0.8f, 0.7f), Food = Make.Food(46f, 38f, 3f, 50f), Buff = "KM_SE_HuntersTable",
          Ingredients = Make.Use(("KM_Kalops", 2), ("KM_VenisonGravy", 2), ("KM_SmokedVenison", 2),
            ("KM_PateSmorgas", 2), ("KM_SpruceCake", 2), ("KM_PickledChanterelles", 1)),
          DescEn = "The hunter's table: kalops, venison in svampsås, smoked venison, liver pâté on bark bread, spruce cake and pickled chanterelles."
            + " Place it with the serving tray – sneak +10 and bows +10." },
      },
    };
  }
}
