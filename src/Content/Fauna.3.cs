/*
 * Registers three creature types and their related content. A truffle hog is cloned from the boar,
 * a capercaillie from the hen with a chick from the chicken, and a snow hare from the hare, along
 * with a ground nest that yields eggs and a snow-hare cloak. Register runs each builder under
 * Guard, so one failing builder is logged and the others still run. AddNest, PaintPelt and AddCape
 * look up the egg, the pelt and the cloak buff defined in Set, so that content must be registered
 * before Register runs or those steps log and stop. The class also provides shared helpers:
 * TreeNear and CountNearby answer world queries, LogOnce deduplicates error logs, and SourcesOf
 * produces the overview text lines for an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static Elvatec.Content.Biomes.Make;

namespace Elvatec.Content
{
    /// <summary>
    /// Static holder: all state here is process-wide, shared by every creature built from these
    /// prefabs.
    /// </summary>
    internal static class Fauna
    {
        /// <summary>
        /// Prefab ids of the cloned creatures. They also serve as keys for ContentLoader.Token in
        /// AddTranslations and Clone, and Hog and Caper key the Rules table.
        /// </summary>
        public const string Hog = "KM_TruffleHog";
        public const string Piglet = "KM_TruffleHog_piggy";
        public const string HogRagdoll = "KM_TruffleHog_ragdoll";
        public const string Caper = "KM_Capercaillie";
        public const string CaperChick = "KM_CapercaillieChick";
        public const string CaperNest = "KM_CapercaillieNest";
        public const string SnowHare = "KM_SnowHare";
        public const string SnowHareRagdoll = "KM_SnowHare_ragdoll";

        /// <summary>
        /// Item ids referenced by Set, Rules and the builders. CapeEffect names the buff in
        /// Set.Buffs, while Cape is the item that AddCape builds outside Set.
        /// </summary>
        public const string SummerTruffle = "KM_SummerTruffle";
        public const string CaperEgg = "KM_CaperEgg";
        public const string FowlMeat = "KM_FowlMeat";
        public const string SnowHareMeat = "KM_SnowHareMeat";
        public const string SnowHarePelt = "KM_SnowHarePelt";
        public const string Cape = "KM_CapeSnowHare";
        public const string CapeEffect = "KM_SE_SnowHareCape";

        /// <summary>
        /// Used for two hog drops in Set.Drops, the truffle and the boar belly, so changing it
        /// moves both; 0.10 matches the "one in ten" in the truffle description.
        /// </summary>
        public const float TruffleChance = 0.10f;
        /// <summary>
        /// Each scale replaces the template's localScale with a uniform Vector3.one times the
        /// value, so the hog ends up at 1.12 on every axis.
        /// </summary>
        public const float HogScale = 1.12f;
        public const float CaperScale = 1.2f;
        public const float SnowHareScale = 0.9f;
        /// <summary>
        /// The capercaillie value goes to Humanoid.m_runSpeed and the hare value to
        /// Character.m_runSpeed.
        /// </summary>
        public const float CaperRunSpeed = 7f;
        public const float SnowHareRunSpeed = 10f;
        /// <summary>
        /// Assigned to both the adult capercaillie and its chick, so the two share one group.
        /// </summary>
        public const string CaperGroup = "km_tjader";

        /// <summary>
        /// The leading '$' marks a localisation token; AddTranslations strips that first character
        /// to form the dictionary key "km_capercaillienest".
        /// </summary>
        public const string NestName = "$km_capercaillienest";
        public const int NestEggs = 2;
        /// <summary>
        /// 24 × 60 = 1440 minutes, which is set as the nest's respawn time and shown by SourcesOf
        /// as "24 h".
        /// </summary>
        public const float NestRespawnMinutes = 24f * 60f;
        /// <summary>
        /// Passed as the spawn chance of the nest vegetation and printed by SourcesOf as 0.2 × 100
        /// = "20 %".
        /// </summary>
        public const float NestZoneChance = 0.2f;
        /// <summary>
        /// Becomes m_dropChance of the nest's extra drop table, so each pick has a 50 % roll for
        /// feathers.
        /// </summary>
        public const float NestFeatherChance = 0.5f;
        /// <summary>
        /// Pelt count for the cloak recipe in AddCape; SourcesOf prints the same value.
        /// </summary>
        public const int CapePelts = 6;
        /// <summary>
        /// NestModelScale sizes the moss model. NestFlatten squashes the bowl's height and position
        /// and also scales the height at which the eggs sit.
        /// </summary>
        const float NestModelScale = 3.6f;
        const float NestFlatten = 0.5f;
        /// <summary>
        /// Prefab names given to the nest's habitat rule as anchors.
        /// </summary>
        public static readonly string[] NestTrees = { "FirTree", "Pinetree" };

        /// <summary>Zusatzfutter für das Tryffelsvin, zur Kost des Wildschweins hinzu.</summary>
        public static readonly string[] HogExtraFeed =
        {
            "Acorn", "BeechSeeds", "KM_Hazelnuts", "KM_Goosefoot", "KM_Burdock",
        };

        /// <summary>Was einen Tjäder satt macht: Beeren, Samen und Nadelbaum-Zeug.</summary>
        public static readonly string[] CaperFeed =
        {
            "Blueberries", "Raspberry", "BeechSeeds", "BirchSeeds", "PineCone", "FirCone",
            "KM_JuniperBerries", "KM_SpruceTips", "FirConeFrost", "KM_Goosefoot",
            "KM_Rosehips", "KM_BogBilberries", "KM_HempSeeds", "KM_MustardSeeds",
            "GlowWorm",
        };

        /// <summary>
        /// Rules keyed by creature id. SourcesOf scans the values for a matching Item. The *Text
        /// fields are the translation keys added in AddTranslations. For the hog, 1200–1800 s is
        /// listed as "20–30 min" with at most 4 lying nearby, and NeedsTrees adds ", bei Bäumen" to
        /// that line.
        /// </summary>
        internal static readonly Dictionary<string, FaunaRule> Rules = new Dictionary<string, FaunaRule>
        {
            [Hog] = new FaunaRule
            {
                Peaceful = true, IdleTrigger = "consume", IdleChance = 0.30f,
                Item = SummerTruffle, MinSeconds = 1200f, MaxSeconds = 1800f, Cap = 4, CapRange = 12f,
                NeedsTrees = true, TreeRange = 12f,
                PickEffectsOf = "Pickable_Mushroom", Forward = 0.9f,
                HungryText = "km_fauna_hog_hungry", NoTreesText = "km_fauna_hog_notrees",
                FullText = "km_fauna_hog_full",
            },
            [Caper] = new FaunaRule
            {
                Shy = true, IdleTrigger = "consume", IdleChance = 0.2f,
                Item = CaperEgg, MinSeconds = 900f, MaxSeconds = 1500f, Cap = 6, CapRange = 10f,
                Effects = new[] { "fx_chicken_lay_egg" },
                Forward = -0.30f, HungryText = "km_fauna_caper_hungry", FullText = "km_fauna_caper_full",
            },
        };

        /// <summary>
        /// Declarative content: one buff, the food and material items, and extra creature drops for
        /// the three new creatures. The cloak item itself is not here; AddCape builds it and
        /// fetches this buff by CapeEffect.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Tiere",
            Buffs = new[]
            {
                new BuffDef
                {
                    // The buff lists "Cold" as a blocked status; AddCape attaches it to the cloak
                    // as its equip effect.
                    Id = CapeEffect, NameEn = "Snöhare cloak",
                    TooltipEn = "Winter fur on your shoulders. The chill of the night does not reach you – the freezing of the mountains still does.",
                    BlockStatus = new[] { "Cold" },
                },
            },
            Items = new[]
            {
                new ItemDef
                {
                    // The truffle and the egg are cloned from Raspberry and given their own
                    // models; most other entries clone a vanilla food and tint it.
                    Id = SummerTruffle, CloneFrom = "Raspberry", NameEn = "Summer truffle",
                    Model = Model("truffle", 1.4f, ("truffle", "7A5C40")),
                    DescEn = "A knobbly brown truffle from under the roots of the forest – milder than the black ones of the mist. Only a tryffelsvin can sniff them out: one in ten carries a truffle, and a tame, well-fed one digs them up near trees.",
                    Food = Food(10f, 16f, 1, 15f, 0f),
                },
                new ItemDef
                {
                    Id = "KM_TruffleSoup", CloneFrom = "OnionSoup", Tint = Rgb(0.80f, 0.66f, 0.50f),
                    NameEn = "Tryffelsoppa",
                    DescEn = "Mushrooms simmered in bone stock, with a summer truffle shaved over the bowl. Smells like the forest after rain.",
                    Food = Food(24f, 44f, 3, 30f, 0f), Station = "KM_piece_HarvestCauldron", StationLevel = 1,
                    Ingredients = Use((SummerTruffle, 1), ("Mushroom", 2), ("KM_BoneStock", 1)),
                },
                new ItemDef
                {
                    Id = "KM_TruffleBoar", CloneFrom = "CookedMeat", Tint = Rgb(0.82f, 0.70f, 0.58f),
                    NameEn = "Tryffelfläsk",
                    DescEn = "Boar roast larded with summer truffle and basted in its own fat. The hog found it, the boar pays for it.",
                    Food = Food(48f, 20f, 3, 30f, 0f), Station = "KM_piece_HunterCauldron", StationLevel = 1,
                    Ingredients = Use(("CookedMeat", 1), (SummerTruffle, 1), ("KM_Lard", 1)),
                },
                new ItemDef
                {
                    Id = "KM_TruffleSausageRaw", CloneFrom = "Sausages", Tint = Rgb(0.9f, 0.78f, 0.72f),
                    NameEn = "Raw tryffelkorv",
                    DescEn = "Boar meat and chopped summer truffle stuffed into entrails. Grill it on the iron cooking station.",
                    Station = "piece_preptable", Amount = 2, Ingredients = Use(("RawMeat", 2), ("Entrails", 2), (SummerTruffle, 1)),
                },
                new ItemDef
                {
                    Id = "KM_TruffleSausage", CloneFrom = "Sausages", Tint = Rgb(0.62f, 0.48f, 0.40f),
                    NameEn = "Tryffelkorv",
                    DescEn = "A dark, fragrant sausage speckled with summer truffle. Fit for a jarl's table.",
                    Food = Food(56f, 24f, 3, 30f, 0f), CookFrom = "KM_TruffleSausageRaw",
                    CookStation = "piece_cookingstation_iron", CookSeconds = 35f,
                },
                new ItemDef
                {
                    Id = Fauna.FowlMeat, CloneFrom = "ChickenMeat", Tint = Rgb(0.78f, 0.52f, 0.50f),
                    NameEn = "Wild fowl",
                    DescEn = "Dark, lean meat of a tjäder, the big shy fowl of the Black Forest. It tastes of pine and berries.",
                },
                new ItemDef
                {
                    Id = "KM_RoastFowl", CloneFrom = "CookedChickenMeat", Tint = Rgb(0.80f, 0.62f, 0.50f),
                    NameEn = "Roast tjäder",
                    DescEn = "Wild fowl roasted over the fire until the skin crackles.",
                    Food = Food(38f, 14f, 2, 20f, 0f), CookFrom = Fauna.FowlMeat, CookStation = "piece_cookingstation", CookSeconds = 25f,
                },
                new ItemDef
                {
                    Id = Fauna.CaperEgg, CloneFrom = "Raspberry", NameEn = "Tjäder egg", StackSize = 20, Weight = 0.3f,
                    Model = Model("plum", 1.3f, ("skin", "CDB68E"), ("stem", "CDB68E")),
                    DescEn = "A small buff egg from a ground nest at the foot of a fir or pine in the Black Forest. A tame, well-fed tjäder lays one now and then.",
                },
                new ItemDef
                {
                    Id = "KM_CaperStew", CloneFrom = "DeerStew", Tint = Rgb(0.72f, 0.62f, 0.50f),
                    NameEn = "Tjädergryta",
                    DescEn = "Wild fowl stewed with chanterelles and juniper – the smell of a hunter's cabin in autumn.",
                    Food = Food(44f, 22f, 3, 30f, 0f), Station = "KM_piece_HunterCauldron", StationLevel = 1,
                    Ingredients = Use((FowlMeat, 1), ("KM_Chanterelles", 2), ("KM_JuniperBerries", 2)),
                },
                new ItemDef
                {
                    Id = "KM_ForestOmelette", CloneFrom = "MushroomOmelette", Tint = Rgb(1f, 0.86f, 0.55f),
                    NameEn = "Skogsomelett",
                    DescEn = "Tjäder eggs folded around golden chanterelles and a little wild leek.",
                    Food = Food(28f, 38f, 3, 25f, 0f), Station = "piece_cauldron", StationLevel = 1,
                    Ingredients = Use((Fauna.CaperEgg, 2), ("KM_Chanterelles", 2), ("KM_WildLeek", 1)),
                },
                new ItemDef
                {
                    Id = "KM_TruffleEggs", CloneFrom = "CookedEgg", Tint = Rgb(0.95f, 0.85f, 0.70f),
                    NameEn = "Tryffelägg",
                    DescEn = "Tjäder eggs stirred slowly in lard with shaved summer truffle. It takes a hog and a hen to make it.",
                    Food = Food(36f, 36f, 3, 30f, 0f), Station = "piece_cauldron", StationLevel = 1,
                    Ingredients = Use((Fauna.CaperEgg, 2), (SummerTruffle, 1), ("KM_Lard", 1)),
                },
                new ItemDef
                {
                    Id = Fauna.SnowHareMeat, CloneFrom = "HareMeat", Tint = Rgb(1f, 0.82f, 0.82f),
                    NameEn = "Snöhare meat",
                    DescEn = "Pale, tender meat of a snow hare from the Mountains. Whoever caught it was quick or patient.",
                },
                new ItemDef
                {
                    Id = "KM_RoastSnowHare", CloneFrom = "CookedHareMeat", Tint = Rgb(1f, 0.88f, 0.76f),
                    NameEn = "Roast snöhare",
                    DescEn = "Snow hare roasted over the fire. Lean, quick food for a cold climb.",
                    Food = Food(44f, 18f, 3, 20f, 0f), CookFrom = Fauna.SnowHareMeat, CookStation = "piece_cookingstation", CookSeconds = 25f,
                },
                new ItemDef
                {
                    Id = "KM_SnowHareStew", CloneFrom = "DeerStew", Tint = Rgb(0.95f, 0.82f, 0.62f),
                    NameEn = "Hargryta",
                    DescEn = "Snow hare braised with wild thyme and onion until it falls from the bone.",
                    Food = Food(56f, 34f, 3, 30f, 0f), Station = "KM_piece_HunterCauldron", StationLevel = 3,
                    Ingredients = Use((Fauna.SnowHareMeat, 1), ("KM_WildThyme", 2), ("Onion", 1)),
                },
                new ItemDef
                {
                    Id = Fauna.SnowHarePelt, CloneFrom = "ScaleHide", NameEn = "Snöhare pelt",
                    Weight = 0.5f, StackSize = 20,
                    DescEn = "Thick white winter fur of a snow hare. Six of them make a cloak at the workbench.",
                },
            },
            Drops = new[]
            {
                new DropDef { Creature = Fauna.Hog, Item = Fauna.SummerTruffle, Chance = Fauna.TruffleChance },
                new DropDef { Creature = Fauna.Hog, Item = "KM_BoarFat", Chance = 0.25f },
                new DropDef { Creature = Fauna.Hog, Item = "KM_BoarBelly", Chance = Fauna.TruffleChance },
                new DropDef { Creature = Fauna.Caper, Item = Fauna.FowlMeat, LevelMultiplier = true },
                new DropDef { Creature = Fauna.Caper, Item = "Feathers", Min = 1, Max = 2, LevelMultiplier = true },
                new DropDef { Creature = Fauna.CaperChick, Item = "Feathers", Chance = 0.5f },
                new DropDef { Creature = Fauna.SnowHare, Item = Fauna.SnowHareMeat, LevelMultiplier = true },
                new DropDef { Creature = Fauna.SnowHare, Item = Fauna.SnowHarePelt, LevelMultiplier = true },
            },
        };

        internal static readonly HashSet<Character> Peaceful = new HashSet<Character>();

        /// <summary>
        /// Locations already reported by LogOnce; because the set only grows, each location is
        /// logged once per process.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Layer mask for TreeNear, built lazily on the first call; 0 means not built yet.
        /// </summary>
        static int treeMask;

        /// <summary>Woher ein Item kommt, als Zeilen für die Übersicht.</summary>
        public static IEnumerable<string> SourcesOf(string id)
        {
            // Lazy iterator: nothing is evaluated until the caller enumerates. For CaperEgg it
            // yields the capercaillie rule line, "15–25 min, höchstens 6", followed by the nest
            // line.
            foreach (var entry in Rules.Where(r => r.Value.Item == id))
            {
                FaunaRule rule = entry.Value;
                // The "0" format rounds minutes to whole numbers, so a MinSeconds of 900 prints as
                // 15 and 1500 as 25.
                yield return "zahmes, sattes Tier (" + entry.Key + (rule.NeedsTrees ? ", bei Bäumen" : string.Empty) + "): 1 pro "
                    + $"{rule.MinSeconds / 60f:0}–{rule.MaxSeconds / 60f:0} min, höchstens {rule.Cap} liegen herum";
            }
            // Eggs have a second source, the nest, whose line is built from the nest constants
            // rather than from Rules.
            if (id == CaperEgg)
                yield return $"Tjäder-Nest (BlackForest, am Fuß von Fichten und Kiefern, {NestZoneChance * 100f:0} % der Gebiete): "
                    + $"{NestEggs} pro Nest, neues Gelege nach {NestRespawnMinutes / 60f:0} h";
            // The "4 Leather scraps" here is fixed text matching the requirement in AddCape, so
            // the two must be changed together.
            if (id == SnowHarePelt)
                yield return $"wird zum Snöhare cloak (Werkbank 2: {CapePelts} Felle, 4 Leather scraps; hält 'Cold' ab)";
        }

        /// <summary>
        /// Writes into the caller's dictionary and overwrites any existing entry. Creature and
        /// cloak keys use ContentLoader.Token, the same form Clone and AddCape put after '$'; the
        /// cloak description key adds "_desc" exactly as AddCape's Description does.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(Hog)] = "Tryffelsvin";
            english[ContentLoader.Token(Piglet)] = "Tryffelsvin piglet";
            english[ContentLoader.Token(Caper)] = "Tjäder";
            english[ContentLoader.Token(CaperChick)] = "Tjäder chick";
            english[ContentLoader.Token(SnowHare)] = "Snöhare";
            english[NestName.Substring(1)] = "Tjäder nest";
            english[ContentLoader.Token(Cape)] = "Snöhare cloak";
            english[ContentLoader.Token(Cape) + "_desc"] = "A short cloak of white snow hare pelts. Light as snowfall and warm enough that the chill of the night never reaches you. It will not save you from the freezing of the mountains – for that you need wolf fur.";
            // These keys are the HungryText, NoTreesText and FullText values of Rules, so renaming
            // one requires changing both places.
            english["km_fauna_hog_hungry"] = "is too hungry to go rooting";
            english["km_fauna_hog_notrees"] = "sniffs about, but finds no tree roots here";
            english["km_fauna_hog_full"] = "has dug up enough for now";
            english["km_fauna_caper_hungry"] = "is too hungry to lay";
            english["km_fauna_caper_full"] = "will not lay while eggs lie about";
        }

        /// <summary>Jeder Fehlschlag wird gemeldet – ein Tierchen, das fehlt, fällt auf.</summary>
        public static void Register()
        {
            // Every step gets its own try/catch, so a missing template in one, say "Boar", leaves
            // the hare, nest and cloak still registered.
            Guard("Tryffelsvin", AddHog);
            Guard("Tjäder", AddCapercaillie);
            Guard("Tjäder-Nest", AddNest);
            Guard("Snöhare", AddSnowHare);
            Guard("Snöhare-Fell", PaintPelt);
            Guard("Snöhare-Umhang", AddCape);
        }

        /// <summary>
        /// Recolours the existing pelt item prefab in place. A missing item or a Repaint count of 0
        /// logs a warning and leaves the old icon.
        /// </summary>
        static void PaintPelt()
        {
            var item = ContentLoader.GetItem(SnowHarePelt);
            if (item == null || FaunaLook.Repaint(item.ItemPrefab, "snow", FaunaLook.SnowHare) == 0)
            {
                Jotunn.Logger.LogWarning($"{SnowHarePelt}: Fell nicht umgefärbt");
                return;
            }
            // The icon is rendered after repainting so it shows the new colours; a null render
            // keeps the original icons.
            var icon = Visuals.RenderIcon(item.ItemPrefab);
            if (icon) item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
        }

        /// <summary>
        /// Catches every exception from the step and logs it with the German label and the full
        /// exception text, then returns normally.
        /// </summary>
        static void Guard(string what, System.Action add)
        {
            try { add(); }
            catch (System.Exception e) { Jotunn.Logger.LogError($"Tiere: {what} fehlgeschlagen: {e}"); }
        }

        /// <summary>
        /// A spawn config is optional: the piglet and the chick get none here and are only wired in
        /// as offspring by the callers. Returns null when the template has no Character, and every
        /// caller stops on null.
        /// </summary>
        static CustomCreature Clone(string id, string template, SpawnConfig spawn = null)
        {
            var config = new CreatureConfig();
            if (spawn != null) config.AddSpawnConfig(spawn);
            var creature = new CustomCreature(id, template, config);
            var character = creature.Prefab ? creature.Prefab.GetComponent<Character>() : null;
            if (!character) { Jotunn.Logger.LogError($"{id}: Tier-Vorlage '{template}' fehlt"); return null; }
            // The display name becomes "$" plus the token, which is the key AddTranslations fills.
            character.m_name = $"${ContentLoader.Token(id)}";
            // Applied to every spawn entry Jotunn built from the config; creatures without a spawn
            // config have an empty list, so nothing changes for them.
            foreach (var spawnData in creature.Spawns) spawnData.m_groupRadius = 5; // ein paar zusammen
            return creature;
        }

        /// <summary>
        /// A false return from AddCreature is only logged; the creature is then not registered and
        /// nothing is retried.
        /// </summary>
        static void Add(CustomCreature creature)
        {
            if (!CreatureManager.Instance.AddCreature(creature))
                Jotunn.Logger.LogError($"{creature}: Tier konnte nicht registriert werden");
        }

        /// <summary>
        /// Shared spawn settings for all three creatures: groups of 1–2, minimum altitude 0.5 and
        /// at most level 3. The hog call gives max 2, interval 600, chance 10 and distance 80.
        /// </summary>
        static SpawnConfig Encounter(string name, Heightmap.Biome biome, int max, float interval, float chance, float distance) =>
            new SpawnConfig
            {
                Name = name, Biome = biome, MaxSpawned = max, SpawnInterval = interval, SpawnChance = chance,
                SpawnDistance = distance, MinGroupSize = 1, MaxGroupSize = 2, MinAltitude = 0.5f, MaxLevel = 3,
            };

        static void AddHog()
        {
            var spawn = Encounter(Fauna.Hog, Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 2, 600, 10f, 80f);
            // Restricts the hog to forested spots, the same flag set for the capercaillie.
            spawn.SpawnOutsideForest = false;
            var creature = Clone(Fauna.Hog, "Boar", spawn);
            var piglet = Clone(Piglet, "Boar_piggy");
            // Both clones must exist; if either failed, neither the hog nor the piglet is
            // registered.
            if (creature is null || piglet is null) return;
            // Hogs only spawn above level 1 at 800 or more from the world centre.
            foreach (var spawnData in creature.Spawns) spawnData.m_levelUpMinCenterDistance = 800f;
            var boar = creature.Prefab;
            boar.transform.localScale = Vector3.one * Fauna.HogScale;
            FaunaLook.Repaint(boar, "hog", FaunaLook.Hog);
            FaunaLook.Repaint(piglet.Prefab, "hog", FaunaLook.Hog);
            // The ragdoll is swapped as well so the corpse matches the recoloured body.
            SwapRagdoll(boar, Fauna.HogRagdoll, "hog", FaunaLook.Hog);

            // The hog can be provoked, leaves player buildings alone, and eats the boar's vanilla
            // diet plus HogExtraFeed.
            var monster = boar.GetComponent<MonsterAI>();
            if (monster)
            {
                monster.m_aggravatable = true;
                monster.m_attackPlayerObjects = false;
                monster.m_consumeItems = Fauna.Feed(monster.m_consumeItems, Fauna.HogExtraFeed);
            }
            // Breeding yields the cloned piglet, and the piglet grows back into this hog; emptying
            // the alternate list stops it growing into any other prefab.
            if (boar.GetComponent<Procreation>() is { } procreation) procreation.m_offspring = piglet.Prefab;
            if (piglet.Prefab.GetComponent<Growup>() is { } growup)
            {
                growup.m_grownPrefab = boar;
                growup.m_altGrownPrefabs = new List<Growup.GrownEntry>(); // nur die Sau
            }

            // Added to the adult only; the piglet prefab gets no FaunaAnimal.
            boar.AddComponent<FaunaAnimal>();
            Fauna.Add(piglet);
            Fauna.Add(creature);
        }

        static void AddCapercaillie()
        {
            // Black Forest only, at most 2 per area, interval 500, chance 10, distance 64.
            var spawn = Encounter(Fauna.Caper, Heightmap.Biome.BlackForest, 2, 500, 10f, 64f);
            spawn.SpawnOutsideForest = false;
            var creature = Clone(Fauna.Caper, "Hen", spawn);
            var chick = Clone(Fauna.CaperChick, "Chicken");
            if (creature is null || chick is null) return;
            var hen = creature.Prefab;
            hen.transform.localScale = Vector3.one * Fauna.CaperScale;
            FaunaLook.Repaint(hen, "tjader", FaunaLook.Capercaillie);
            FaunaLook.Repaint(chick.Prefab, "tjader", FaunaLook.Capercaillie);

            // The hen clone keeps no default items and runs at CaperRunSpeed.
            var humanoid = hen.GetComponent<Humanoid>();
            if (humanoid)
            {
                humanoid.m_group = Fauna.CaperGroup;
                humanoid.m_defaultItems = Array.Empty<GameObject>();
                humanoid.m_runSpeed = Fauna.CaperRunSpeed;
            }
            if (chick.Prefab.GetComponent<Character>() is { } characterChick) characterChick.m_group = Fauna.CaperGroup;
            var monster = hen.GetComponent<MonsterAI>();
            if (monster)
            {
                // Flight settings for the capercaillie: no fleeing when unalerted, a low-health
                // threshold of 2 and a very long time-since-hurt value, with a view range of 25.
                monster.m_fleeIfNotAlerted = false;
                monster.m_fleeIfLowHealth = 2f;
                monster.m_fleeTimeSinceHurt = 999999999f;
                monster.m_attackPlayerObjects = false;
                monster.m_viewRange = 25f;
                // Starts from an empty list, so the hen's vanilla diet is dropped and only
                // CaperFeed names that resolve to item prefabs remain.
                monster.m_consumeItems = Fauna.Feed(new List<ItemDrop>(), Fauna.CaperFeed);
            }
            // Wild capercaillie spawn untamed even though the template is a hen.
            if (hen.GetComponent<Tameable>() is { } tameable) tameable.m_startsTamed = false;
            if (hen.GetComponent<Procreation>() is { } procreation)
            {
                procreation.m_offspring = chick.Prefab;
                // At most 6 creatures, a pregnancy duration of 120 and a spawn offset of 0.6.
                procreation.m_maxCreatures = 6;
                procreation.m_pregnancyDuration = 120f;
                procreation.m_spawnOffset = 0.6f;
            }
            if (chick.Prefab.GetComponent<Growup>() is { } growup)
            {
                growup.m_grownPrefab = hen;
                growup.m_altGrownPrefabs = new List<Growup.GrownEntry>();
                growup.m_inheritTame = true;               // zahmes Küken wird zahmer Tjäder, nicht wilder
            }

            // Both template drop lists are emptied; the Drops in Set name fowl meat and feathers
            // for these ids.
            ClearDrops(hen);
            ClearDrops(chick.Prefab);
            hen.AddComponent<FaunaAnimal>();
            Fauna.Add(chick);
            Fauna.Add(creature);
        }

        static void AddSnowHare()
        {
            // Mountain spawn, up to 3 per area, interval 400, chance 10 and distance 40, and only
            // on slopes up to 40 degrees.
            var spawn = Encounter(Fauna.SnowHare, Heightmap.Biome.Mountain, 3, 400, 10f, 40f);
            spawn.MaxTilt = 40f;
            var creature = Clone(Fauna.SnowHare, "Hare", spawn);
            if (creature is null) return;
            var hare = creature.Prefab;
            hare.transform.localScale = Vector3.one * Fauna.SnowHareScale;
            FaunaLook.Repaint(hare, "snow", FaunaLook.SnowHare);
            SwapRagdoll(hare, Fauna.SnowHareRagdoll, "snow", FaunaLook.SnowHare);

            // Faster and more agile than the template: run speed 10, walk speed 4.5 and higher
            // turn rates.
            var character = hare.GetComponent<Character>();
            character.m_runSpeed = Fauna.SnowHareRunSpeed;
            character.m_speed = 4.5f;
            character.m_turnSpeed = 250f;
            character.m_runTurnSpeed = 400f;
            // Perception and flight of the hare: it sees 30 within 90°, hears 20, and flees over
            // 30 within 60°, rechecking every 1.2.
            var animalAI = hare.GetComponent<AnimalAI>();
            if (animalAI)
            {
                animalAI.m_viewRange = 30f;
                animalAI.m_viewAngle = 90f;
                animalAI.m_hearRange = 20f;
                animalAI.m_fleeRange = 30f;
                animalAI.m_fleeAngle = 60f;
                animalAI.m_fleeInterval = 1.2f;
            }

            // Template drops are removed; Set.Drops lists meat and pelt for this id.
            ClearDrops(hare);
            Fauna.Add(creature);
        }

        /// <summary>
        /// Adds a CharacterDrop when the prefab has none, so there is always a component to hold
        /// drops, then replaces its list with an empty one.
        /// </summary>
        static void ClearDrops(GameObject prefab)
        {
            var drop = prefab.GetComponent<CharacterDrop>();
            if (!drop) drop = prefab.AddComponent<CharacterDrop>();
            drop.m_drops = new List<CharacterDrop.Drop>();
        }

        /// <summary>Vanilla-Futter plus Mod-Futter, ohne Doppelte.</summary>
        static List<ItemDrop> Feed(List<ItemDrop> template, string[] extra)
        {
            // Copies the template so the prefab's original list is not mutated; a null template
            // starts the copy empty.
            var feed = new List<ItemDrop>(template ?? new List<ItemDrop>());
            foreach (string name in extra)
            {
                // Names that do not resolve to a prefab with an ItemDrop are skipped silently.
                // Duplicates are detected by reference, so an item already in the vanilla list is
                // not added twice.
                var prefab = PrefabManager.Instance.GetPrefab(name);
                var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (item && !feed.Contains(item)) feed.Add(item);
            }
            return feed;
        }

        /// <summary>Ersetzt den Todes-Ragdoll des Tieres durch einen geklonten, umgefärbten Prefab.</summary>
        static void SwapRagdoll(GameObject prefab, string id, string look, FaunaLook.Painter painter)
        {
            // Uses the first death-effect prefab that has a Ragdoll component: it clones that
            // prefab under the new id, recolours it and registers it, then points the effect entry
            // at the clone. Later ragdolls are left alone, and with no ragdoll nothing changes.
            foreach (var data in prefab.GetComponent<Character>().m_deathEffects.m_effectPrefabs)
            {
                if (data == null || !data.m_prefab || !data.m_prefab.GetComponent<Ragdoll>()) continue;
                var ragdoll = PrefabManager.Instance.CreateClonedPrefab(id, data.m_prefab);
                if (!ragdoll) return;                           // muss bleiben, was es war
                FaunaLook.Repaint(ragdoll, look, painter);
                PrefabManager.Instance.AddPrefab(ragdoll);
                data.m_prefab = ragdoll;
                return;
            }
        }

        // ------------------------------------------------------------------ Tjädernest

        static void AddNest()
        {
            // The nest is a dandelion pickable reshaped into a moss bowl. The pickable and the egg
            // prefab are required, while feathers are optional.
            var nest = PrefabManager.Instance.CreateClonedPrefab(Fauna.CaperNest, "Pickable_Dandelion");
            var pickable = nest ? nest.GetComponent<Pickable>() : null;
            var egg = PrefabManager.Instance.GetPrefab(Fauna.CaperEgg);
            var feather = PrefabManager.Instance.GetPrefab("Feathers");
            if (!pickable || !egg)
            {
                Jotunn.Logger.LogError($"{Fauna.CaperNest}: Vorlage 'Pickable_Dandelion' oder Item '{Fauna.CaperEgg}' fehlt");
                return;
            }

            // The dandelion's hide object is destroyed unless it is the root itself, which would
            // destroy the whole nest. All old colliders go too, leaving the new sphere as the only
            // one.
            GameObject flower = pickable.m_hideWhenPicked;
            if (flower && flower != nest) UnityEngine.Object.DestroyImmediate(flower);
            Models.RemoveOriginal(nest);
            foreach (var collider in nest.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);

            // Moosmulde mit vier Eiern
            var hide = new GameObject("km_nest") { layer = nest.layer };
            // The new child keeps the nest's layer and will serve as the part hidden when picked.
            hide.transform.SetParent(nest.transform, false);
            var moss = Model("moss_clump", Fauna.NestModelScale, ("moss", "7A6E44"));
            var eggModel = Model("plum", 1.15f, ("skin", "D8C49A"), ("stem", "D8C49A"));
            var bowl = Models.Attach(hide.transform, moss, Vector3.zero, Quaternion.identity, 1f, true);
            // If the moss model could not be attached, the nest is never registered.
            if (!bowl) return;
            // Widened to 1.25 on X and Z and halved in height; halving the local Y offset keeps
            // the bottom of the bowl at the same ground height.
            bowl.transform.localScale = Vector3.Scale(bowl.transform.localScale, new Vector3(1.25f, Fauna.NestFlatten, 1.25f)); // breit und flach
            bowl.transform.localPosition = new Vector3(0, bowl.transform.localPosition.y * Fauna.NestFlatten, 0);             // Boden auf der Erde

            // Eggs rest at 70 % of the flattened moss height; moss 0.4 tall gives 0.4 × 0.5 × 0.7
            // = 0.14.
            float topY = Models.Size(moss).y * Fauna.NestFlatten * 0.7f;
            Models.Attach(hide.transform, eggModel, new Vector3(-0.07f, topY, 0.035f), Quaternion.Euler(90f, 20f, 0f), 1f, false);
            Models.Attach(hide.transform, eggModel, new Vector3(0.06f, topY, 0.065f), Quaternion.Euler(90f, 140f, 0f), 1f, false);
            Models.Attach(hide.transform, eggModel, new Vector3(0.035f, topY, -0.07f), Quaternion.Euler(90f, 260f, 0f), 1f, false);
            Models.Attach(hide.transform, eggModel, new Vector3(-0.05f, topY + 0.01f, -0.055f), Quaternion.Euler(80f, 60f, 0f), 1f, false);

            // A 0.30 radius sphere centred 0.08 up gives the nest something to interact with.
            var trigger = hide.AddComponent<SphereCollider>();     // greifbar
            trigger.center = new Vector3(0, 0.08f, 0);
            trigger.radius = 0.30f;

            // Picking hides the moss and eggs, gives 2 eggs and regrows after 1440 minutes.
            pickable.m_hideWhenPicked = hide;
            pickable.m_itemPrefab = egg;
            pickable.m_amount = Fauna.NestEggs;                    // zwei am offenen Nest
            pickable.m_overrideName = Fauna.NestName;
            pickable.m_respawnTimeMinutes = Fauna.NestRespawnMinutes;
            pickable.m_spawnOffset = 0.25f;
            // Picking trains no skill, gives no bonus yield and is not treated as harvestable.
            pickable.m_pickRaiseSkill = Skills.SkillType.None;
            pickable.m_bonusYieldAmount = 0;
            pickable.m_harvestable = false;
            // One roll at NestFeatherChance. If the Feathers prefab is missing the table stays
            // empty and only eggs drop.
            pickable.m_extraDrops = new DropTable
            {
                m_dropMin = 1, m_dropMax = 1, m_dropChance = Fauna.NestFeatherChance,
            };
            if (feather)
                pickable.m_extraDrops.m_drops.Add(new DropTable.DropData { m_item = feather, m_stackMin = 1, m_stackMax = 2, m_weight = 1f });

            // 20 % der Wälder, dort am Fuß von Fichten und Pinien
            var vegetation = Forest(Spawn(Heightmap.Biome.BlackForest, Fauna.NestZoneChance, 1, 1, 3f, 0f, 1f, 1000f, 30f), 0f, 1.15f);
            // The habitat rule names the fir and pine prefabs as anchors, with a search radius of
            // 10 and a KeepChance of 0.
            Habitat.Attach(nest, new HabitatRule
            {
                Kind = HabitatKind.TreeFoot, Anchors = Fauna.NestTrees, SearchRadius = 10f, KeepChance = 0,
            });
            // Registered as vegetation using the Black Forest spawn config above with its 0.2
            // chance.
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(nest, false, vegetation));
        }

        // -------------------------------------------------------------- Schneehasenumhang

        static void AddCape()
        {
            // Name and description carry '$' plus the tokens AddTranslations fills.
            var config = new ItemConfig
            {
                Name = $"${ContentLoader.Token(Fauna.Cape)}",
                Description = $"${ContentLoader.Token(Fauna.Cape)}_desc",
                CraftingStation = CraftingStations.Workbench, MinStationLevel = 2,
            };
            // Six pelts and four leather scraps at a level-2 workbench, matching the text in
            // SourcesOf.
            config.AddRequirement(Fauna.SnowHarePelt, Fauna.CapePelts);
            config.AddRequirement("LeatherScraps", 4);
            // Cloned from the deer hide cape; a missing template is logged and no item is added.
            var item = new CustomItem(Fauna.Cape, "CapeDeerHide", config);    // als Umhang am Rückenplatz
            if (!item.ItemPrefab) { Jotunn.Logger.LogError($"{Fauna.Cape}: Vorlage CapeDeerHide fehlt"); return; }

            var shared = item.ItemDrop.m_itemData.m_shared;
            // Limits the cloak to one quality level.
            shared.m_maxQuality = 1;                          // ein Umhang, keine Stufen
            // The buff from Set is worn as the equip effect; if it cannot be found the cloak has
            // none, and its icon is not copied.
            var effect = ContentLoader.GetStatusEffect(Fauna.CapeEffect);
            shared.m_equipStatusEffect = effect;
            // A near-white tint applied while keeping the template's texture.
            Visuals.Apply(item.ItemPrefab, null, PaintKeep("CapeDeerHide", Rgb(0.93f, 0.93f, 0.96f))); // weißer Hasenpelz, Fell-Textur bleibt

            // A rendered icon replaces the item icon and doubles as the buff icon; a failed render
            // keeps both unchanged.
            var icon = Visuals.RenderIcon(item.ItemPrefab);
            if (icon)
            {
                shared.m_icons = new[] { icon };
                if (effect) effect.m_icon = icon;
            }
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// HashSet.Add returns false for a location already seen, so only the first exception per
        /// location is logged and later ones, even different ones, are dropped.
        /// </summary>
        internal static void LogOnce(string where, System.Exception e)
        {
            if (Logged.Add(where)) Jotunn.Logger.LogError($"Tiere ({where}): {e}");
        }

        /// <summary>
        /// Any collider within range whose parent chain has a TreeBase counts as a tree, so stumps
        /// or logs carrying TreeBase would count too if they exist. If none of the four layers
        /// exists, GetMask yields 0 and the mask is rebuilt on the next call.
        /// </summary>
        internal static bool TreeNear(Vector3 position, float range)
        {
            if (treeMask == 0) treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            foreach (var collider in Physics.OverlapSphere(position, range, treeMask))
                if (collider && collider.GetComponentInParent<TreeBase>()) return true;
            return false;
        }

        /// <summary>
        /// Scans every live ItemDrop and compares squared distance against range², with the
        /// boundary included, to avoid a square root. Matching drops add their stack size with a
        /// minimum of 1, so stacks of 3 and 0 in range count as 4.
        /// </summary>
        internal static int CountNearby(string item, Vector3 position, float range)
        {
            int count = 0;
            float rangeSqr = range * range;
            foreach (var drop in ItemDrop.s_instances)
            {
                if (!drop) continue;
                if ((drop.transform.position - position).sqrMagnitude <= rangeSqr && Utils.GetPrefabName(drop.gameObject) == item)
                    count += Mathf.Max(1, drop.m_itemData?.m_stack ?? 1);
            }
            return count;
        }
    }
}
