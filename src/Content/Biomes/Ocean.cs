/*
 * Defines the sea and fish content as one static ContentSet of plain data: four status effects,
 * the ocean foods and ingredients, two pickable plants, a Serpent drop, drops from mining
 * Leviathans and one feast. Entries are linked only by string ids. An item names the buff it
 * grants, and each Make.Buff call names an item id. Recipes name their ingredients and their cook
 * or ferment sources. A renamed or misspelled id breaks a link without any compile error. Raw
 * goods move through stations into stocks, salts and salted fish, then into cooked dishes and
 * finally the feast. The one private helper builds the shared barnacle model.
 */
using UnityEngine;

namespace Elvatec.Content.Biomes;

/// <summary>Sea &amp; Ocean biome: serpent roe, salt, shell stock, böckling</summary>
internal static class Ocean
{
    /// <summary>
    /// Built once when the class is first used, because it is a static readonly field. The four
    /// buffs are cross-checked with the items by id. The durations match the item texts:
    /// surströmming's description promises 10 minutes and KM_SE_Stench gets 10, and the shell bake
    /// promises 30 minutes and KM_SE_SaltOfTheSea gets 30. Change the number and the text together.
    /// In MineDrops, "Leviathan" has five entries, with chances from 0.4 for salt down to 0.03 for
    /// the pearl. "LeviathanLava" has two. The pearl is the only item here that sets Value, at 50.
    /// Its description ties that value to selling it to Haldor.
    /// </summary>
    public static readonly ContentSet Set = new()
    {
        Name = "Ocean & fish",
        Buffs = new[]
        {
            Make.Buff("KM_SE_PufferPoison", "Puffer poison", "The cook missed the poison gland. You will live. Probably.", 0.4f, "KM_Fugu", null, se =>
            {
                // A tick interval of 1 combined with the per-tick change on the next line sets how
                // fast the poison drains. Raising the interval slows the drain without changing
                // the damage per tick.
                se.m_tickInterval = 1;
                // The value is negative, so each tick takes 4 health instead of healing. Drain per
                // second equals this value divided by the tick interval above.
                se.m_healthPerTick = -4;
                // The drain stops once health falls to 15 % of maximum, which is why the
                // description can say "You will live". With 100 max health, ticks stop at about
                // 15. With 200, they stop at about 30. Removing this floor would let the poison go
                // on down to zero.
                se.m_healthPerTickMinHealthPercentage = 0.15f;
                // An additive movement modifier: −0.3 makes the eater about 30 % slower while the
                // poison lasts. The description does not mention this effect.
                se.m_speedModifier = -0.3f;
                // Halves stamina regeneration: a 1.0 rate becomes 0.5. With the slowdown above,
                // the poison costs both health and mobility.
                se.m_staminaRegenMultiplier = 0.5f;
            }),
            Make.Buff("KM_SE_Stench", "Stench", "Everyone within a mile knows what you had for lunch. Twice the noise, much easier to spot.", 10, "KM_Surstromming", "km_stench", se =>
            {
                // An additive +1 on the noise modifier doubles the noise. This backs the "twice
                // the noise" line in both the buff text and the surströmming description. Editing
                // the value means editing both texts.
                se.m_noiseModifier = 1;
                // This is the "much easier to spot" part of the description. The text gives no
                // number for it, so a change here needs no text edit.
                se.m_stealthModifier = 0.5f;
                // A 1.1 multiplier gives 10 % faster health regeneration, a small upside to the
                // smell. Neither description mentions it.
                se.m_healthRegenMultiplier = 1.1f;
            }),
            Make.Buff("KM_SE_SaltOfTheSea", "Salt of the sea", "A Leviathan bake in the belly. +20 % stamina regeneration.", 30, "KM_ShellBake", null, se => se.m_staminaRegenMultiplier = 1.2f),
            Make.Buff("KM_SE_SeaKing", "Sea king", "You ate like a king of the sea. +25 % swim speed, −40 % swimming stamina.", 50, "KM_FeastSeaKing_Material", null, se =>
            {
                // +0.25 matches the "+25 % swim speed" stated in the buff's own description.
                se.m_swimSpeedModifier = 0.25f;
                // −0.4 cuts swimming stamina use by 40 %, as the description says. The buff's item
                // id is the feast id with "_Material" added. The feast itself names this buff
                // through its Buff field. Renaming the feast Id needs both strings kept in step.
                se.m_swimStaminaUseModifier = -0.4f;
            })
        },
        Items = new[]
        {
            new ItemDef
            {
                // The first of the item definitions. Every item here that clones Raspberry
                // supplies its own Model. Every item that clones another food, such as QueensJam,
                // OatMilk, FishSoup or LoxPie, keeps that item's mesh and is only recoloured by
                // Tint, or by Paint for shell lard. Items without Food, such as periwinkles, kelp,
                // salt, sea cucumber and the pearl, are only ingredients. An item is made in one
                // of three ways: Station plus Ingredients (with optional StationLevel and Amount),
                // CookFrom plus CookStation plus CookSeconds, or FermentFrom plus FermentAmount.
                // Example chain: one Fish6 and one KM_SeaSalt at the prep table give two salted
                // herring (Amount = 2). That herring feeds inlagd sill, Jansson's, böckling and
                // surströmming.
                Id = "KM_SerpentRoe", CloneFrom = "Raspberry", NameEn = "Serpent roe", StackSize = 30,
                Model = Make.Model("roe", 1.5f, ("roe", "F07A1E")),
                DescEn = "Glistening serpent roe. Salty, rich – a sailor's treasure.",
                Food = Make.Food(18, 18, 2, 15, 0)
            },
            new ItemDef
            {
                Id = "KM_Periwinkles", CloneFrom = "Raspberry", NameEn = "Periwinkles",
                Model = Make.Model("mussels", 1.2f, ("shell", "5A4A3A"), ("inner", "D9C09A")),
                DescEn = "Little sea snails from the rocks at the shore. Viking middens are full of their shells."
            },
            new ItemDef
            {
                Id = "KM_Kelp", CloneFrom = "Raspberry", NameEn = "Kelp",
                Model = Make.Model("kelp", 1.3f, ("blade", "5E6B2C"), ("bladder", "857A36")),
                DescEn = "Long brown kelp, washed up on the shore or torn from a Leviathan's back. Salty and full of goodness."
            },
            new ItemDef
            {
                Id = "KM_SeaSalt", CloneFrom = "Raspberry", NameEn = "Leviathan salt", StackSize = 50,
                Model = Make.Model("salt_crystals", 1.4f, ("salt", "EDEBE4")),
                DescEn = "Coarse salt crystals scraped from the crust of a Leviathan. Salt keeps fish and pork through the winter."
            },
            new ItemDef
            {
                Id = "KM_BarnacleMeat", CloneFrom = "Raspberry", NameEn = "Barnacle meat", StackSize = 30,
                Model = Barnacle("E8C8A8", "6A7A7A"),
                DescEn = "Pale meat pried out of the giant barnacles on a Leviathan. Sweet as crab.",
                Food = Make.Food(16, 16, 1, 10, 0)
            },
            new ItemDef
            {
                Id = "KM_SeaCucumber", CloneFrom = "Raspberry", NameEn = "Sea cucumber",
                Model = Make.Model("sea_cucumber", 1.4f, ("skin", "5A3A2A"), ("spike", "8A5A3A")),
                DescEn = "A spiny sea cucumber that lived in the cracks of a Leviathan's shell. Ugly, but it makes a fine broth."
            },
            new ItemDef
            {
                Id = "KM_LeviathanPearl", CloneFrom = "Raspberry", NameEn = "Leviathan pearl", StackSize = 20,
                Model = Make.Model("pearl", 1.4f, ("shell", "B8BCC8"), ("inner", "E8E0F0"), ("pearl", "F8F4F0")),
                DescEn = "A rare pearl from a Leviathan's barnacles. Haldor pays well for it – or brew it into the strongest meads.",
                Value = 50
            },
            new ItemDef
            {
                Id = "KM_LavaBarnacles", CloneFrom = "Raspberry", NameEn = "Lava-roasted barnacles", StackSize = 30,
                Model = Barnacle("B8784A", "3A3030"),
                DescEn = "The Leviathans of the ash sea come pre-cooked. Crack the shell and eat.",
                Food = Make.Food(80, 28, 6, 20, 0)
            },
            new ItemDef
            {
                Id = "KM_ShellStock", CloneFrom = "OatMilk", Tint = Make.Rgb(1f, 0.82f, 0.7f), NameEn = "Shell stock",
                DescEn = "Leviathan chitin boiled with kelp and wild leek into a deep red stock. The base of every sea soup.",
                Station = "piece_cauldron", StationLevel = 2, Amount = 2,
                Ingredients = Make.Use(("Chitin", 1), ("KM_Kelp", 1), ("KM_WildLeek", 1))
            },
            new ItemDef
            {
                Id = "KM_ShellLard", CloneFrom = "QueensJam", Paint = Make.PaintFlat("jamjar", Make.Hex("F0C8B0")),
                NameEn = "Shell lard",
                DescEn = "Lard melted over crushed chitin until it turns pink and smells of the sea. For frying fish and shellfish.",
                Station = "piece_cauldron", StationLevel = 2, Amount = 2,
                Ingredients = Make.Use(("Chitin", 1), ("KM_Lard", 2))
            },
            new ItemDef
            {
                Id = "KM_HerbSalt", CloneFrom = "Raspberry", NameEn = "Herb salt", Model = Make.Pile("D8E0C8", 1.3f),
                DescEn = "Leviathan salt ground with dill and wild leek on the quern.",
                Station = "KM_piece_Quern", Amount = 2,
                Ingredients = Make.Use(("KM_SeaSalt", 1), ("KM_Dill", 1), ("KM_WildLeek", 1))
            },
            new ItemDef
            {
                Id = "KM_SaltedHerring", CloneFrom = "Raspberry", NameEn = "Salted herring",
                Model = Make.Herring("4C5C70", "C9CFD6", "7F8A96"),
                DescEn = "Giant herring gutted and packed in Leviathan salt. Smoke it, pickle it – or let it ferment, if you dare.",
                Station = "piece_preptable", Amount = 2,
                Ingredients = Make.Use(("Fish6", 1), ("KM_SeaSalt", 1))
            },
            new ItemDef
            {
                Id = "KM_SaltPork", CloneFrom = "Raspberry", NameEn = "Salt pork", Weight = 0.5f, StackSize = 20,
                Model = Make.Model("bacon_slab", 1.3f, ("meat", "D88A80"), ("fat", "F4ECE0"), ("rind", "E0C8B0")),
                DescEn = "Rimmat fläsk: boar meat rubbed with Leviathan salt. It keeps for months.",
                Station = "piece_preptable", Amount = 2,
                Ingredients = Make.Use(("RawMeat", 2), ("KM_SeaSalt", 1))
            },
            new ItemDef
            {
                Id = "KM_TunaSteak", CloneFrom = "Raspberry", NameEn = "Tuna steak",
                Model = Make.Fillet("A83A3A", "3A3A4A"),
                DescEn = "A thick, dark red steak cut from a tuna. Sear it on the iron cooking station.",
                Station = "piece_preptable", Amount = 3,
                Ingredients = Make.Use(("Fish3", 1))
            },
            new ItemDef
            {
                Id = "KM_SalmonSide", CloneFrom = "Raspberry", NameEn = "Salted salmon side",
                Model = Make.Fillet("E8806A", "6A7A8A"),
                DescEn = "A side of northern salmon rubbed with herb salt. Smoke it on the iron cooking station or, better, in a smokehouse.",
                Station = "piece_cauldron", StationLevel = 7, Amount = 2,
                Ingredients = Make.Use(("Fish10", 1), ("KM_HerbSalt", 1))
            },
            new ItemDef
            {
                Id = "KM_RoePaste", CloneFrom = "QueensJam", Tint = Make.Rgb(1f, 0.6f, 0.5f), NameEn = "Smörgåskaviar",
                DescEn = "Serpent roe ground with Leviathan salt into a salty pink spread. The north would squeeze it from a tube, if anyone had invented tubes.",
                Station = "KM_piece_Quern", Amount = 2,
                Ingredients = Make.Use(("KM_SerpentRoe", 3), ("KM_SeaSalt", 1))
            },
            new ItemDef
            {
                Id = "KM_InlagdSill", CloneFrom = "QueensJam", Tint = Make.Rgb(0.85f, 0.9f, 1f), NameEn = "Inlagd sill",
                DescEn = "Pickled herring in cider vinegar with onion and dill. Every table in the north has a jar.",
                Station = "piece_cauldron", StationLevel = 3, Amount = 2,
                Ingredients = Make.Use(("KM_SaltedHerring", 2), ("KM_CiderVinegar", 1), ("Onion", 1), ("KM_Dill", 1))
            },
            new ItemDef
            {
                Id = "KM_ToastedKelp", CloneFrom = "Raspberry", NameEn = "Toasted kelp",
                Model = Make.Model("kelp", 1.3f, ("blade", "3A4020"), ("bladder", "5A5020")),
                DescEn = "Kelp toasted crisp in the oven. Salty, crunchy, strangely moreish.",
                Food = Make.Food(14, 34, 1, 30, 0),
                CookFrom = "KM_Kelp", CookStation = "KM_piece_ClayOven", CookSeconds = 20
            },
            new ItemDef
            {
                Id = "KM_ShellBakeUnbaked", CloneFrom = "LoxPieUncooked", Tint = Make.Rgb(0.75f, 0.8f, 0.9f),
                NameEn = "Unbaked Leviathan shell bake",
                DescEn = "Barnacle meat and sea cucumber in shell lard, packed into a piece of Leviathan chitin. Bake it in the stone oven.",
                Station = "piece_preptable",
                Ingredients = Make.Use(("Chitin", 1), ("KM_BarnacleMeat", 2), ("KM_SeaCucumber", 1), ("KM_ShellLard", 1))
            },
            new ItemDef
            {
                Id = "KM_JanssonsUncooked", CloneFrom = "LoxPieUncooked", Tint = Make.Rgb(1f, 0.97f, 0.85f),
                NameEn = "Unbaked Jansson's temptation",
                DescEn = "Poteitr, salted herring and onion layered in a dish. Bake it in the stone oven.",
                Station = "piece_preptable",
                Ingredients = Make.Use(("Poteitr", 2), ("KM_SaltedHerring", 2), ("Onion", 1))
            },
            new ItemDef
            {
                Id = "KM_PanFriedPerch", CloneFrom = "FishCooked", Tint = Make.Rgb(1f, 0.95f, 0.8f), NameEn = "Stekt abborre",
                DescEn = "Perch fried whole in lard with sorrel. The first fish every child learns to cook.",
                Food = Make.Food(40, 24, 3, 25, 0),
                Station = "KM_piece_HunterCauldron",
                Ingredients = Make.Use(("Fish1", 1), ("KM_Lard", 1), ("KM_Sorrel", 1))
            },
            new ItemDef
            {
                Id = "KM_PikeDumplings", CloneFrom = "MeatPlatter", Tint = Make.Rgb(1f, 1f, 0.9f), NameEn = "Gäddbullar",
                DescEn = "Pike minced with cattail flour and neck eggs, rolled into balls and poached. No bones, they promise.",
                Food = Make.Food(46, 30, 3, 25, 0),
                Station = "KM_piece_HunterCauldron", StationLevel = 2, Amount = 2,
                Ingredients = Make.Use(("Fish2", 1), ("KM_CattailFlour", 1), ("KM_NeckEggs", 1))
            },
            new ItemDef
            {
                Id = "KM_TrollfishSoup", CloneFrom = "FishSoup", Tint = Make.Rgb(0.8f, 0.95f, 0.8f),
                NameEn = "Trollfish soup",
                DescEn = "Trollfish boiled with turnips and bog myrtle. It looks back at you, but it tastes fine.",
                Food = Make.Food(22, 58, 3, 25, 0),
                Station = "KM_piece_HarvestCauldron", StationLevel = 2,
                Ingredients = Make.Use(("Fish5", 1), ("Turnip", 2), ("KM_BogMyrtle", 1))
            },
            new ItemDef
            {
                Id = "KM_TetraCrisps", CloneFrom = "KaleChips", Tint = Make.Rgb(0.85f, 0.9f, 1f),
                NameEn = "Fried cave tetra",
                DescEn = "Tiny cave tetras fried crisp in shell lard with alpine chives. Eat them whole.",
                Food = Make.Food(20, 70, 2, 20, 0),
                Station = "KM_piece_HarvestCauldron", StationLevel = 3, Amount = 2,
                Ingredients = Make.Use(("Fish4_cave", 2), ("KM_ShellLard", 1), ("KM_AlpineChives", 1))
            },
            new ItemDef
            {
                Id = "KM_Bockling", CloneFrom = "Raspberry", NameEn = "Böckling",
                Model = Make.Herring("A8783A", "D8B878", "8A6A3A"),
                DescEn = "Salted herring hot-smoked over the fire or in the smokehouse until it shines like gold.",
                Food = Make.Food(52, 30, 3, 30, 0),
                CookFrom = "KM_SaltedHerring", CookStation = "piece_cookingstation", CookSeconds = 35
            },
            new ItemDef
            {
                Id = "KM_Surstromming", CloneFrom = "QueensJam",
                Tint = Make.Rgb(0.75f, 0.8f, 0.6f), NameEn = "Surströmming", Drink = false,
                DescEn = "Salted herring left to ferment in the fermenter until the jar bulges. Very filling. Very, very smelly: for 10 minutes you make twice the noise and are much easier to spot.",
                Food = Make.Food(56, 34, 4, 40, 0),
                Buff = "KM_SE_Stench",
                FermentFrom = "KM_SaltedHerring", FermentAmount = 2
            },
            new ItemDef
            {
                Id = "KM_SearedTuna", CloneFrom = "Raspberry", NameEn = "Seared tuna steak",
                Model = Make.Fillet("6A3A2A", "2A2A30"),
                DescEn = "Tuna seared hot on iron, still red inside.",
                Food = Make.Food(58, 26, 3, 20, 0),
                CookFrom = "KM_TunaSteak", CookStation = "piece_cookingstation_iron", CookSeconds = 30
            },
            new ItemDef
            {
                Id = "KM_GrouperKelpStew", CloneFrom = "SerpentStew", Tint = Make.Rgb(0.85f, 0.95f, 0.85f),
                NameEn = "Grouper and kelp stew",
                DescEn = "Big chunks of grouper simmered in shell stock with kelp.",
                Food = Make.Food(62, 46, 4, 30, 0),
                Station = "piece_cauldron", StationLevel = 4,
                Ingredients = Make.Use(("Fish7", 1), ("KM_Kelp", 2), ("KM_ShellStock", 1))
            },
            new ItemDef
            {
                Id = "KM_CodMustard", CloneFrom = "FishCooked", Tint = Make.Rgb(1f, 0.95f, 0.7f),
                NameEn = "Torsk med senapssås",
                DescEn = "Coral cod poached and served in honey mustard sauce with dill.",
                Food = Make.Food(72, 36, 5, 30, 0),
                Station = "KM_piece_HunterCauldron", StationLevel = 4,
                Ingredients = Make.Use(("Fish8", 1), ("KM_HoneyMustard", 1), ("KM_Dill", 1))
            },
            new ItemDef
            {
                Id = "KM_KaviarEgg", CloneFrom = "Raspberry", NameEn = "Ägg och kaviar",
                Model = Make.Flatbread("B8946A", "F07A5A"),
                DescEn = "Baked neck eggs and smörgåskaviar on crispbread. Breakfast of every fisherman in the north.",
                Food = Make.Food(46, 70, 3, 30, 0),
                Station = "piece_preptable",
                Ingredients = Make.Use(("KM_Knackebrod", 1), ("KM_FriedNeckEggs", 1), ("KM_RoePaste", 1))
            },
            new ItemDef
            {
                Id = "KM_SillSmorgas", CloneFrom = "Raspberry", NameEn = "Sill på knäckebröd",
                Model = Make.Flatbread("B8946A", "C8D0D8"),
                DescEn = "Pickled herring and chives on crispbread. The north's oldest fast food.",
                Food = Make.Food(34, 72, 3, 45, 0),
                Station = "piece_preptable",
                Ingredients = Make.Use(("KM_Knackebrod", 1), ("KM_InlagdSill", 1), ("KM_AlpineChives", 1))
            },
            new ItemDef
            {
                Id = "KM_Sillsallad", CloneFrom = "Salad", Tint = Make.Rgb(1f, 0.6f, 0.7f), NameEn = "Sillsallad",
                DescEn = "Herring salad turned pink by pickled beets, with crab apple for sweetness. A Yule table classic.",
                Food = Make.Food(40, 78, 4, 30, 0),
                Station = "piece_preptable",
                Ingredients = Make.Use(("KM_InlagdSill", 1), ("KM_PickledBeets", 1), ("KM_CrabApple", 1))
            },
            new ItemDef
            {
                Id = "KM_GrilledBarnacles", CloneFrom = "Raspberry", NameEn = "Grilled barnacles",
                Model = Barnacle("C8945A", "4A4A48"),
                DescEn = "Barnacle meat grilled in its own shell over the fire.",
                Food = Make.Food(46, 16, 3, 20, 0),
                CookFrom = "KM_BarnacleMeat", CookStation = "piece_cookingstation", CookSeconds = 25
            },
            new ItemDef
            {
                Id = "KM_SeaCucumberBroth", CloneFrom = "FishSoup", Tint = Make.Rgb(0.8f, 0.85f, 0.75f),
                NameEn = "Sea cucumber broth",
                DescEn = "A clear, salty broth of sea cucumber and toasted kelp on shell stock. It sticks to the ribs.",
                Food = Make.Food(28, 62, 4, 30, 0),
                Station = "KM_piece_HarvestCauldron", StationLevel = 3,
                Ingredients = Make.Use(("KM_SeaCucumber", 1), ("KM_ToastedKelp", 2), ("KM_ShellStock", 1))
            },
            new ItemDef
            {
                Id = "KM_ShellBisque", CloneFrom = "SerpentStew", Tint = Make.Rgb(1f, 0.7f, 0.6f), NameEn = "Leviathan bisque",
                DescEn = "Barnacle meat and crayfish in a thick red bisque of shell stock.",
                Food = Make.Food(78, 34, 5, 30, 0),
                Station = "KM_piece_HunterCauldron", StationLevel = 4,
                Ingredients = Make.Use(("KM_ShellStock", 2), ("KM_BarnacleMeat", 2), ("KM_Crayfish", 2))
            },
            new ItemDef
            {
                Id = "KM_ShellBake", CloneFrom = "LoxPie", Tint = Make.Rgb(0.8f, 0.85f, 0.95f), NameEn = "Leviathan shell bake",
                DescEn = "Barnacle and sea cucumber baked inside a plate of Leviathan chitin. The shell keeps everything juicy. +20 % stamina regeneration for 30 minutes.",
                Food = Make.Food(82, 30, 5, 30, 0),
                Buff = "KM_SE_SaltOfTheSea",
                CookFrom = "KM_ShellBakeUnbaked", CookStation = "piece_oven", CookSeconds = 50
            },
            new ItemDef
            {
                Id = "KM_RoeOnRyeBread", CloneFrom = "MooseKebab", Tint = Make.Rgb(1f, 0.85f, 0.7f),
                NameEn = "Serpent roe on rye bread",
                DescEn = "Dark rye bread heaped with serpent roe. A feast for a sea king.",
                Food = Make.Food(56, 56, 4, 30, 0),
                Station = "piece_preptable",
                Ingredients = Make.Use(("KM_RyeBread", 1), ("KM_SerpentRoe", 2))
            },
            new ItemDef
            {
                Id = "KM_PeriwinkleLeek", CloneFrom = "SerpentStew", Tint = Make.Rgb(0.9f, 0.85f, 0.75f),
                NameEn = "Periwinkles in wild leek paste",
                DescEn = "Periwinkles cooked in wild leek paste. Pick them out with a thorn.",
                Food = Make.Food(28, 34, 3, 30, 0),
                Station = "piece_cauldron",
                Ingredients = Make.Use(("KM_Periwinkles", 6), ("KM_WildLeekPaste", 1))
            },
            new ItemDef
            {
                Id = "KM_SerpentHorseradish", CloneFrom = "SerpentStew", Tint = Make.Rgb(1f, 1f, 0.9f),
                NameEn = "Serpent in horseradish sauce",
                DescEn = "Cooked serpent meat warmed in sharp horseradish sauce.",
                Food = Make.Food(82, 27, 4, 30, 0),
                Station = "KM_piece_HunterCauldron", StationLevel = 2,
                Ingredients = Make.Use(("SerpentMeatCooked", 1), ("KM_HorseradishSauce", 1))
            },
            new ItemDef
            {
                Id = "KM_RotmosFlask", CloneFrom = "MinceMeatSauce", Tint = Make.Rgb(1f, 0.85f, 0.7f),
                NameEn = "Rotmos och fläsk",
                DescEn = "Root mash with fried salt pork. Plain, salty and enough to plough a field on.",
                Food = Make.Food(50, 46, 4, 30, 0),
                Station = "piece_cauldron", StationLevel = 3,
                Ingredients = Make.Use(("KM_Rotmos", 1), ("KM_SaltPork", 1))
            },
            new ItemDef
            {
                Id = "KM_AnglerGlowStew", CloneFrom = "SeekerAspic", Tint = Make.Rgb(0.7f, 1f, 0.95f),
                NameEn = "Anglerfish in glowing broth",
                DescEn = "Anglerfish simmered in shell stock with glowing moss. The lure still glows in the bowl.",
                Food = Make.Food(50, 16, 4, 30, 70),
                Station = "piece_cauldron", StationLevel = 5,
                Ingredients = Make.Use(("Fish9", 1), ("KM_GlowMoss", 2), ("KM_ShellStock", 1))
            },
            new ItemDef
            {
                Id = "KM_Fugu", CloneFrom = "Raspberry", NameEn = "Fugu",
                Model = Make.Fillet("F4ECE4", "C8C0B8"),
                DescEn = "Pufferfish sliced paper-thin with horseradish. Exquisite – and one plate in five is prepared a little wrong.",
                Food = Make.Food(100, 34, 6, 30, 0),
                Station = "piece_preptable",
                Ingredients = Make.Use(("Fish12", 1), ("KM_Horseradish", 1))
            },
            new ItemDef
            {
                Id = "KM_MagmafishBroth", CloneFrom = "ScorchingMedley", Tint = Make.Rgb(1f, 0.7f, 0.6f),
                NameEn = "Magmafish broth",
                DescEn = "A magmafish dropped into shell stock with ember pepper. The soup starts boiling on its own.",
                Food = Make.Food(36, 106, 5, 30, 0),
                Station = "KM_piece_HarvestCauldron", StationLevel = 6,
                Ingredients = Make.Use(("Fish11", 1), ("KM_EmberPepper", 1), ("KM_ShellStock", 1))
            },
            new ItemDef
            {
                Id = "KM_Janssons", CloneFrom = "BakedPoteitr", Tint = Make.Rgb(1f, 0.95f, 0.8f),
                NameEn = "Jansson's temptation",
                DescEn = "Poteitr, salted herring and onion baked golden in the stone oven. Nobody remembers who Jansson was – everyone remembers the temptation.",
                Food = Make.Food(36, 88, 5, 30, 44),
                CookFrom = "KM_JanssonsUncooked", CookStation = "piece_oven", CookSeconds = 50
            },
            new ItemDef
            {
                Id = "KM_HotSmokedSalmon", CloneFrom = "Raspberry", NameEn = "Varmrökt lax",
                Model = Make.Fillet("C8603A", "4A5A6A"),
                DescEn = "Northern salmon hot-smoked over iron and juniper or in the smokehouse. Flaky, rich and salty.",
                Food = Make.Food(80, 72, 7, 25, 0),
                CookFrom = "KM_SalmonSide", CookStation = "piece_cookingstation_iron", CookSeconds = 40
            },
            new ItemDef
            {
                Id = "KM_Laxsoppa", CloneFrom = "FishSoup", Tint = Make.Rgb(1f, 0.9f, 0.8f), NameEn = "Laxsoppa",
                DescEn = "Salmon soup with poteitr and dill on shell stock. It warms a whole crew in the frozen north.",
                Food = Make.Food(62, 62, 6, 30, 36),
                Station = "piece_cauldron", StationLevel = 7,
                Ingredients = Make.Use(("KM_SalmonSide", 1), ("Poteitr", 1), ("KM_Dill", 1), ("KM_ShellStock", 1))
            }
        },
        Plants = new[]
        {
            new PlantDef
            {
                // Both pickables clone the dandelion pickable and respawn after 300 minutes. Each
                // pick gives Amount of the named item: 3 periwinkles or 2 kelp. Each reuses its
                // item's mesh and colours at a larger scale (mussels 2 against 1.2, kelp 2.4
                // against 1.3), so it stands out on the ground. The biome argument ORs flag
                // values, so one definition covers three biomes: Swamp, BlackForest and Plains for
                // periwinkles, and Plains, DeepNorth and Mistlands for kelp. The global::
                // qualifier makes Heightmap resolve from the global namespace rather than from
                // anything named Heightmap inside Elvatec. The Serpent drop after this list gives
                // 2 to 4 roe at a 0.4 chance. Roe is the only source of smörgåskaviar.
                Id = "KM_Pickable_Periwinkles", CloneFrom = "Pickable_Dandelion", Item = "KM_Periwinkles", Amount = 3,
                RespawnMinutes = 300,
                Model = Make.Model("mussels", 2f, ("shell", "5A4A3A"), ("inner", "D9C09A")),
                Spawn = Make.Spawn(global::Heightmap.Biome.Swamp | global::Heightmap.Biome.BlackForest | global::Heightmap.Biome.Plains, 3f, 2, 4, 2.0f, 1f, -0.5f, 0.8f, 35f)
            },
            new PlantDef
            {
                Id = "KM_Pickable_Kelp", CloneFrom = "Pickable_Dandelion", Item = "KM_Kelp", Amount = 2,
                RespawnMinutes = 300,
                Model = Make.Model("kelp", 2.4f, ("blade", "5E6B2C"), ("bladder", "857A36")),
                Spawn = Make.Spawn(global::Heightmap.Biome.Plains | global::Heightmap.Biome.DeepNorth | global::Heightmap.Biome.Mistlands, 4f, 1, 3, 3.0f, 3f, -0.5f, 0.5f, 20f)
            }
        },
        Drops = new[]
        {
            new DropDef { Creature = "Serpent", Item = "KM_SerpentRoe", Min = 2, Max = 4, Chance = 0.4f }
        },
        MineDrops = new[]
        {
            new MineDropDef { Source = "Leviathan", Item = "KM_SeaSalt", Min = 1, Max = 2, Chance = 0.4f },
            new MineDropDef { Source = "Leviathan", Item = "KM_BarnacleMeat", Min = 1, Max = 2, Chance = 0.3f },
            new MineDropDef { Source = "Leviathan", Item = "KM_Kelp", Min = 1, Max = 2, Chance = 0.25f },
            new MineDropDef { Source = "Leviathan", Item = "KM_SeaCucumber", Chance = 0.12f },
            new MineDropDef { Source = "Leviathan", Item = "KM_LeviathanPearl", Chance = 0.03f },
            new MineDropDef { Source = "LeviathanLava", Item = "KM_LavaBarnacles", Min = 1, Max = 2, Chance = 0.4f },
            new MineDropDef { Source = "LeviathanLava", Item = "KM_SeaSalt", Chance = 0.3f }
        },
        Feasts = new[]
        {
            new FeastDef
            {
                // The feast takes ten dishes and grants KM_SE_SeaKing. Unlike the recipe items, it
                // sets no Station. The list includes 1 shell bake, 2 bisques and 1 smörgåskaviar,
                // and these are the deepest chains in the set. A shell bake needs an unbaked bake
                // from the prep table with chitin, 2 barnacle meat, a sea cucumber and shell lard,
                // then 50 seconds in piece_oven. Two bisques need 4 shell stock, and each stock
                // cauldron run makes 2, so that is two runs. One roe paste run makes 2 pastes from
                // 3 roe and 1 salt. Changing any ingredient id in this list must follow a rename
                // of that item.
                Id = "KM_FeastSeaKing", CloneFrom = "FeastOceans", NameEn = "Sjökungens bord", Tint = Make.Rgb(0.8f, 0.9f, 1f),
                DescEn = "The sea king's table: Leviathan shell bake, bisque, böckling, grilled barnacles, sea cucumber broth and smörgåskaviar. Place it with the serving tray – you swim faster and longer.",
                Food = Make.Food(58, 58, 4, 50, 0),
                Buff = "KM_SE_SeaKing",
                Ingredients = Make.Use(("KM_ShellBake", 1), ("KM_ShellBisque", 2), ("KM_Bockling", 2), ("KM_GrilledBarnacles", 2), ("KM_SeaCucumberBroth", 2), ("KM_RoePaste", 1))
            }
        }
    };

    /// <summary>
    /// Used for three items: raw barnacle meat, the lava-roasted barnacles and the grilled
    /// barnacles. All three share the barnacle_meat mesh at scale 1.4, and only the meat and shell
    /// colours change. For example, grilled barnacles pass C8945A and 4A4A48. Colours are six-digit
    /// hex strings without a leading sign, the same format as the other Make.Model calls. Changing
    /// the mesh or scale here changes all three items at once.
    /// </summary>
    private static ModelRef Barnacle(string meat, string shell) =>
        Make.Model("barnacle_meat", 1.4f, ("meat", meat), ("shell", shell));
}
