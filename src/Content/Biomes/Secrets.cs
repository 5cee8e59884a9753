/*
 * Defines the secret-recipe content: scroll items that teach recipes, where those scrolls turn up,
 * and the extra dishes, meads and buffs they unlock, all gathered into one ContentSet. Each
 * Entries row comes from Scroll, which pairs a ScrollDef with the ItemDef of the scroll itself.
 * Scrolls exposes the defs, and Set.Items takes the scroll items followed by the food and mead
 * items. Chest pools, boss drops and trader offers name scrolls as "KM_Scroll_" plus a key, so
 * they only match a scroll item when ScrollDef.Id produces that same string for the key.
 */
using System.Linq;

namespace Elvatec.Content.Biomes
{
    internal static class Secrets
    {
        /// <summary>
        /// Used as the trader for all three entries in Set.Offers.
        /// </summary>
        private const string Trader = "Hildir";
        /// <summary>
        /// Besides serving as a seal colour, this string is the test for a legendary scroll: Scroll
        /// compares the seal argument with it by exact string equality.
        /// </summary>
        private const string Gold = "C9A227";
        /// <summary>
        /// The parchment colours are chosen in Scroll by that legendary test, while Ink and Cord
        /// are the same on every scroll model.
        /// </summary>
        private const string Parchment = "E6DCC4";
        private const string GoldenParchment = "E8D29A";
        private const string Ink = "4A3A2A";
        private const string Cord = "7A5A3A";
        /// <summary>
        /// Scroll appends this directly after the sentence ending in ".", which is why it starts
        /// with a space.
        /// </summary>
        private const string HowToUse = " It crumbles once read – if you already know it, give it to a friend or sell it to Haldor.";

        /// <summary>
        /// Static initializers run in declaration order, and Scrolls and Set read this array, so it
        /// must stay above them. For meads the teaches argument is the mead base, not the mead: the
        /// base is brewed and then fermented into the product. Hymir's roast teaches the raw roast,
        /// which is then cooked.
        /// </summary>
        private static readonly (ScrollDef, ItemDef)[] Entries =
        {
            Scroll("Volva", "KM_MeadVolva", "Mead of the völva", "4A4F6A", 30,
                "Birch bark wrapped in burial linen. The völvas brewed this before they walked among the dead – and told no one how.",
                "KM_MeadBaseVolva"),
            Scroll("Skadi", "KM_MeadSkadi", "Mead of Skadi's hunt", "2F5D3A", 50,
                "A hunter's scroll, stiff with old blood and pine resin. Skadi takes her share of every hunt; this is how you buy her favour.",
                "KM_MeadBaseSkadi"),
            Scroll("Saehrimnir", "KM_Saehrimnir", "Sæhrímnir stew", Gold, 40,
                "Bark, still sticky with the Elder's sap. Every evening Andhrímnir boils the boar Sæhrímnir in the cauldron Eldhrímnir for the einherjar – and by morning the boar is whole again.",
                "KM_Saehrimnir"),
            Scroll("Fugu", "KM_Fugu", "Fugu", "1E1E22", 50,
                "A southern scroll in strange letters, with a drawing of a very angry fish. Bonemass knew a thing or two about poison. It shows exactly where the gland sits. Mostly.",
                "KM_Fugu"),
            Scroll("Heidrun", "KM_MeadHeidrun", "Heiðrún's mead", Gold, 60,
                "Warm to the touch and smelling of honey. The goat Heiðrún grazes on Valhalla's roof and her udders run with mead for the einherjar – a tear of Moder makes it flow.",
                "KM_MeadBaseHeidrun"),
            Scroll("HymirsRoast", "KM_HymirsRoast", "Hymir's ox roast", Gold, 60,
                "Singed, found in Yagluth's ashes. Thor once ate two of the giant Hymir's oxen for supper and then rowed out to fish for the world serpent. This is how Hymir's wife roasted them.",
                "KM_HymirsRoastRaw"),
            Scroll("Loki", "KM_MeadLoki", "Loki's mead", "3F7F3F", 70,
                "The handwriting changes three times and the signature has been scratched out. Of course it has.",
                "KM_MeadBaseLoki"),
            Scroll("Sleipnir", "KM_MeadSleipnir", "Sleipnir's mead", "9AA0A8", 80,
                "Eight hoofprints are pressed into the wax seal.",
                "KM_MeadBaseSleipnir"),
            Scroll("Poetry", "KM_MeadPoetry", "Mead of poetry", Gold, 80,
                "The dvergr brothers Fjalar and Galar brewed this mead from the blood of wise Kvasir. The Queen kept their scroll deep in her hive.",
                "KM_MeadBasePoetry"),
            Scroll("Valhalla", "KM_MeadValhalla", "Mead of Valhalla", Gold, 100,
                "Sealed with a valkyrie's feather and wrapped in ash: what the einherjar drink at Odin's table.",
                "KM_MeadBaseValhalla"),
            Scroll("Gammeltroll", "KM_MeadGammeltroll", "Gammeltroll mead", "7FB7D6", 90,
                "Written on troll hide in big, clumsy runes. It smells.",
                "KM_MeadBaseGammeltroll")
        };

        /// <summary>
        /// Only the ScrollDef half of each entry, in the same order as Entries.
        /// </summary>
        public static readonly ScrollDef[] Scrolls = Entries.Select(e => e.Item1).ToArray();

        /// <summary>
        /// The key strings must match the first argument of a Scroll call exactly, or the resulting
        /// id names no scroll item. The second number is passed through unchanged as a weight.
        /// </summary>
        private static readonly (string, int)[] BlackForestPool = Pool(("Volva", 3), ("Skadi", 2), ("Saehrimnir", 1));
        private static readonly (string, int)[] SwampPool = Pool(("Volva", 3), ("Skadi", 2), ("Fugu", 1));
        private static readonly (string, int)[] MountainPool = Pool(("Skadi", 3), ("Heidrun", 1), ("Loki", 1));
        private static readonly (string, int)[] PlainsPool = Pool(("Loki", 3), ("Skadi", 1), ("HymirsRoast", 1));
        private static readonly (string, int)[] MistlandsPool = Pool(("Loki", 2), ("Sleipnir", 2), ("Poetry", 1), ("Fugu", 1));
        private static readonly (string, int)[] AshlandsPool = Pool(("Sleipnir", 2), ("Gammeltroll", 2), ("Valhalla", 1));
        private static readonly (string, int)[] DeepNorthPool = Pool(("Gammeltroll", 3), ("Valhalla", 1));

        /// <summary>
        /// Maps short keys to full item ids and leaves the weights alone: ("Volva", 3) becomes
        /// ("KM_Scroll_Volva", 3). An empty argument list gives an empty pool.
        /// </summary>
        private static (string, int)[] Pool(params (string, int)[] entries)
        {
            return entries.Select(e => ("KM_Scroll_" + e.Item1, e.Item2)).ToArray();
        }

        // Occasional finds in world chests: location, chance, tier pool.
        public static readonly ChestLootDef[] ChestLoot =
        {
            Chest("forestcrypt", 0.08f, BlackForestPool),
            Chest("trollcave", 0.15f, BlackForestPool),
            Chest("blackforest", 0.03f, BlackForestPool),
            Chest("meadows_buried", 0.05f, BlackForestPool),
            Chest("sunkencrypt", 0.08f, SwampPool),
            Chest("swamp", 0.05f, SwampPool),
            Chest("mountaincave", 0.15f, MountainPool),
            Chest("mountains", 0.05f, MountainPool),
            Chest("heath", 0.04f, PlainsPool),
            Chest("plains_stone", 0.08f, PlainsPool),
            Chest("dvergrtown", 0.12f, MistlandsPool),
            Chest("dvergrtower", 0.06f, MistlandsPool),
            Chest("charredfortress", 0.08f, AshlandsPool),
            Chest("ashland_stone", 0.06f, AshlandsPool),
            Chest("morkhalla", 0.03f, DeepNorthPool),
            Chest("deepnorth_village", 0.04f, DeepNorthPool),
            Chest("memorial_buried", 0.03f, DeepNorthPool)
        };

        /// <summary>
        /// Builds the full chest name, so "forestcrypt" becomes "TreasureChest_forestcrypt". Chests
        /// of one tier share the same pool array instance.
        /// </summary>
        private static ChestLootDef Chest(string name, float chance, (string, int)[] pool)
        {
            return new ChestLootDef { Chest = "TreasureChest_" + name, Chance = chance, Pool = pool };
        }

        /// <summary>
        /// Returns the shared static pool arrays, not copies, so writing into a returned array
        /// changes the pool for every chest that uses it.
        /// </summary>
        public static (string, int)[] PoolFor(LootTier tier)
        {
            switch (tier)
            {
                case LootTier.Swamp: return SwampPool;
                case LootTier.Mountain: return MountainPool;
                case LootTier.Plains: return PlainsPool;
                case LootTier.Mistlands: return MistlandsPool;
                case LootTier.Ashlands: return AshlandsPool;
                case LootTier.DeepNorth: return DeepNorthPool;
                // Any tier without a case of its own, including values added to LootTier later,
                // gets the Black Forest pool.
                default: return BlackForestPool;
            }
        }

        /// <summary>
        /// With Chance set to 1 the drop always applies, and it carries the OnePerPlayer flag. The
        /// key is prefixed the same way Pool does it.
        /// </summary>
        private static DropDef BossScroll(string boss, string key)
        {
            return new DropDef { Creature = boss, Item = "KM_Scroll_" + key, Chance = 1f, OnePerPlayer = true };
        }

        /// <summary>
        /// Built after Entries and the pools, since it reads both. Each buff's fifth argument is
        /// the id of the item that applies it, and the same id appears as that item's Buff field in
        /// reverse. The 45f buff durations match the last Make.Food argument and the "45 minutes"
        /// in the description texts, and the 30f matches the mead text, so change them together.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Secret recipes",
            Buffs = new[]
            {
                Make.Buff("KM_SE_Saehrimnir", "Valhalla's table", "You ate what the einherjar eat. +15 % health regeneration.",
                    45f, "KM_Saehrimnir", null, se => se.m_healthRegenMultiplier = 1.15f),
                Make.Buff("KM_SE_HymirsRoast", "Thor's appetite", "You ate like Thor at Hymir's table. +20 % stamina regeneration, Fishing +15.",
                    45f, "KM_HymirsRoast", null, se =>
                    {
                        // 1.2 is the "+20 %" stated in the buff and item descriptions.
                        se.m_staminaRegenMultiplier = 1.2f;
                        // The skill type and its modifier work as a pair: together they give
                        // Fishing +15.
                        se.m_skillLevel = Skills.SkillType.Fishing;
                        se.m_skillLevelModifier = 15f;
                    }),
                Make.Buff("KM_SE_MeadHeidrun", "Heiðrún's mead", "Heiðrún's mead never runs dry. +20 % health and stamina regeneration, +50 carry weight.",
                    30f, "KM_MeadHeidrun", "km_heidrun", se =>
                    {
                        // The regeneration multipliers and the carry weight match the numbers in
                        // the text of both Heiðrún items.
                        se.m_healthRegenMultiplier = 1.2f;
                        se.m_staminaRegenMultiplier = 1.2f;
                        se.m_addMaxCarryWeight = 50f;
                    })
            },
            Items = Entries.Select(e => e.Item2)
                .Concat(new[]
                {
                    new ItemDef
                    {
                        // This id is the product and teach target of the Saehrimnir scroll. Below
                        // it, the Hymir chain runs from raw roast (preptable) to cooked roast
                        // (piece_oven, CookFrom). The Heiðrún chain runs from mead base (cauldron)
                        // to mead (FermentFrom), and FermentAmount 4 is the "Becomes 4 ×" in the
                        // base's description.
                        Id = "KM_Saehrimnir", CloneFrom = "DeerStew",
                        Tint = Make.Rgb(1f, 0.85f, 0.6f),
                        NameEn = "Sæhrímnir stew",
                        DescEn = "Boar braised in kitchen mead with juniper and dried ceps, the way Andhrímnir " +
                                 "cooks it for the einherjar. It keeps you full for a very long time. " +
                                 "+15 % health regeneration for 45 minutes.",
                        Food = Make.Food(58f, 24f, 4f, 45f),
                        Buff = "KM_SE_Saehrimnir",
                        Station = "KM_piece_HunterCauldron", StationLevel = 1,
                        Ingredients = Make.Use(("RawMeat", 2), ("KM_JuniperRub", 1), ("KM_DriedCeps", 1), ("KM_KitchenMead", 1), ("KM_Lard", 1))
                    },
                    new ItemDef
                    {
                        Id = "KM_HymirsRoastRaw", CloneFrom = "LoxMeat",
                        Tint = Make.Rgb(1f, 0.8f, 0.65f),
                        NameEn = "Unbaked Hymir's ox roast",
                        DescEn = "Two slabs of lox rubbed with honey mustard and caraway, with whole onions. Roast it in the stone oven.",
                        Station = "piece_preptable",
                        Ingredients = Make.Use(("LoxMeat", 2), ("KM_HoneyMustard", 1), ("Onion", 2), ("KM_Caraway", 1))
                    },
                    new ItemDef
                    {
                        Id = "KM_HymirsRoast", CloneFrom = "CookedLoxMeat",
                        Tint = Make.Rgb(0.85f, 0.6f, 0.45f),
                        NameEn = "Hymir's ox roast",
                        DescEn = "A roast fit for a giant's table – Thor ate two and still went fishing. " +
                                 "+20 % stamina regeneration and Fishing +15 for 45 minutes.",
                        Food = Make.Food(88f, 30f, 5f, 45f),
                        Buff = "KM_SE_HymirsRoast",
                        CookFrom = "KM_HymirsRoastRaw", CookStation = "piece_oven", CookSeconds = 60
                    },
                    new ItemDef
                    {
                        Id = "KM_MeadBaseHeidrun", CloneFrom = "MeadBaseTasty",
                        Tint = Make.Rgb(1f, 0.85f, 0.45f),
                        NameEn = "Mead base: Heiðrún's mead",
                        DescEn = "Goat's mead, arctic brambles and a tear of Moder. Ready for the fermenter. Becomes 4 × Heiðrún's mead. " +
                                 "Effect: +20 % health and stamina regeneration and +50 carry weight for 30 minutes.",
                        Station = "piece_MeadCauldron",
                        Ingredients = Make.Use(("KM_MeadGoat", 2), ("DragonTear", 1), ("KM_Akerbar", 4), ("Honey", 10))
                    },
                    new ItemDef
                    {
                        Id = "KM_MeadHeidrun", CloneFrom = "MeadTasty",
                        Tint = Make.Rgb(1f, 0.85f, 0.45f),
                        NameEn = "Heiðrún's mead",
                        Drink = true,
                        DescEn = "Golden mead from the udders of Heiðrún, the goat on Valhalla's roof. It never quite runs dry: " +
                                 "+20 % health and stamina regeneration and +50 carry weight for 30 minutes.",
                        Buff = "KM_SE_MeadHeidrun",
                        FermentFrom = "KM_MeadBaseHeidrun", FermentAmount = 4
                    }
                }).ToArray(),
            Drops = new[]
            {
                BossScroll("gd_king", "Saehrimnir"),
                BossScroll("Bonemass", "Fugu"),
                BossScroll("Dragon", "Heidrun"),
                BossScroll("GoblinKing", "HymirsRoast"),
                BossScroll("SeekerQueen", "Poetry"),
                BossScroll("Fader", "Valhalla")
            },
            Offers = new[]
            {
                new TraderOfferDef { Trader = Trader, Item = "KM_Scroll_Skadi", Price = 450, RequiredKey = "Hildir1", BuyKey = "km_bought_scroll_skadi" },
                new TraderOfferDef { Trader = Trader, Item = "KM_Scroll_Loki", Price = 650, RequiredKey = "Hildir2", BuyKey = "km_bought_scroll_loki" },
                new TraderOfferDef { Trader = Trader, Item = "KM_Scroll_Sleipnir", Price = 850, RequiredKey = "Hildir3", BuyKey = "km_bought_scroll_sleipnir" }
            },
            Talk = new[]
            {
                new TraderTalkDef { Trader = "Haldor", TextEn = "Found a recipe you already know? I'll take it. Paper burns nicely in winter." }
            }
        };

        private static (ScrollDef, ItemDef) Scroll(string key, string product, string productName, string seal, int value, string flavour, params string[] teaches)
        {
            // For the Saehrimnir call, seal equals Gold, so gold is true: the name becomes
            // "Legendary recipe: Sæhrímnir stew" on golden parchment. For Volva's "4A4F6A" the
            // name is "Secret recipe: Mead of the völva" on plain parchment.
            bool gold = seal == Gold;
            // The item Id below is read from this def, so both halves of the pair share one id.
            var def = new ScrollDef { Key = key, Product = product, Teaches = teaches, Legendary = gold };
            var item = new ItemDef
            {
                Id = def.Id, CloneFrom = "Raspberry",
                NameEn = (gold ? "Legendary recipe: " : "Secret recipe: ") + productName,
                DescEn = flavour + " Use it from your inventory to learn the recipe for " + productName + "." + HowToUse,
                Model = Make.Model("scroll", 1f,
                    ("parchment", gold ? GoldenParchment : Parchment), ("ink", Ink), ("cord", Cord), ("seal", seal)),
                StackSize = 10, Weight = 0.2f, Value = value
            };
            // Both halves are kept in Entries: the def goes to Scrolls and the item to Set.Items.
            // Every scroll item shares StackSize 10 and Weight 0.2, and its price comes from
            // value.
            return (def, item);
        }
    }
}
