/*
 * Adds land creatures cloned from vanilla templates (a truffle hog from Boar, a tjäder from Hen, a
 * snow hare from Hare), a pickable tjäder nest and a snow hare cloak, plus their items, drops and
 * buff. Set holds the item, drop and buff data, and Rules says what each tame, fed creature
 * produces. SourcesOf and AddTranslations turn this data into text. Register runs every builder
 * through Guard, so a failing builder is logged and the rest still run. A creature builder clones
 * its template with Clone, repaints it, swaps its ragdoll, sets star looks with SetStars, adjusts
 * AI and drops, then registers it with Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Elvatec.Content.Biomes;
using UnityEngine;
using static Elvatec.Content.Biomes.Make;

namespace Elvatec.Content
{
    // =========================================================================
    // Land fauna:
    //   Tryffelsvin   Boar/Boar_piggy – digs up summer truffles near trees when tame
    //   Tjäder        Hen/Chicken     – lays eggs when tame, nests at the foot of firs and pines
    //   Snöhare       Hare            – meat and pelt, six pelts make a cloak
    // =========================================================================
    internal static partial class Fauna
    {
        /// <summary>
        /// Creature and item prefab ids. Creature names are also turned into localisation tokens
        /// through ContentLoader.Token, both in Clone and in AddTranslations.
        /// </summary>
        public const string Hog       = "KM_TruffleHog";      // × Boar
        public const string Piglet    = "KM_TruffleHog_piggy";
        public const string HogRagdoll = "KM_TruffleHog_ragdoll";
        public const string Caper     = "KM_Capercaillie";    // × Hen
        public const string CaperChick = "KM_CapercaillieChick";
        public const string CaperNest = "KM_CapercaillieNest";
        public const string SnowHare  = "KM_SnowHare";        // × Hare
        public const string SnowHareRagdoll = "KM_SnowHare_ragdoll";
        public const string SummerTruffle = "KM_SummerTruffle";
        public const string CaperEgg   = "KM_CaperEgg";
        public const string FowlMeat  = "KM_FowlMeat";
        public const string SnowHareMeat = "KM_SnowHareMeat";
        public const string SnowHarePelt = "KM_SnowHarePelt";
        public const string Cape      = "KM_CapeSnowHare";
        public const string CapeEffect = "KM_SE_SnowHareCape";

        /// <summary>
        /// Used as the drop chance of both the summer truffle and the boar belly on a killed hog,
        /// so 0.1 gives each a one-in-ten chance.
        /// </summary>
        public const float TruffleChance = 0.1f;

        /// <summary>
        /// Uniform factors written to the root transform of each creature prefab. SetStars runs
        /// afterwards and multiplies star scales by its LevelEffects transform's X scale, so star
        /// sizes build on these when that component sits on the root.
        /// </summary>
        public const float HogScale      = 1.12f;
        public const float CaperScale    = 1.2f;
        public const float SnowHareScale = 0.9f;
        /// <summary>
        /// These replace the template's m_runSpeed: on the Humanoid for the tjäder and on the
        /// Character for the snow hare.
        /// </summary>
        public const float CaperRunSpeed = 7f;
        public const float SnowHareRunSpeed = 10f;
        /// <summary>
        /// Given to both the adult tjäder and its chick as m_group, so the two share one group.
        /// </summary>
        public const string CaperGroup   = "km_tjader";

        // tjäder nest: 2 eggs, a new clutch after 24 h
        public const string NestName   = "$km_capercaillienest";
        /// <summary>
        /// A picked nest yields NestEggs eggs and regrows after NestRespawnMinutes; 1,440 minutes
        /// is the 24 hours that SourcesOf prints.
        /// </summary>
        public const int    NestEggs   = 2;
        public const float  NestRespawnMinutes = 1_440f;
        /// <summary>
        /// Passed to the nest's vegetation spawn in AddNest; SourcesOf reports it as 20 % of zones.
        /// </summary>
        public const float  NestZoneChance     = 0.2f;

        /// <summary>
        /// Tree prefab names that the nest's habitat rule anchors to, so nests appear at the foot
        /// of these trees.
        /// </summary>
        public static readonly string[] NestTrees = { "FirTree", "Pinetree" };
        /// <summary>
        /// Chance for the nest's single extra-drop roll, which gives one or two feathers when the
        /// Feathers prefab exists.
        /// </summary>
        public const float  NestFeatherChance  = 0.5f;

        /// <summary>
        /// Pelts per cloak, used by the recipe in AddCape and quoted in SourcesOf.
        /// </summary>
        public const int CapePelts = 6;

        // The mound model is cloned, spread and flattened so it sits on the forest floor.
        private const float NestModelScale = 3.6f;
        /// <summary>
        /// The mound's height and its local Y position are both multiplied by this, and AddNest
        /// derives the egg height from it too.
        /// </summary>
        private const float NestFlatten    = 0.5f;

        // ---- taming -----------------------------------------------------------
        public static readonly string[] HogExtraFeed = { "Acorn", "BeechSeeds", "KM_Hazelnuts", "KM_Goosefoot", "KM_Burdock" };
        /// <summary>
        /// Unlike the hog's list, this replaces the hen's feed entirely, because AddCapercaillie
        /// passes Feed an empty template.
        /// </summary>
        public static readonly string[] CaperFeed = { "Blueberries", "Raspberry", "BeechSeeds", "BirchSeeds", "PineCone", "FirCone", "KM_JuniperBerries", "KM_SpruceTips", "FirConeFrost", "KM_Goosefoot", "KM_Rosehips", "KM_BogBilberries", "KM_HempSeeds", "KM_MustardSeeds", "GlowWorm" };

        // ---- what tame, fed animals produce ---------------------------------------
        internal static readonly Dictionary<string, FaunaRule> Rules = new Dictionary<string, FaunaRule>
        {
            [Hog] = new FaunaRule
            {
                Peaceful = true, IdleTrigger = "consume", IdleChance = 0.3f,
                Item = SummerTruffle, MinSeconds = 1_200f, MaxSeconds = 1_800f, Cap = 4,
                CapRange = 12f, NeedsTrees = true, TreeRange = 12f, PickEffectsOf = "Pickable_Mushroom",
                Forward = 0.9f, HungryText = "km_fauna_hog_hungry",
                NoTreesText = "km_fauna_hog_notrees", FullText = "km_fauna_hog_full"
            },
            [Caper] = new FaunaRule
            {
                Shy = true, IdleTrigger = "consume", IdleChance = 0.2f,
                Item = CaperEgg, MinSeconds = 900f, MaxSeconds = 1_500f, Cap = 6,
                CapRange = 10f, Effects = new[] { "fx_chicken_lay_egg" }, Forward = -0.3f,
                HungryText = "km_fauna_caper_hungry", FullText = "km_fauna_caper_full"
            },
            [Penguin] = new FaunaRule
            {
                Peaceful = true, IdleTrigger = "consume", IdleChance = 0.15f,
                Item = PenguinDown, MinSeconds = 1_200f, MaxSeconds = 1_800f, Cap = 4,
                CapRange = 10f, Forward = -0.3f,
                HungryText = "km_fauna_penguin_hungry", FullText = "km_fauna_penguin_full"
            }
        };

        /// <summary>
        /// Static content for the land group. It holds one buff that blocks the Cold status and
        /// becomes the cloak's equip effect in AddCape. It also holds food and material items
        /// cloned from vanilla templates with a tint or a new model, and extra drops keyed by
        /// creature prefab name. Drops marked LevelMultiplier scale with the creature's level.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Tiere",
            Buffs = new[]
            {
                new BuffDef { Id = CapeEffect, NameEn = "Snöhare cloak",
                    TooltipEn = "Winter fur on your shoulders. The chill of the night does not reach you – the freezing of the mountains still does.",
                    BlockStatus = new[] { "Cold" } }
            },
            Items = new[]
            {
                new ItemDef
                {
                    // Built on the Raspberry item, so it behaves as a plain pickup food with a new
                    // truffle model. The hog drops it on death at TruffleChance and also produces
                    // it under its rule in Rules.
                    Id = SummerTruffle, CloneFrom = "Raspberry", NameEn = "Summer truffle",
                    Model = Make.Model("truffle", 1.4f, ("truffle", "7A5C40")),
                    DescEn = "A knobbly brown truffle from under the roots of the forest – milder than the black ones of the mist. Only a tryffelsvin can sniff them out: one in ten carries a truffle, and a tame, well-fed one digs them up near trees.",
                    Food = Make.Food(10f, 16f, 1f, 15f, 0f)
                },
                new ItemDef
                {
                    Id = "KM_TruffleSoup", CloneFrom = "OnionSoup", Tint = Rgb(0.8f, 0.66f, 0.5f),
                    NameEn = "Tryffelsoppa",
                    DescEn = "Mushrooms simmered in bone stock, with a summer truffle shaved over the bowl. Smells like the forest after rain.",
                    Food = Make.Food(24f, 44f, 3f, 30f, 0f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 1,
                    Ingredients = Use((SummerTruffle, 1), ("Mushroom", 2), ("KM_BoneStock", 1))
                },
                new ItemDef
                {
                    Id = "KM_TruffleBoar", CloneFrom = "CookedMeat", Tint = Rgb(0.82f, 0.7f, 0.58f),
                    NameEn = "Tryffelfläsk",
                    DescEn = "Boar roast larded with summer truffle and basted in its own fat. The hog found it, the boar pays for it.",
                    Food = Make.Food(48f, 20f, 3f, 30f, 0f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 1,
                    Ingredients = Use(("CookedMeat", 1), (SummerTruffle, 1), ("KM_Lard", 1))
                },
                new ItemDef
                {
                    Id = "KM_TruffleSausageRaw", CloneFrom = "Sausages", Tint = Rgb(0.9f, 0.78f, 0.72f),
                    NameEn = "Raw tryffelkorv", Station = "piece_preptable", Amount = 2,
                    DescEn = "Boar meat and chopped summer truffle stuffed into entrails. Grill it on the iron cooking station.",
                    Ingredients = Use(("RawMeat", 2), ("Entrails", 2), (SummerTruffle, 1))
                },
                new ItemDef
                {
                    Id = "KM_TruffleSausage", CloneFrom = "Sausages", Tint = Rgb(0.62f, 0.48f, 0.4f),
                    NameEn = "Tryffelkorv", DescEn = "A dark, fragrant sausage speckled with summer truffle. Fit for a jarl's table.",
                    Food = Make.Food(56f, 24f, 3f, 30f, 0f),
                    CookFrom = "KM_TruffleSausageRaw",
                    CookStation = "piece_cookingstation_iron", CookSeconds = 35f
                },
                new ItemDef
                {
                    Id = FowlMeat, CloneFrom = "ChickenMeat", Tint = Rgb(0.78f, 0.52f, 0.5f),
                    NameEn = "Wild fowl",
                    DescEn = "Dark, lean meat of a tjäder, the big shy fowl of the Black Forest. It tastes of pine and berries."
                },
                new ItemDef
                {
                    Id = "KM_RoastFowl", CloneFrom = "CookedChickenMeat", Tint = Rgb(0.8f, 0.62f, 0.5f),
                    NameEn = "Roast tjäder", DescEn = "Wild fowl roasted over the fire until the skin crackles.",
                    Food = Make.Food(38f, 14f, 2f, 20f, 0f),
                    CookFrom = FowlMeat, CookStation = "piece_cookingstation", CookSeconds = 25f
                },
                new ItemDef
                {
                    Id = CaperEgg, CloneFrom = "Raspberry", NameEn = "Tjäder egg", StackSize = 20, Weight = 0.3f,
                    Model = Make.Model("plum", 1.3f, ("skin", "CDB68E"), ("stem", "CDB68E")),
                    DescEn = "A small buff egg from a ground nest at the foot of a fir or pine in the Black Forest. A tame, well-fed tjäder lays one now and then."
                },
                new ItemDef
                {
                    Id = "KM_CaperStew", CloneFrom = "DeerStew", Tint = Rgb(0.72f, 0.62f, 0.5f),
                    NameEn = "Tjädergryta",
                    DescEn = "Wild fowl stewed with chanterelles and juniper – the smell of a hunter's cabin in autumn.",
                    Food = Make.Food(44f, 22f, 3f, 30f, 0f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 1,
                    Ingredients = Use((FowlMeat, 1), ("KM_Chanterelles", 2), ("KM_JuniperBerries", 2))
                },
                new ItemDef
                {
                    Id = "KM_ForestOmelette", CloneFrom = "MushroomOmelette", Tint = Rgb(1f, 0.86f, 0.55f),
                    NameEn = "Skogsomelett",
                    DescEn = "Tjäder eggs folded around golden chanterelles and a little wild leek.",
                    Food = Make.Food(28f, 38f, 3f, 25f, 0f),
                    Station = "piece_cauldron", StationLevel = 1,
                    Ingredients = Use((CaperEgg, 2), ("KM_Chanterelles", 2), ("KM_WildLeek", 1))
                },
                new ItemDef
                {
                    Id = "KM_TruffleEggs", CloneFrom = "CookedEgg", Tint = Rgb(0.95f, 0.85f, 0.7f),
                    NameEn = "Tryffelägg",
                    DescEn = "Tjäder eggs stirred slowly in lard with shaved summer truffle. It takes a hog and a hen to make it.",
                    Food = Make.Food(36f, 36f, 3f, 30f, 0f),
                    Station = "piece_cauldron", StationLevel = 1,
                    Ingredients = Use((CaperEgg, 2), (SummerTruffle, 1), ("KM_Lard", 1))
                },
                new ItemDef
                {
                    Id = SnowHareMeat, CloneFrom = "HareMeat", Tint = Rgb(1f, 0.82f, 0.82f),
                    NameEn = "Snöhare meat",
                    DescEn = "Pale, tender meat of a snow hare from the Mountains. Whoever caught it was quick or patient."
                },
                new ItemDef
                {
                    Id = "KM_RoastSnowHare", CloneFrom = "CookedHareMeat", Tint = Rgb(1f, 0.88f, 0.76f),
                    NameEn = "Roast snöhare", DescEn = "Snow hare roasted over the fire. Lean, quick food for a cold climb.",
                    Food = Make.Food(44f, 18f, 3f, 20f, 0f),
                    CookFrom = SnowHareMeat, CookStation = "piece_cookingstation", CookSeconds = 25f
                },
                new ItemDef
                {
                    Id = "KM_SnowHareStew", CloneFrom = "DeerStew", Tint = Rgb(0.95f, 0.82f, 0.62f),
                    NameEn = "Hargryta",
                    DescEn = "Snow hare braised with wild thyme and onion until it falls from the bone.",
                    Food = Make.Food(56f, 34f, 3f, 30f, 0f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 3,
                    Ingredients = Use((SnowHareMeat, 1), ("KM_WildThyme", 2), ("Onion", 1))
                },
                new ItemDef
                {
                    Id = SnowHarePelt, CloneFrom = "ScaleHide", NameEn = "Snöhare pelt", Weight = 0.5f, StackSize = 20,
                    DescEn = "Thick white winter fur of a snow hare. Six of them make a cloak at the workbench."
                }
            },
            Drops = new[]
            {
                new DropDef { Creature = Hog, Item = SummerTruffle, Chance = TruffleChance },
                new DropDef { Creature = Hog, Item = "KM_BoarFat", Chance = 0.25f },
                new DropDef { Creature = Hog, Item = "KM_BoarBelly", Chance = TruffleChance },
                new DropDef { Creature = Caper, Item = FowlMeat, LevelMultiplier = true },
                new DropDef { Creature = Caper, Item = "Feathers", Min = 1, Max = 2, LevelMultiplier = true },
                new DropDef { Creature = CaperChick, Item = "Feathers", Chance = 0.5f },
                new DropDef { Creature = SnowHare, Item = SnowHareMeat, LevelMultiplier = true },
                new DropDef { Creature = SnowHare, Item = SnowHarePelt, LevelMultiplier = true }
            }
        };

        internal static readonly HashSet<Character> Peaceful = new HashSet<Character>();
        /// <summary>
        /// Holds every where key that LogOnce has already reported, so each key logs only its first
        /// exception.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Yields one German description line for each way to obtain an item. There is one line per
        /// rule whose Item matches, plus fixed lines for the nest egg and the cloak pelt. An item
        /// with no source yields nothing, and a tjäder egg yields two lines: its rule line and its
        /// nest line.
        /// </summary>
        public static IEnumerable<string> SourcesOf(string id)
        {
            foreach (var rule in Rules.Where(r => r.Value.Item == id))
            {
                var faunaRule = rule.Value;
                // Seconds become whole minutes. The hog's 1,200–1,800 s prints as 20–30 min, with
                // its Cap of 4 as the most lying about. The tree note appears only for rules with
                // NeedsTrees.
                yield return "zahmes, sattes Tier (" + rule.Key + (faunaRule.NeedsTrees ? ", bei Bäumen" : "") + "): 1 pro " +
                             $"{faunaRule.MinSeconds / 60f:0}–{faunaRule.MaxSeconds / 60f:0} min, höchstens {faunaRule.Cap} liegen herum";
            }
            // 0.2 × 100 prints as 20 %, and 1,440 / 60 prints as 24 h.
            if (id == CaperEgg) yield return
                $"Tjäder-Nest (BlackForest, am Fuß von Fichten und Kiefern, {NestZoneChance * 100:0} % der Gebiete): " +
                $"{NestEggs} pro Nest, neues Gelege nach {NestRespawnMinutes / 60:0} h";
            // The four leather scraps are written out here by hand and match the recipe in
            // AddCape.
            if (id == SnowHarePelt) yield return $"wird zum Snöhare cloak (Werkbank 2: {CapePelts} Felle, 4 Leather scraps; hält 'Cold' ab)";
        }

        /// <summary>
        /// Fills English strings keyed by localisation token and overwrites existing entries. It
        /// calls AddPenguinTranslations, which in turn calls AddFrostTranslations, so this one call
        /// covers the whole partial class.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(Hog)] = "Tryffelsvin";
            english[ContentLoader.Token(Piglet)] = "Tryffelsvin piglet";
            english[ContentLoader.Token(Caper)] = "Tjäder";
            english[ContentLoader.Token(CaperChick)] = "Tjäder chick";
            english[ContentLoader.Token(SnowHare)] = "Snöhare";
            // NestName already carries the leading $ used for m_overrideName, so it is stripped
            // here to get the bare key.
            english[NestName.Substring(1)] = "Tjäder nest";
            english[ContentLoader.Token(Cape)] = "Snöhare cloak";
            // The _desc key matches the Description token that AddCape puts on the recipe.
            english[ContentLoader.Token(Cape) + "_desc"] =
                "A short cloak of white snow hare pelts. Light as snowfall and warm enough that the chill of the night never reaches you. It will not save you from the freezing of the mountains – for that you need wolf fur.";
            // These keys are the HungryText, NoTreesText and FullText values named in Rules.
            english["km_fauna_hog_hungry"] = "is too hungry to go rooting";
            english["km_fauna_hog_notrees"] = "sniffs about, but finds no tree roots here";
            english["km_fauna_hog_full"] = "has dug up enough for now";
            english["km_fauna_caper_hungry"] = "is too hungry to lay";
            english["km_fauna_caper_full"] = "will not lay while eggs lie about";
            AddPenguinTranslations(english);
        }

        // ---- registration ------------------------------------------------------

        public static void Register()
        {
            // Builders run in this order. AddNest and PaintPelt look up items from the content
            // sets and log and stop if those are absent, so the content sets must be loaded before
            // Register.
            Guard("Tryffelsvin", AddHog);
            Guard("Tjäder", AddCapercaillie);
            Guard("Tjäder-Nest", AddNest);
            Guard("Snöhare", AddSnowHare);
            Guard("Snöhare-Fell", PaintPelt);
            Guard("Snöhare-Umhang", AddCape);
            // The last four builders are defined in the other partial files of this class.
            Guard("Pingvin", AddPenguin);
            Guard("Frysling", AddFrysling);
            Guard("Ren", AddReindeer);
            Guard("Daunen-Umhang", AddDownCape);
        }

        /// <summary>
        /// Repaints the hare pelt item in the snow hare's colours and renders a new icon for it.
        /// </summary>
        private static void PaintPelt()
        {
            // Nothing further happens unless the pelt item exists and Repaint reports at least one
            // change.
            var pelt = ContentLoader.GetItem(SnowHarePelt);
            if (pelt == null || FaunaLook.Repaint(pelt.ItemPrefab, "snow", FaunaLook.SnowHare) == 0)
            {
                Jotunn.Logger.LogWarning("KM_SnowHarePelt: Fell nicht umgefärbt");
                return;
            }
            // The icon is re-rendered only after a successful repaint; if rendering returns
            // nothing, the old icon stays.
            var icon = Visuals.RenderIcon(pelt.ItemPrefab);
            if (icon) pelt.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
        }

        /// <summary>
        /// Catches any exception from a builder and logs it with the label, so Register goes on
        /// with the next builder.
        /// </summary>
        private static void Guard(string what, Action add)
        {
            try { add(); }
            catch (Exception e) { Jotunn.Logger.LogError($"Tiere: {what} fehlgeschlagen: {e}"); }
        }

        /// <summary>
        /// Builds a CustomCreature from a vanilla template with an optional spawn rule. It returns
        /// null after logging when the template prefab is absent or has no Character, and every
        /// caller checks for null before touching the prefab. Otherwise it sets the display name to
        /// the $ token of the id and a group radius of 5 on every spawn entry.
        /// </summary>
        private static CustomCreature Clone(string id, string template, SpawnConfig spawn = null)
        {
            var config = new CreatureConfig();
            if (spawn != null) config.AddSpawnConfig(spawn);
            var creature = new CustomCreature(id, template, config);
            var character = creature.Prefab ? creature.Prefab.GetComponent<Character>() : null;
            if (!character)
            {
                Jotunn.Logger.LogError($"{id}: Tier-Vorlage '{template}' fehlt");
                return null;
            }
            character.m_name = "$" + ContentLoader.Token(id);
            foreach (var spawnData in creature.Spawns) spawnData.m_groupRadius = 5f;
            return creature;
        }

        /// <summary>
        /// Registers the creature with Jotunn's CreatureManager. A rejected creature is only
        /// logged, and nothing is thrown.
        /// </summary>
        private static void Add(CustomCreature creature)
        {
            if (!CreatureManager.Instance.AddCreature(creature))
                Jotunn.Logger.LogError($"{creature}: Tier konnte nicht registriert werden");
        }

        /// <summary>
        /// Shared spawn rule for the land creatures: groups of one or two, minimum altitude 0.5,
        /// and MaxLevel 3. MaxLevel 3 allows up to two stars, matching the two entries in each star
        /// array. Callers override single fields afterwards, as AddReindeer does with MaxGroupSize.
        /// </summary>
        private static SpawnConfig Encounter(string name, Heightmap.Biome biome, int max, float interval, float chance, float distance)
        {
            return new SpawnConfig
            {
                Name = name, Biome = biome, MaxSpawned = max, SpawnInterval = interval,
                SpawnChance = chance, SpawnDistance = distance, MinGroupSize = 1, MaxGroupSize = 2,
                MinAltitude = 0.5f, MaxLevel = 3
            };
        }

        /// <summary>
        /// Builds the truffle hog from Boar and its piglet from Boar_piggy, and links them both
        /// ways. The hog's Procreation spawns the new piglet, and the piglet's Growup grows into
        /// the hog. If either clone fails, neither is registered.
        /// </summary>
        private static void AddHog()
        {
            var spawn = Encounter(Hog, Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, max: 2, interval: 600f, chance: 10f, distance: 80f);
            // Keeps hog spawns inside forest in both biomes.
            spawn.SpawnOutsideForest = false;
            var hog = Clone(Hog, "Boar", spawn);
            var piglet = Clone(Piglet, "Boar_piggy");
            if (hog == null || piglet == null) return;
            // Sets to 800 the minimum distance from the world centre at which a spawned hog may
            // level up.
            foreach (var spawnData in hog.Spawns) spawnData.m_levelUpMinCenterDistance = 800f;
            var prefab = hog.Prefab;
            prefab.transform.localScale = Vector3.one * HogScale;
            // recolour before the corpse is cloned, so the ragdoll keeps the hog's hide
            FaunaLook.Repaint(prefab, "hog", FaunaLook.Hog);
            FaunaLook.Repaint(piglet.Prefab, "hog", FaunaLook.Hog);
            SwapRagdoll(prefab, HogRagdoll, "hog", FaunaLook.Hog);
            SetStars(prefab, HogStars);
            var ai = prefab.GetComponent<MonsterAI>();
            if (ai)
            {
                ai.m_aggravatable = true;
                // Keeps the hog from targeting player-built objects.
                ai.m_attackPlayerObjects = false;
                ai.m_consumeItems = Feed(ai.m_consumeItems, HogExtraFeed);
            }
            var procreation = prefab.GetComponent<Procreation>();
            // Without this, tame hogs would breed the vanilla boar piglet instead of the truffle
            // piglet.
            if (procreation) procreation.m_offspring = piglet.Prefab;
            var grown = piglet.Prefab.GetComponent<Growup>();
            if (grown)
            {
                grown.m_grownPrefab = prefab;
                grown.m_altGrownPrefabs = new List<Growup.GrownEntry>();  // drop Boar's alternative grown forms
            }
            // Attached to the adult only; the piglet does not get it.
            prefab.AddComponent<FaunaAnimal>();
            Add(piglet);
            Add(hog);
        }

        /// <summary>
        /// Builds the tjäder from Hen and its chick from Chicken, links breeding and growth, and
        /// gives both the same group. It also empties their template drops; Set lists the drops for
        /// both.
        /// </summary>
        private static void AddCapercaillie()
        {
            var spawn = Encounter(Caper, Heightmap.Biome.BlackForest, max: 2, interval: 500f, chance: 10f, distance: 64f);
            spawn.SpawnOutsideForest = false;
            var hen = Clone(Caper, "Hen", spawn);
            var chick = Clone(CaperChick, "Chicken");
            if (hen == null || chick == null) return;
            var prefab = hen.Prefab;
            prefab.transform.localScale = Vector3.one * CaperScale;
            FaunaLook.Repaint(prefab, "tjader", FaunaLook.Capercaillie);
            FaunaLook.Repaint(chick.Prefab, "tjader", FaunaLook.Capercaillie);
            SetStars(prefab, CaperStars);
            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid)
            {
                humanoid.m_group = CaperGroup;
                humanoid.m_defaultItems = Array.Empty<GameObject>();
                humanoid.m_runSpeed = CaperRunSpeed;
            }
            var chickCharacter = chick.Prefab.GetComponent<Character>();
            if (chickCharacter) chickCharacter.m_group = CaperGroup;
            var ai = prefab.GetComponent<MonsterAI>();
            if (ai)
            {
                ai.m_fleeIfNotAlerted = false;
                ai.m_fleeIfLowHealth = 2f;
                // A time-since-hurt window of 1e9 seconds makes any hurt count as recent for the
                // rest of a session.
                ai.m_fleeTimeSinceHurt = 1e9f;
                ai.m_attackPlayerObjects = false;
                ai.m_viewRange = 25f;
                ai.m_consumeItems = Feed(new List<ItemDrop>(), CaperFeed);
            }
            var tameable = prefab.GetComponent<Tameable>();
            // Forces the wild state whatever the Hen template sets, so tjäder have to be tamed.
            if (tameable) tameable.m_startsTamed = false;
            var procreation = prefab.GetComponent<Procreation>();
            if (procreation)
            {
                procreation.m_offspring = chick.Prefab;
                // Breeding is limited by a count of six creatures, and each pregnancy lasts 120 s.
                procreation.m_maxCreatures = 6;
                procreation.m_pregnancyDuration = 120f;
                procreation.m_spawnOffset = 0.6f;   // keep the chick out of the hen's collider
            }
            var grown = chick.Prefab.GetComponent<Growup>();
            if (grown)
            {
                grown.m_grownPrefab = prefab;
                grown.m_altGrownPrefabs = new List<Growup.GrownEntry>();
                // The grown tjäder keeps the chick's tame state.
                grown.m_inheritTame = true;
            }
            ClearDrops(prefab);
            ClearDrops(chick.Prefab);
            prefab.AddComponent<FaunaAnimal>();
            Add(chick);
            Add(hen);
        }

        /// <summary>
        /// Builds the snow hare from Hare for the Mountain, allowing slopes up to a tilt of 40.
        /// Unlike the hog and the tjäder, it gets no feed list and no FaunaAnimal component.
        /// </summary>
        private static void AddSnowHare()
        {
            var spawn = Encounter(SnowHare, Heightmap.Biome.Mountain, max: 3, interval: 400f, chance: 10f, distance: 40f);
            spawn.MaxTilt = 40f;
            var hare = Clone(SnowHare, "Hare", spawn);
            if (hare == null) return;
            var prefab = hare.Prefab;
            prefab.transform.localScale = Vector3.one * SnowHareScale;
            FaunaLook.Repaint(prefab, "snow", FaunaLook.SnowHare);
            SwapRagdoll(prefab, SnowHareRagdoll, "snow", FaunaLook.SnowHare);
            SetStars(prefab, HareStars);
            var character = prefab.GetComponent<Character>();
            // GetComponent<Character> is not null-checked here because Clone already returned null
            // when the template had no Character.
            character.m_runSpeed = SnowHareRunSpeed; character.m_speed = 4.5f; character.m_turnSpeed = 250f; character.m_runTurnSpeed = 400f;
            // The pattern tests the AnimalAI against Unity's null state, so the hare's AI settings
            // are skipped when the template has no AnimalAI.
            if (prefab.GetComponent<AnimalAI>() is var ai && ai)
            {
                ai.m_viewRange = 30f; ai.m_viewAngle = 90f; ai.m_hearRange = 20f;
                ai.m_fleeRange = 30f; ai.m_fleeAngle = 60f; ai.m_fleeInterval = 1.2f;
            }
            ClearDrops(prefab);
            Add(hare);
        }

        /// <summary>
        /// Makes sure a CharacterDrop component exists, adding one if the template has none, and
        /// empties its drop list.
        /// </summary>
        private static void ClearDrops(GameObject prefab)
        {
            var drops = prefab.GetComponent<CharacterDrop>();
            if (!drops) drops = prefab.AddComponent<CharacterDrop>();
            drops.m_drops = new List<CharacterDrop.Drop>();
        }

        // a feed list plus extra items by prefab name; unknown names are skipped
        private static List<ItemDrop> Feed(List<ItemDrop> template, string[] extra)
        {
            // Copies the template list, so the template creature's own feed stays unchanged. A
            // null template starts empty, and names already in the list are not added twice.
            var feed = new List<ItemDrop>(template ?? new List<ItemDrop>());
            foreach (var name in extra)
            {
                var item = PrefabManager.Instance.GetPrefab(name);
                var itemDrop = item ? item.GetComponent<ItemDrop>() : null;
                if (itemDrop && !feed.Contains(itemDrop)) feed.Add(itemDrop);
            }
            return feed;
        }

        /// <summary>Clone the death ragdoll and dress it for the species.</summary>
        private static void SwapRagdoll(GameObject prefab, string id, string look, FaunaLook.Painter painter)
        {
            // Character is assumed present because every caller's prefab came from Clone. Only the
            // first death effect that carries a Ragdoll is replaced, and if none has one, nothing
            // changes.
            var death = prefab.GetComponent<Character>().m_deathEffects.m_effectPrefabs;
            foreach (var effect in death)
            {
                if (effect == null || !effect.m_prefab || !effect.m_prefab.GetComponent<Ragdoll>()) continue;
                // The clone takes the species ragdoll id as its prefab name. It is repainted
                // before it is registered and wired in.
                var clone = PrefabManager.Instance.CreateClonedPrefab(id, effect.m_prefab);
                if (!clone) return; // keep the vanilla carcass
                FaunaLook.Repaint(clone, look, painter);
                PrefabManager.Instance.AddPrefab(clone);
                // Points the death effect at the clone, so a dead creature leaves the recoloured
                // carcass.
                effect.m_prefab = clone;
                return;
            }
        }

        /// <summary>
        /// The tjäder nest: a pickable moss mound with a clutch of eggs at the foot of firs and pines.
        /// </summary>
        private static void AddNest()
        {
            // Builds the nest from the Dandelion pickable. It strips the template's visible model
            // and every collider, then hangs a flattened moss mound, four egg models and a sphere
            // collider on a new pivot. The pivot becomes m_hideWhenPicked, so mound and eggs
            // vanish together when picked. Finally the nest is registered as BlackForest
            // vegetation tied to the foot of nest trees.
            var nest = PrefabManager.Instance.CreateClonedPrefab(CaperNest, "Pickable_Dandelion");
            var pickable = nest ? nest.GetComponent<Pickable>() : null;
            var egg = PrefabManager.Instance.GetPrefab(CaperEgg);
            var feather = PrefabManager.Instance.GetPrefab("Feathers");
            // The feather prefab is optional; only the pickable and the egg item are required.
            if (!pickable || !egg)
            {
                Jotunn.Logger.LogError($"{CaperNest}: Vorlage 'Pickable_Dandelion' oder Item '{CaperEgg}' fehlt");
                return;
            }
            var shown = pickable.m_hideWhenPicked;
            // Removes the dandelion's own picked-state object, but leaves the nest root when the
            // template points at it.
            if (shown && shown != nest) UnityEngine.Object.DestroyImmediate(shown);
            Models.RemoveOriginal(nest);
            // All template colliders go, inactive ones included, so the sphere added below is the
            // nest's only collider.
            foreach (var collider in nest.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            var pivot = new GameObject("km_nest") { layer = nest.layer };
            pivot.transform.SetParent(nest.transform, false);
            var mound = Make.Model("moss_clump", NestModelScale, ("moss", "7A6E44"));
            var eggModel = Make.Model("plum", 1.15f, ("skin", "D8C49A"), ("stem", "D8C49A"));
            var visual = Models.Attach(pivot.transform, mound, Vector3.zero, Quaternion.identity, 1f, true);
            // If the mound cannot be attached, the nest is abandoned before the pickable is
            // configured or any vegetation is registered.
            if (!visual) return;
            // Widens X and Z by 1.25 and halves the height. The local Y position is halved as
            // well, so the lowered mound keeps its proportion to the pivot.
            visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(1.25f, NestFlatten, 1.25f));
            visual.transform.localPosition = new Vector3(0f, visual.transform.localPosition.y * NestFlatten, 0f);
            // the eggs lie in the hollow, below the crest of the flattened mound
            var eggY = Models.Size(mound).y * NestFlatten * 0.7f;
            // Four eggs are shown while a pick yields NestEggs. Each egg gets its own offset and
            // turn, so the clutch looks scattered.
            Models.Attach(pivot.transform, eggModel, new Vector3(-0.07f, eggY, 0.035f), Quaternion.Euler(90f, 20f, 0f), 1f, false);
            Models.Attach(pivot.transform, eggModel, new Vector3(0.06f, eggY, 0.065f), Quaternion.Euler(90f, 140f, 0f), 1f, false);
            Models.Attach(pivot.transform, eggModel, new Vector3(0.035f, eggY, -0.07f), Quaternion.Euler(90f, 260f, 0f), 1f, false);
            Models.Attach(pivot.transform, eggModel, new Vector3(-0.05f, eggY + 0.01f, -0.055f), Quaternion.Euler(80f, 60f, 0f), 1f, false);
            // A radius of 0.3, centred just above the pivot, is the target the player aims at to
            // pick the nest.
            var sphere = pivot.AddComponent<SphereCollider>();
            sphere.center = new Vector3(0f, 0.08f, 0f);
            sphere.radius = 0.3f;
            pickable.m_hideWhenPicked = pivot;
            pickable.m_itemPrefab = egg;
            // Two eggs per pick, a 24-hour respawn, no skill raised, no bonus yield, and not
            // harvestable.
            pickable.m_amount = NestEggs;
            pickable.m_overrideName = NestName;
            pickable.m_respawnTimeMinutes = NestRespawnMinutes;
            pickable.m_spawnOffset = 0.25f;
            pickable.m_pickRaiseSkill = Skills.SkillType.None;
            pickable.m_bonusYieldAmount = 0;
            pickable.m_harvestable = false;
            // One roll at 50 %. The table stays empty if the Feathers prefab is not found, and
            // then that roll gives nothing.
            pickable.m_extraDrops = new DropTable { m_dropMin = 1, m_dropMax = 1, m_dropChance = NestFeatherChance };
            if (feather) pickable.m_extraDrops.m_drops.Add(new DropTable.DropData { m_item = feather, m_stackMin = 1, m_stackMax = 2, m_weight = 1f });
            // Places nests in the BlackForest at the zone chance NestZoneChance, through the
            // Biomes helpers Spawn and Forest.
            var veg = Biomes.Make.Forest(Biomes.Make.Spawn(Heightmap.Biome.BlackForest, NestZoneChance, 1, 1, 3f, 0f, 1f, 1000f, 30f), 0f, 1.15f);
            // Ties each nest to the foot of a fir or pine found within a search radius of 10.
            Habitat.Attach(nest, new HabitatRule { Kind = HabitatKind.TreeFoot, Anchors = NestTrees, SearchRadius = 10f, KeepChance = 0f });
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(nest, false, veg));
        }

        // ---- the cape itself -----------------------------------------------------

        private static void AddCape()
        {
            // Builds the cloak from CapeDeerHide with a level 2 workbench recipe: six pelts and
            // four scraps, with per-level amounts of 0 because max quality is 1. It takes the cape
            // buff as its equip effect, a white repaint, and a freshly rendered icon that it
            // shares with the buff.
            var recipe = new ItemConfig
            {
                Name = "$" + ContentLoader.Token(Cape),
                Description = "$" + ContentLoader.Token(Cape) + "_desc",
                CraftingStation = CraftingStations.Workbench, MinStationLevel = 2
            };
            recipe.AddRequirement(SnowHarePelt, CapePelts, 0);
            recipe.AddRequirement("LeatherScraps", 4, 0);
            var cape = new CustomItem(Cape, "CapeDeerHide", recipe);
            // A missing template leaves ItemPrefab empty, and then nothing is registered.
            if (!cape.ItemPrefab)
            {
                Jotunn.Logger.LogError($"{Cape}: Vorlage CapeDeerHide fehlt");
                return;
            }
            var shared = cape.ItemDrop.m_itemData.m_shared;
            shared.m_maxQuality = 1;
            // The status effect is the buff from Set. If it is absent, the cloak gets no equip
            // effect and the icon is not copied to it.
            var status = ContentLoader.GetStatusEffect(CapeEffect);
            shared.m_equipStatusEffect = status;
            Visuals.Apply(cape.ItemPrefab, null, Make.PaintKeep("CapeDeerHide", Make.Rgb(0.93f, 0.93f, 0.96f)));
            var icon = Visuals.RenderIcon(cape.ItemPrefab);
            if (icon)
            {
                shared.m_icons = new[] { icon };
                if (status) status.m_icon = icon;
            }
            ItemManager.Instance.AddItem(cape);
        }

        // ---- helpers -----------------------------------------------------------

        internal static void LogOnce(string where, Exception e) { if (Logged.Add(where)) Jotunn.Logger.LogError($"Tiere ({where}): {e}"); }

        /// <summary>
        /// The layer mask is computed on first use and cached; 0 means not computed yet.
        /// </summary>
        private static int treeMask;
        /// <summary>
        /// Returns true when any collider on these layers within the range radius has a TreeBase on
        /// itself or a parent.
        /// </summary>
        internal static bool TreeNear(Vector3 position, float range)
        {
            if (treeMask == 0) treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            foreach (var collider in Physics.OverlapSphere(position, range, treeMask))
                if (collider && collider.GetComponentInParent<TreeBase>()) return true;
            return false;
        }

        /// <summary>How many items of a kind lie on the ground within a radius (stack sizes counted).</summary>
        internal static int CountNearby(string item, Vector3 position, float range)
        {
            // Scans every live ItemDrop and compares squared distance against range squared, which
            // avoids a square root. It adds the stack sizes of drops whose prefab name matches. A
            // stack of 3 and a stack of 1 in range count as 4, and a stack of 0 or an absent item
            // data still counts as 1.
            var count = 0;
            foreach (var itemDrop in ItemDrop.s_instances)
            {
                if (!itemDrop) continue;
                if ((itemDrop.transform.position - position).sqrMagnitude > range * range) continue;
                if (Utils.GetPrefabName(itemDrop.gameObject) == item) count += Mathf.Max(1, itemDrop.m_itemData?.m_stack ?? 1);
            }
            return count;
        }

        // ---- stars -------------------------------------------------------------

        internal static readonly Dictionary<string, LevelEffects.LevelSetup[]> StarLooks = new Dictionary<string, LevelEffects.LevelSetup[]>();

        /// <summary>
        /// Two setups per creature, one per star. Star takes the scale, then hue, saturation and
        /// value shifts.
        /// </summary>
        private static readonly LevelEffects.LevelSetup[] HogStars =
        {
            Star(1.1f, 0.03f, 0.2f, -0.08f),
            Star(1.2f, 0f, -0.2f, -0.45f)
        };

        private static readonly LevelEffects.LevelSetup[] CaperStars =
        {
            Star(1.1f, 0.05f, 0.45f, 0.3f),
            Star(1.2f, -0.08f, 0.2f, -0.4f)
        };

        /// <summary>
        /// The hare's second star also glows with a dark blue emissive colour.
        /// </summary>
        private static readonly LevelEffects.LevelSetup[] HareStars =
        {
            Star(1.1f, 0f, -0.5f, -0.25f),
            Star(1.2f, 0f, 0f, 0.05f, new Color(0.18f, 0.26f, 0.38f))
        };

        /// <summary>
        /// A null glow leaves emission off, and the white colour then goes unused.
        /// </summary>
        private static LevelEffects.LevelSetup Star(float scale, float hue, float saturation, float value, Color? glow = null)
        {
            return new LevelEffects.LevelSetup
            {
                m_scale = scale, m_hue = hue, m_saturation = saturation, m_value = value,
                m_setEmissiveColor = glow.HasValue,
                m_emissiveColor = glow ?? Color.white
            };
        }

        // star setups are relative to the model's own scale; enable objects of the template are kept
        private static LevelEffects SetStars(GameObject prefab, IReadOnlyList<LevelEffects.LevelSetup> setups, bool recolor = true)
        {
            // Finds the prefab's LevelEffects, or adds one on the Animator's object or else on the
            // root. It then replaces the setups with copies whose scale is multiplied by that
            // object's local X scale. It returns the LevelEffects, so callers such as the penguin
            // can adjust it further.
            var levels = prefab.GetComponentInChildren<LevelEffects>(true);
            if (!levels)
            {
                var animator = prefab.GetComponentInChildren<Animator>(true);
                levels = (animator ? animator.gameObject : prefab).AddComponent<LevelEffects>();
            }
            var old = levels.m_levelSetups ?? new List<LevelEffects.LevelSetup>();
            // With a LevelEffects on a root already scaled to 1.12, the hog's first star of 1.1
            // becomes 1.232.
            var baseScale = levels.transform.localScale.x;
            var scaled = setups.Select((setup, i) =>
            {
                var star = Star(setup.m_scale * baseScale, setup.m_hue, setup.m_saturation, setup.m_value,
                    setup.m_setEmissiveColor ? setup.m_emissiveColor : (Color?)null);
                // A new setup's own enable object wins. Otherwise the template's object at the
                // same index is kept, and past the template's count it is null.
                star.m_enableObject = setup.m_enableObject ? setup.m_enableObject : i < old.Count ? old[i].m_enableObject : null;
                return star;
            }).ToList();
            levels.m_levelSetups = scaled;
            // With recolor off, the main renderer is cleared. With recolor on, a main renderer is
            // picked only when none is set, taking the skinned mesh with the most vertices.
            if (!recolor)
                levels.m_mainRender = null;
            else if (!levels.m_mainRender)
                levels.m_mainRender = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(r => r.sharedMesh ? r.sharedMesh.vertexCount : 0)
                    .FirstOrDefault();
            // Records the final setups by prefab name, replacing any earlier entry for that
            // prefab.
            StarLooks[Utils.GetPrefabName(prefab)] = scaled.ToArray();
            // StarTint is added at most once, and only when the chosen renderer carries a
            // MaterialVariation.
            if (recolor && levels.m_mainRender && levels.m_mainRender.GetComponent<MaterialVariation>() && !levels.GetComponent<StarTint>())
                levels.gameObject.AddComponent<StarTint>();
            return levels;
        }
    }
}
