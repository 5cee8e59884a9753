/*
 * Declares the Mistlands additions as one static ContentSet: two status effects, a chain of
 * ingredients and dishes, three pickable plants, three creature drops and one feast. Entries refer
 * to each other only by string Ids. A dish names its station, its ingredient items and its buff by
 * Id, so renaming an Id means changing every use of it. Truffles, glowing moss and Ygg buds come
 * from the plants, while hare foot, seeker roe and seeker honey come from the drops. These raw
 * finds are ground on the quern or mixed on the prep table, then cooked at a station level or
 * baked via CookFrom. The feast comes last and consumes six of the finished dishes.
 */
using UnityEngine;

namespace Elvatec.Content.Biomes
{
    /// <summary>
    /// Static holder with no logic. Its only member is the readonly Set, which is built once, the
    /// first time the class is touched, as for any static field initializer.
    /// </summary>
    internal static class Mistlands
    {
        /// <summary>
        /// Every Raspberry clone here carries its own Model, and every other clone keeps its
        /// source's look and only gets a Tint. Baked entries (YggBun, HareTerrine, AppleYggCake,
        /// DvergrBread) use CookFrom, CookStation and CookSeconds and list no Ingredients; the rest
        /// pair a Station with Ingredients. Worked count: the feast needs one terrine, two
        /// omelettes and two seeker dishes, each taking one truffle paste, so five pastes. With
        /// Amount = 2 per quern craft, that is three crafts, using six truffles and three lard. The
        /// 1.15 multipliers match the stated +15 %, and Chance 0.1 on Hare matches the one-in-ten
        /// foot.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Mistlands",

            Buffs = new[]
            {
                Make.Buff("KM_SE_Fika", "Fika", "A bun and a break. Everything feels a little easier. +15 % stamina regeneration.", 20f, "KM_YggBun",
                    null, se => { se.m_staminaRegenMultiplier = 1.15f; }),
                Make.Buff("KM_SE_MistSense", "Mist sense", "The mist is your friend. +15 % eitr regeneration, harder to spot.", 50f, "KM_FeastMist_Material",
                    null, se => { se.m_eitrRegenMultiplier = 1.15f; se.m_stealthModifier = -0.25f; }),
            },

            Items = new[]
            {
                // ── Plants and finds ────────────────────────────
                new ItemDef { Id = "KM_Truffles", CloneFrom = "Raspberry", NameEn = "Truffles",
                    Model = Make.Model("truffle", 1.6f,
                        ("truffle", "2B2420")),
                    DescEn = "Black truffles from under the misty roots. Pungent and precious.",
                    Food = Make.Food(22, 22, 1, 15) },
                new ItemDef { Id = "KM_GlowMoss", CloneFrom = "Raspberry", NameEn = "Glowing moss",
                    Model = Make.Model("moss_clump", 1.5f,
                        ("moss", "6FD0C0")),
                    DescEn = "Faintly glowing moss from the mist. It tingles with eitr." },
                new ItemDef { Id = "KM_YggaBuds", CloneFrom = "Raspberry", NameEn = "Ygg buds",
                    Model = Make.Model("berry_handful", 1.3f,
                        ("berry", "9FD8A0")),
                    DescEn = "Tender buds from the young shoots of Yggdrasil's roots." },
                new ItemDef { Id = "KM_HareFoot", CloneFrom = "Raspberry", NameEn = "Lucky hare's foot",
                    StackSize = 20,
                    Model = Make.Model("hare_foot", 1.4f,
                        ("fur", "B5A58C"), ("claw", "3C3530"), ("cord", "6B4A2E")),
                    DescEn = "One misthare in ten leaves a foot behind that is luckier than the rest of it was. Brewers of Sleipnir's mead pay for these." },

                // ── Processing ──────────────────────────────────
                new ItemDef { Id = "KM_TrufflePaste", CloneFrom = "QueensJam", NameEn = "Truffle paste",
                    // Dark slate rather than black – tinted black bakes to a
                    // shapeless charcoal blob.
                    Tint = Make.Rgb(0.40f, 0.35f, 0.30f),
                    DescEn = "Black truffles ground with lard on the quern. A little goes a long way.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Make.Use(("KM_Truffles", 2), ("KM_Lard", 1)) },
                new ItemDef { Id = "KM_YggSpice", CloneFrom = "Raspberry", NameEn = "Ygg bark spice",
                    Model = Make.Pile("8A4A2A", 1.3f),
                    DescEn = "Yggdrasil wood ground fine on the quern. It smells warm and sweet – almost like cinnamon from the far south.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Make.Use(("YggdrasilWood", 2)) },
                new ItemDef { Id = "KM_PuffPowder", CloneFrom = "Raspberry", NameEn = "Jotun puff powder",
                    Model = Make.Pile("D8C8A0", 1.3f),
                    DescEn = "Dried jotun puffs ground to a savoury powder. One spoon makes any broth deeper.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Make.Use(("MushroomJotunPuffs", 3)) },
                new ItemDef { Id = "KM_YggBunDough", CloneFrom = "Raspberry", NameEn = "Ygg bun dough",
                    Model = Make.Dough("D8B888", "8A4A2A"),
                    DescEn = "Barley dough with egg, honey and Ygg bark spice, rolled up into knots. Bake it in an oven.",
                    Station = "piece_preptable", Amount = 2,
                    Ingredients = Make.Use(("BarleyFlour", 2), ("KM_YggSpice", 1), ("Honey", 1), ("ChickenEgg", 1)) },
                new ItemDef { Id = "KM_HareTerrineUnbaked", CloneFrom = "MisthareSupremeUncooked", NameEn = "Unbaked hare terrine",
                    Tint = Make.Rgb(0.85f, 0.75f, 0.70f),
                    DescEn = "Misthare pressed into a form with truffle paste and lard. Bake it in the stone oven.",
                    Station = "piece_preptable",
                    Ingredients = Make.Use(("HareMeat", 2), ("KM_TrufflePaste", 1), ("KM_Lard", 1)) },

                // ── Baked (ovens) ───────────────────────────────
                // Color-graded like everywhere else – untinted copies were grey.
                new ItemDef { Id = "KM_YggBun", CloneFrom = "VikingCupcake", NameEn = "Yggbulle",
                    Tint = Make.Rgb(0.90f, 0.70f, 0.50f),
                    DescEn = "A sticky spiced bun twisted into a knot. Best with a hot drink and nowhere to be. +15 % stamina regeneration for 20 minutes.",
                    Food = Make.Food(30, 88, 3), Buff = "KM_SE_Fika",
                    CookFrom = "KM_YggBunDough", CookStation = "KM_piece_ClayOven", CookSeconds = 40f },
                new ItemDef { Id = "KM_HareTerrine", CloneFrom = "MisthareSupreme", NameEn = "Hare terrine",
                    Tint = Make.Rgb(0.8f, 0.7f, 0.65f),
                    DescEn = "A slice of misthare terrine with a black truffle heart.",
                    Food = Make.Food(92,30,6), CookFrom = "KM_HareTerrineUnbaked", CookStation = "piece_oven", CookSeconds = 50f },

                new ItemDef { Id = "KM_HareRagout", CloneFrom = "MisthareSupreme", NameEn = "Misthare ragout",
                    Tint = Make.Rgb(0.9f, 0.8f, 0.7f),
                    DescEn = "Misthare braised in kitchen mead with ceps and jotun puff powder.",
                    Food = Make.Food(74,44,5), Station = "KM_piece_HunterCauldron", StationLevel = 5,
                    Ingredients = Make.Use(("HareMeat", 1), ("KM_KitchenMead", 1), ("KM_Cep", 2),
                        ("KM_PuffPowder", 1)) },
                new ItemDef { Id = "KM_TruffleOmelette", CloneFrom = "MushroomOmelette", NameEn = "Truffle omelette",
                    Tint = Make.Rgb(0.7f, 0.65f, 0.6f),
                    DescEn = "Fluffy eggs with black truffle paste.",
                    Food = Make.Food(32,92,4,25), Station = "KM_piece_HarvestCauldron", StationLevel = 5,
                    Ingredients = Make.Use(("ChickenEgg", 3), ("KM_TrufflePaste", 1)) },
                new ItemDef { Id = "KM_GlowMossJelly", CloneFrom = "YggdrasilPorridge", NameEn = "Glowing moss jelly",
                    Tint = Make.Rgb(0.60f, 1.0f, 1.0f),
                    DescEn = "A wobbling, faintly glowing jelly full of eitr.",
                    Food = Make.Food(20,10,3,20,92), Station = "piece_cauldron", StationLevel = 5,
                    Ingredients = Make.Use(("KM_GlowMoss", 3), ("RoyalJelly", 1)) },
                new ItemDef { Id = "KM_SeekerTruffle", CloneFrom = "MeatPlatter", NameEn = "Seeker braised with truffles",
                    Tint = Make.Rgb(0.7f, 0.7f, 0.75f),
                    DescEn = "Seeker meat braised under truffle paste. Better than it sounds.",
                    Food = Make.Food(84,30,5,35), Station = "KM_piece_HunterCauldron", StationLevel = 5,
                    Ingredients = Make.Use(("BugMeat", 2), ("KM_TrufflePaste", 1)) },
                new ItemDef { Id = "KM_YggaBroth", CloneFrom = "SealSoup", NameEn = "Ygg bud broth",
                    Tint = Make.Rgb(0.7f, 0.9f, 1.0f),
                    DescEn = "A clear broth of Ygg buds, magecap and jotun puff powder on bone stock.",
                    Food = Make.Food(34,22,5,30,84), Station = "piece_cauldron", StationLevel = 5,
                    Ingredients = Make.Use(("KM_YggaBuds", 3), ("MushroomMagecap", 1),
                        ("KM_PuffPowder", 1), ("KM_BoneStock", 1)) },

                // ── Reworked raw materials ──────────────────────
                new ItemDef { Id = "KM_SeekerRoe", CloneFrom = "Raspberry", NameEn = "Seeker roe",
                    StackSize = 30,
                    Model = Make.Model("roe", 1.5f, ("roe", "6FA8C0")),
                    DescEn = "Pale blue roe from a seeker's belly. The dvergr eat it on bread and call it mist caviar.",
                    Food = Make.Food(20,20,2,15) },
                new ItemDef { Id = "KM_SapSyrup", CloneFrom = "QueensJam", NameEn = "Sap syrup",
                    Tint = Make.Rgb(0.85f, 0.95f, 0.75f),
                    DescEn = "Yggdrasil sap boiled down with honey until it pulls threads. The sweetness of the mist.",
                    Station = "piece_cauldron", StationLevel = 5, Amount = 2,
                    Ingredients = Make.Use(("Sap", 3), ("Honey", 1)) },

                new ItemDef { Id = "KM_DvergrSausagePlatter", CloneFrom = "MeatPlatter", NameEn = "Dvergr sausage platter",
                    Tint = Make.Rgb(0.75f, 0.62f, 0.55f),
                    DescEn = "Plain sausages from the chest, glazed with truffle paste and Ygg bark spice the way the dvergr like them.",
                    Food = Make.Food(90,30,6,35), Station = "KM_piece_HunterCauldron", StationLevel = 5,
                    Ingredients = Make.Use(("Sausages", 2), ("KM_TrufflePaste", 1), ("KM_YggSpice", 1)) },
                new ItemDef { Id = "KM_DvergrRation", CloneFrom = "BoarJerky", NameEn = "Dvergr trail ration",
                    Tint = Make.Rgb(0.7f, 0.75f, 0.85f),
                    DescEn = "Dried meat soaked in sap syrup, rolled in Ygg bark spice and pressed into bars. A dvergr walks a week on three of them.",
                    Food = Make.Food(84,40,5,40), Station = "piece_preptable", Amount = 2,
                    Ingredients = Make.Use(("KM_DriedMeat", 3), ("KM_YggSpice", 1), ("KM_SapSyrup", 1)) },
                new ItemDef { Id = "KM_AppleYggCakeUnbaked", CloneFrom = "Raspberry", NameEn = "Unbaked apple Ygg cake",
                    Model = Make.Dough("C8B08A", "D8C8A0"),
                    DescEn = "Ygg bun dough folded around dried apple rings and sap syrup. Bake it in a clay oven.",
                    Station = "piece_preptable",
                    Ingredients = Make.Use(("KM_YggBunDough", 1), ("KM_DriedAppleRings", 3), ("KM_SapSyrup", 1)) },
                new ItemDef { Id = "KM_AppleYggCake", CloneFrom = "VikingCupcake", NameEn = "Apple Ygg cake",
                    Tint = Make.Rgb(0.85f, 0.9f, 0.7f),
                    DescEn = "Spiced Ygg cake with a heart of dried apples. Old apple rings have never tasted this good.",
                    Food = Make.Food(34,90,4,50), CookFrom = "KM_AppleYggCakeUnbaked",
                    CookStation = "KM_piece_ClayOven", CookSeconds = 45f },
                // Open-faced on a split bun, like a real dvergr trestle.
                new ItemDef { Id = "KM_SeekerRoeBun", CloneFrom = "Raspberry", NameEn = "Mist caviar on Ygg bun",
                    Model = Make.Flatbread("C8A070", "6FA8C0"),
                    DescEn = "A split Ygg bun heaped with seeker roe and chopped dill. Jarls pay in silver for this.",
                    Food = Make.Food(70,70,6,45), Station = "piece_preptable",
                    Ingredients = Make.Use(("KM_SeekerRoe", 2), ("KM_YggBun", 1), ("KM_Dill", 2)) },
                new ItemDef { Id = "KM_MistLeftoverStew", CloneFrom = "MeatPlatter", NameEn = "Misty leftover stew",
                    Tint = Make.Rgb(0.65f, 0.7f, 0.8f),
                    DescEn = "Whatever was left in the chest – dried meat, wild leek, dill – stewed with jotun puffs until it turns into a real meal.",
                    Food = Make.Food(80,30,5,35), Station = "KM_piece_HunterCauldron", StationLevel = 5,
                    Ingredients = Make.Use(("KM_DriedMeat", 2), ("KM_WildLeek", 2),
                        ("KM_Dill", 1), ("MushroomJotunPuffs", 1)) },

                // ── Dvergr honey ────────────────────────────────
                new ItemDef { Id = "KM_SeekerHoney", CloneFrom = "Honey", NameEn = "Seeker honey",
                    Tint = Make.Rgb(0.75f, 0.85f, 0.70f),
                    DescEn = "Pale green honey the seeker brood keeps in its belly. It tastes of sap and smells a little of the hive. Use it like honey – the dvergr bake their bread with it.",
                    Food = Make.Food(12,30,2,15) },

                // ── Mist trout (a small unique fish) ────────────
                new ItemDef { Id = "KM_MistTrout", CloneFrom = "Raspberry", NameEn = "Mist trout",
                    Model = Make.Fillet("D8A0B0", "6A7A8A"),
                    DescEn = "A pale trout that only bites in the waters along the Mistlands. Now and then one comes up with your catch there." },
                new ItemDef { Id = "KM_DvergrBreadDough", CloneFrom = "Raspberry", NameEn = "Dvergr bread dough",
                    Model = Make.Dough("C8B890", "8A9A70"),
                    DescEn = "Barley flour with seeker honey and Ygg bark spice. Bake it in a clay oven.",
                    Station = "piece_preptable", Amount = 2,
                    Ingredients = Make.Use(("BarleyFlour", 2), ("KM_SeekerHoney", 1), ("KM_YggSpice", 1)) },
                new ItemDef { Id = "KM_DvergrBread", CloneFrom = "Bread", NameEn = "Dvergr bread",
                    Tint = Make.Rgb(0.85f, 0.9f, 0.75f),
                    DescEn = "Dense, dark-crusted bread the dvergr carry in their packs. One slice keeps you going for an hour.",
                    Food = Make.Food(32,92,4,60), CookFrom = "KM_DvergrBreadDough",
                    CookStation = "KM_piece_ClayOven", CookSeconds = 50f },
                new ItemDef { Id = "KM_MistTroutYgg", CloneFrom = "FishAndBread", NameEn = "Mist trout in Ygg leaves",
                    Tint = Make.Rgb(0.9f, 0.85f, 0.9f),
                    DescEn = "Mist trout wrapped in Ygg buds with a little dill and steamed over the cauldron.",
                    Food = Make.Food(92,30,6,35), Station = "KM_piece_HunterCauldron", StationLevel = 5,
                    Ingredients = Make.Use(("KM_MistTrout", 1), ("KM_YggaBuds", 2), ("KM_Dill", 1)) },
                new ItemDef { Id = "KM_YggPudding", CloneFrom = "BloodPudding", NameEn = "Ygg pudding",
                    Tint = Make.Rgb(1.0f, 0.95f, 0.75f),
                    DescEn = "Barley groats boiled soft with honeydew honey and royal jelly, set in a bowl and turned out wobbling.",
                    Food = Make.Food(36,96,4,40),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 5,
                    Ingredients = Make.Use(("KM_BarleyGroats", 2), ("KM_HoneyHoneydew", 1), ("RoyalJelly", 1)) }
            },

            Plants = new[]
            {
                new PlantDef { Id = "KM_Pickable_Truffles", CloneFrom = "Pickable_Dandelion", Item = "KM_Truffles",
                    RespawnMinutes = 480,
                    Model = Make.Model("truffle", 2.5f, ("truffle", "2B2420")),
                    Spawn = Make.Area(Make.Forest(Make.Spawn(Heightmap.Biome.Mistlands, 0.9f,1,2,3,0,1,1000,30), 0f, 1f), Heightmap.BiomeArea.Median),
                    PouchCost=3,
		             PouchBiomes=Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands},
                new PlantDef { Id = "KM_Pickable_GlowMoss", CloneFrom = "Pickable_Dandelion", Item = "KM_GlowMoss",
                    Amount = 2, RespawnMinutes = 300,
                    Model = Make.Model("moss_clump", 3.0f, ("moss", "6FD0C0")),
                    Spawn = Make.Spawn(Heightmap.Biome.Mistlands, 0.3f,2,4,3,0,2,1000,60),
                    PouchCost=3,
		             PouchBiomes=Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands},
                new PlantDef { Id = "KM_Pickable_YggaBuds", CloneFrom = "Pickable_Dandelion", Item = "KM_YggaBuds",
                    Amount = 2, RespawnMinutes = 300,
                    Model = Make.Model("herb_plant", 0.9f,
                        ("leaf", "9FD8A0"), ("stem", "5A7A6A")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Mistlands, 0.55f,1,3,3,0,1,1000,40), 0f, 1.15f),
                    PouchCost=3,
		             PouchBiomes=Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands}
            },

            Drops = new[]
            {
                new DropDef { Creature="Hare", Item="KM_HareFoot", Chance=0.1f },
                new DropDef { Creature="Seeker", Item="KM_SeekerRoe", Chance=0.25f },
                new DropDef { Creature="SeekerBrood", Item="KM_SeekerHoney", Chance=0.30f },
            },

            Feasts = new[]
            {
                new FeastDef { Id="KM_FeastMist", CloneFrom="FeastMistlands", NameEn="Dimmans gästabud",
                    Tint=Make.Rgb(0.85f,0.9f,1.0f),
                    DescEn="The feast of the mist: hare terrine, misthare ragout, truffle omelette, glowing moss jelly, seeker with truffles and Ygg buns. Place it with the serving tray – eitr flows faster and the mist hides you.",
                    Food = Make.Food(66,66,5,50,34), Buff="KM_SE_MistSense",
                    Ingredients = Make.Use(("KM_HareTerrine", 1), ("KM_HareRagout", 1), ("KM_TruffleOmelette", 2),
                        ("KM_GlowMossJelly", 2), ("KM_SeekerTruffle", 2), ("KM_YggBun", 2)) }
            }
        };
    }
}
