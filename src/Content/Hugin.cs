/*
 * Keeps a fixed catalogue of raven tips that explain the mod's content the first time a player
 * meets it, and decides when each tip flies. At startup AddTranslations writes every tip's English
 * label, topic, text and optional extra under tokens derived from its key, and Register binds the
 * on/off setting, borrows a raven prefab, attaches perches to station prefabs and creates the
 * ticker object. Once a world's ObjectDB and ZNetScene exist, Resolve maps item names and hammer
 * pieces to tips and records which tips have content in that world; the result is cached per
 * ObjectDB. Check and CheckItems then scan the inventory and each tip's condition and call Show,
 * which queues the text in Raven's pending list. The static maps, the active set and the last
 * player id are shared by all of these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static Raven;

namespace Elvatec.Content
{
    /// <summary>Hugin, der Rabe: erklärt neue Inhalte einmalig und setzt an den Stationen Landeplätze aufs ruhende Prefab.</summary>
    internal static class Hugin
    {
        /// <summary>
        /// One raven card: the texts written into the translation table plus the data that decides
        /// when it fires and whether it exists in the current world. A tip is tied to a station
        /// through Station, to items through Items or ItemPrefix, to a live test through Condition,
        /// or several of these at once.
        /// </summary>
        internal sealed class Tip
        {
            /// <summary>
            /// Tutorial id stored in the player's seen list and base of every translation token;
            /// Token drops its first three characters, so each key needs the "km_" prefix.
            /// </summary>
            public string Key;
            /// <summary>
            /// English label text; its token is also the entry Forget removes from the player's
            /// known texts.
            /// </summary>
            public string Label;
            public string Topic;
            /// <summary>
            /// Main card text; Extra is appended to it only when every item in ExtraIf exists in
            /// the ObjectDB.
            /// </summary>
            public string Text;
            public string Extra;
            /// <summary>
            /// Plain-language description of when the tip fires; the checks in this class do not
            /// read it.
            /// </summary>
            public string Trigger;
            /// <summary>
            /// Exact prefab names; Resolve maps each one it finds in the ObjectDB to this tip by
            /// the item's shared name, so a pickup of any of them shows the card.
            /// </summary>
            public string[] Items = new string[0];
            /// <summary>
            /// Prefix alternative to Items, e.g. "KM_Scroll_" catches every scroll prefab without
            /// listing them.
            /// </summary>
            public string ItemPrefix;
            /// <summary>
            /// Polled by Check for active, unseen tips; returning true shows the card.
            /// </summary>
            public Func<Player, bool> Condition;
            /// <summary>
            /// Prefab name of the build piece that receives a perch; for such tips the presence of
            /// that perch alone decides whether the tip is active.
            /// </summary>
            public string Station;
            /// <summary>
            /// Local offset of the perch on the station, e.g. 2 m above the clay oven's origin so
            /// the raven sits on top.
            /// </summary>
            public Vector3 Perch;
            /// <summary>
            /// Decides activity for tips without a station; when null, the tip counts as active
            /// only if at least one of its items was found.
            /// </summary>
            public Func<bool> Available;
            /// <summary>
            /// Every prefab listed here must exist for the Extra text to be added; an empty array
            /// adds it whenever Extra is set.
            /// </summary>
            public string[] ExtraIf = new string[0];
        }

        /// <summary>
        /// Trader name compared against content requests to decide whether the Hildir tip has
        /// anything to explain.
        /// </summary>
        public const string HildirTrader = "Hildir";
        public const float Interval = 2f;
        /// <summary>
        /// Cooking skill bonus quoted in the chef's hat text.
        /// </summary>
        public const int HatBonus = 20;

        /// <summary>
        /// Paragraph separator inside card texts.
        /// </summary>
        private const string Break = "\n\n";
        private const string QueenBee = "QueenBee";
        private const string HivePrefix = "KM_piece_Hive";

        /// <summary>
        /// Built on first access through Tips.
        /// </summary>
        private static Tip[] tips;
        /// <summary>
        /// Set of all tip keys, used to pick out this mod's entries among Raven's pending texts.
        /// </summary>
        private static HashSet<string> ownKeys;
        /// <summary>
        /// The hat's shared name in "$token" form, the form IsMaterialKnown compares against.
        /// </summary>
        private static readonly string HatName = "$" + ContentLoader.Token("KM_ChefHat");

        /// <summary>Namensschlüssel der Gegenstände und der Tipp, auf den sie hinweisen; in Resolve belegt.</summary>
        private static readonly Dictionary<string, string> ItemTips = new Dictionary<string, string>();
        /// <summary>
        /// Tip key to the prefab names of its items found in the current ObjectDB; a key is absent
        /// when none of its items exist.
        /// </summary>
        private static readonly Dictionary<string, List<string>> TipItems = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keys of tips that have content in the current world; rebuilt by Resolve for each new
        /// ObjectDB.
        /// </summary>
        private static readonly HashSet<string> Active = new HashSet<string>();
        /// <summary>
        /// Piece names ($ tokens, not prefab names) of decor pieces on the hammer, because
        /// IsRecipeKnown is asked with piece names.
        /// </summary>
        private static readonly List<string> DecorPieces = new List<string>();
        /// <summary>
        /// Piece names of hive pieces found on the hammer by prefab prefix.
        /// </summary>
        private static readonly List<string> HivePieces = new List<string>();
        /// <summary>
        /// Trader offers for the chef's hat; filled as a side effect of Build, so it is empty until
        /// Tips has been read.
        /// </summary>
        private static readonly List<TraderOfferDef> HatOffers = new List<TraderOfferDef>();

        /// <summary>
        /// Component on a persistent object; Register creates it only once.
        /// </summary>
        private static HuginTicker ticker;
        /// <summary>
        /// Null until BindConfig finds the plugin instance; Enabled treats null as switched on.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Raven prefab chosen by Register; Show falls back to the tutorial's raven when this is
        /// missing.
        /// </summary>
        private static GameObject ravenPrefab;
        /// <summary>
        /// ObjectDB instance the maps were built for; a different instance, as after loading
        /// another world, makes Resolve rebuild.
        /// </summary>
        private static ObjectDB resolvedFor;
        /// <summary>
        /// Id of the character last seen by Attend; starts at 0, so the first real character
        /// triggers one clearing of pending texts.
        /// </summary>
        private static long lastPlayerId;
        /// <summary>
        /// Stays true for the rest of the session once LogOnce has written a warning.
        /// </summary>
        private static bool errorLogged;

        /// <summary>Lässt Tipps auch in Testwelten zu.</summary>
        public static bool Testing;

        /// <summary>
        /// Lazy build; Build also refills HatOffers, so anything reading HatOffers relies on Tips
        /// having been read first.
        /// </summary>
        public static Tip[] Tips => tips ?? (tips = Build());

        /// <summary>
        /// Derived from Tips once; keys are fixed after Build.
        /// </summary>
        private static HashSet<string> OwnKeys => ownKeys ?? (ownKeys = new HashSet<string>(Tips.Select(t => t.Key)));

        /// <summary>
        /// True when the setting was never bound, so tips work even without a config entry.
        /// </summary>
        public static bool Enabled => enabled == null || enabled.Value;

        /// <summary>Schweigt bei abgeschalteter Einstellung und in Testwelten, außer im Testmodus.</summary>
        public static bool Silent => !Enabled || (Dev.WorldTest.Active && !Testing);

        /// <summary>Übersetzungsschlüssel der Rabenkarte: "km_hugin_clayoven_text" für km_clayoven.</summary>
        public static string Token(string key, string part)
        {
            // Drops the first three characters of the key, so a key shorter than three characters
            // throws.
            return "km_hugin_" + key.Substring(3) + "_" + part;
        }

        /// <summary>
        /// True only for keys of this catalogue; null is false rather than throwing.
        /// </summary>
        public static bool IsOwnKey(string key)
        {
            return key != null && OwnKeys.Contains(key);
        }

        /// <summary>
        /// Linear search; returns null for unknown keys.
        /// </summary>
        public static Tip Find(string key)
        {
            return Tips.FirstOrDefault(t => t.Key == key);
        }

        /// <summary>
        /// Wraps text in a rich-text colour tag for highlighted words on the card.
        /// </summary>
        private static string Y(string text)
        {
            return "<color=yellow>" + text + "</color>";
        }

        /// <summary>string.Format für die englischen Rabentexte, Zahlen ohne Landesformat.</summary>
        internal static string FormatWith(this string format, params object[] args) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);

        /// <summary>Englische Ordnungszahl für die Rabentexte.</summary>
        private static string Ordinal(int number)
        {
            // Words only for 1 to 5 and 10; any other number becomes digits plus "th", e.g. 7
            // gives "7th".
            switch (number)
            {
                case 1:
                    return "first";
                case 2:
                    return "second";
                case 3:
                    return "third";
                case 4:
                    return "fourth";
                case 5:
                    return "fifth";
                case 10:
                    return "tenth";
                default:
                    return number + "th";
            }
        }

        /// <summary>
        /// Builds the catalogue from the loader's offers, wear sets, forge tools and other content
        /// tables, so the texts quote the numbers those tables hold.
        /// </summary>
        private static Tip[] Build()
        {
            // Copied once so the offer list is enumerated only a single time for the hat and bee
            // checks below.
            List<TraderOfferDef> offers = ContentLoader.Offers.ToList();
            HatOffers.Clear();
            // Every offer for the hat is kept; HatOnSale checks them all, while the card text
            // quotes only the first.
            HatOffers.AddRange(offers.Where(o => o.Item == "KM_ChefHat"));
            TraderOfferDef house = HatOffers.FirstOrDefault();
            // Only adds a sentence to the hat text when a wear set named km_familybusiness exists.
            bool coupled = ContentLoader.Wears.Any(w => w.SetName == "km_familybusiness");
            // The bee sentence in the honey text appears only if the bog witch actually sells
            // queen bees.
            bool bees = offers.Any(o => o.Item == QueenBee && o.Trader == "BogWitch");
            // Fixed numbers quoted in the Fellir text: one knot in 20 oaks, one in 50 birches,
            // woodcutting taught five times as fast.
            int stumps = 20;
            int birches = 50;
            int speed = 5;
            // Tool data supplies the station levels and top yields quoted in the forge text.
            ForgeTool flametal = Forge.Get("KM_PickaxeFlametal");
            ForgeTool bloodgold = Forge.Get("KM_PickaxeBloodgold");

            // Without a Trader entry the hat tip falls back to "Haldor", Cooking 10 and price 0 in
            // its texts.
            return new Tip[]
            {
                new Tip
                {
                    // Welcome has Available returning true, so it is active in every world;
                    // CheckItems triggers it for the first "$km_" item.
                    Key = Keys.Welcome,
                    Label = "Hugin: New flavours",
                    Topic = "Something smells different",
                    Trigger = "first item of the mod in the inventory",
                    Text = "Kraa! While you slept, the tenth world grew a fuller pantry: wild herbs, nuts and berries, fruit trees, and more to hunt, fish and brew.\n\nOnce you have found some hazelnuts, look among your hammer's plans for a " + Y("clay oven") + ": it roasts nuts and roots, dries fruit and renders fat. The " + Y("hand quern") + " earns its keep once you own a cauldron or can fell an oak. A viking who eats well fights well.",
                    Available = () => true,
                },
                new Tip
                {
                    Key = Keys.ClayOven,
                    Label = "Hugin: Clay oven",
                    Topic = "You have built a clay oven",
                    Trigger = "a clay oven within 20 m (Hugin waits on top of it)",
                    Station = "KM_piece_ClayOven",
                    Perch = new Vector3(-0.1f, 2f, 0f),
                    Text = "A humble oven, but it bakes! Feed it " + Y("wood") + " – one log burns a long while, even when the oven stands empty. Then put in nuts and roots to roast, fruit and mushrooms to dry, fat to render or dough to bake.\n\nTake things out once they are done, or you will be eating " + Y("coal") + ". Whatever this little oven can do, a stone oven can do too.",
                },
                new Tip
                {
                    Key = Keys.Quern,
                    Label = "Hugin: Hand quern",
                    Topic = "You have built a hand quern",
                    Trigger = "a hand quern within 20 m (Hugin waits on top of it)",
                    Station = "KM_piece_Quern",
                    Perch = new Vector3(0f, 0.85f, 0f),
                    Text = "Two stones and a stump – the oldest kitchen tool there is. Stand by the quern and " + Y("grind") + " acorns, nuts, bark, roots, seeds, salt and herbs into meal, flour and spice, just as you craft at a workbench.\n\nGrain it only cracks into groats – fine flour still comes from the " + Y("windmill") + ".",
                },
                new Tip
                {
                    Key = Keys.SeedPouch,
                    Label = "Hugin: Seed pouch",
                    Topic = "You have made a seed pouch",
                    Trigger = "seed pouch in the inventory",
                    Items = new[] { "KM_SeedPouch" },
                    Text = "Kraa! Seeds, nuts and fruit stones – are you a gardener now? Equip the pouch like a cultivator and plant " + Y("berry bushes, hazel and fruit trees") + ". No tilled soil needed, only land they like.\n\nEach planting costs a little of its own fruit or a cutting – the pouch shows the price. Once grown, they bear again after every harvest, so plant them close to home.",
                },
                new Tip
                {
                    Key = Keys.Drinks,
                    Label = "Hugin: Drink families",
                    Topic = "One drink at a time",
                    Trigger = "first drink of a family is drunk (mod meads, ales, ciders, teas and the vanilla meads in those families)",
                    Text = "Careful, warrior! Meads, ales, ciders and teas come in " + Y("families") + " – carrying, speed, luck, frost and many more. Only " + Y("one drink per family") + " works at a time, and the meads you already knew belong to these families too.\n\nLet one fade before you reach for its stronger cousin, or drink from different families instead.",
                    Available = () => true,
                },
                new Tip
                {
                    Key = Keys.Leviathan,
                    Label = "Hugin: Leviathan finds",
                    Topic = "More than chitin",
                    Trigger = "first Leviathan find in the inventory (salt, barnacle meat, sea cucumber, pearl, lava barnacles)",
                    Items = LeviathanFinds(),
                    Text = "Kraa! That comes off a Leviathan's back. Scrape the beast and besides chitin it gives " + Y("salt, barnacle meat, kelp and sea cucumbers") + ", and now and then a " + Y("pearl") + " – Haldor pays well for one, and Hildir has plans for them too.\n\nThe Leviathans of the ash sea carry lava-roasted barnacles. Be quick: every blow may send the beast diving.",
                },
                new Tip
                {
                    Key = Keys.ChefHat,
                    Label = "Hugin: Chef's hat",
                    Topic = "Word travels fast",
                    Trigger = "{0} starts selling the chef's hat (Cooking {1}) and the character never owned one".FormatWith(house?.Trader ?? "Haldor", house?.MinCooking ?? 10),
                    Condition = player => !player.IsMaterialKnown(HatName) && HatOnSale(player),
                    Available = () => HatOffers.Count > 0 && HaveItem("KM_ChefHat"),
                    Text = "Kraa! The smell of your cooking has reached a certain dwarf. " + Y(house?.Trader ?? "Haldor")
                        + " now keeps a " + Y("chef's hat") + " for you, for " + (house?.Price ?? 0)
                        + " coins – he swears he won it from a southern cook." + Break
                        + "Wear it while you cook: it raises your cooking skill by " + HatBonus + "." + (coupled ? " Rumour has it Hildir sews something to match." : ""),
                },
                new Tip
                {
                    Key = Keys.Hildir,
                    Label = "Hugin: Hildir's wishes",
                    Topic = "A lady with taste",
                    Trigger = "Hildir's shop is opened",
                    Available = () => ContentLoader.Requests.Any(r => r.Trader == HildirTrader),
                    Text = "Kraa! Hildir has lived on travel rations far too long. Listen to her chatter and you will learn " + Y("what she craves") + ". Put it on your hotbar and use it while you look at her.\n\nA gift can open " + Y("new wares") + " in her shop – spices of the south, cook's linen, cuttings from her garden. She remembers those who feed her well.",
                },
                new Tip
                {
                    Key = Keys.Scrolls,
                    Label = "Hugin: Secret recipes",
                    Topic = "You have found a recipe scroll",
                    Trigger = "first recipe scroll in the inventory",
                    ItemPrefix = "KM_Scroll_",
                    Text = "Old ink on older parchment – a cook's secret, hidden away with the gold. My brother Munin would love it. " + Y("Use it") + " from your inventory and a recipe no ordinary cook knows is yours. The scroll crumbles as you read.\n\nMore lie in old chests, the great beasts guard a few, and Hildir keeps some under her counter. One you already know makes a fine gift – or Haldor's coin.",
                },
                new Tip
                {
                    Key = Keys.Honey,
                    Label = "Hugin: Varietal honey",
                    Topic = "Not all honey is alike",
                    Trigger = "first varietal honey in the inventory, or a biome hive appears in the hammer menu",
                    Items = new[] { "KM_HoneyBog", "KM_HoneyHeather", "KM_HoneyHoneydew", "KM_FireweedHoney", "KM_HoneyFrost" },
                    Condition = player => KnowsAny(player, HivePieces),
                    Text = "Kraa! Bees make honey from whatever blooms around them. Build a " + Y("bog, heather, honeydew, fireweed or frost hive") + " in the land its bees love, and they give a honey found nowhere else. Anywhere else they will not work.\n\nEvery hive needs a " + Y("queen bee") + (bees ? " – the bog witch sells them once Bonemass has fallen" : "") + ". The strongest meads are brewed on these honeys.",
                },
                new Tip
                {
                    Key = Keys.NjordsRod,
                    Label = "Hugin: Njord's rod",
                    Topic = "A gift from the sea god",
                    Trigger = "Njord's line or Njord's rod in the inventory",
                    Items = new[] { "KM_NjordsRod", "KM_NjordsLine" },
                    Available = () => HaveItem("KM_NjordsRod"),
                    Text = "Kraa! That line smells of salt and old magic. String a fishing rod with it at a " + Y("workbench of the third level") + " – with 2 Leviathan pearls, a serpent trophy and 6 serpent scales – and you hold " + Y("Njord's rod") + ".\n\nIt casts further and reels faster, fish bite more eagerly, and now and then the catch comes up a size bigger. More often still while a storm rages.",
                },
                new Tip
                {
                    Key = Keys.Decor,
                    Label = "Hugin: Kitchen comforts",
                    Topic = "A hall that smells like home",
                    Trigger = "first kitchen decor piece appears in the hammer menu",
                    Condition = player => KnowsAny(player, DecorPieces),
                    Available = () => DecorPieces.Count > 0,
                    Text = "Kraa! Your hammer remembers some kitchen trimmings – herb bundles, braids and hams to hang under the rafters, pots and spice shelves. Put them up in your hall: they add " + Y("comfort") + ", and the more comfort around you, the longer you stay " + Y("rested") + ".\n\nHanging food and kitchen ware are counted apart – of each, only the best piece nearby matters.",
                    Extra = "A " + Y("fireside mead") + " before you rest makes any hall cosier still, and the mead of Frigg makes the rest last longer.",
                    ExtraIf = new[] { "KM_MeadFireside", "KM_MeadFrigg" },
                },
                new Tip
                {
                    Key = Keys.Fellir,
                    Label = "Hugin: Fellir",
                    Topic = "The heart of the forest",
                    Trigger = "Elder's heartwood, a heartwood knot or Fellir in the inventory",
                    Items = new[]
                    {
                        "KM_ElderHeartwood",
                        "KM_HeartwoodKnot",
                        "KM_Fellir",
                    },
                    Available = () => HaveItem("KM_Fellir"),
                    Text = "Kraa! Heartwood – the old trees do not part with it gladly. At a " + Y("forge of the second level") + ", 20 iron, 10 ancient bark, the Elder's heartwood and 3 heartwood knots become " + Y("Fellir") + ", the felling axe.\n\n"
                        + "Knots hide in about 1 in " + stumps + " felled oaks, ancient trees, Yggdrasil shoots and giants of the "
                        + "Ashlands and the Deep North, and 1 in " + birches + " birches. Fellir fells each trunk piece with one blow, "
                        + "teaches woodcutting " + speed + " times as fast and costs less stamina. Against anything else it is "
                        + "a plain iron axe.",
                },
                new Tip
                {
                    Key = Keys.Fauna,
                    Label = "Hugin: New beasts",
                    Topic = "Something new walks the woods",
                    Trigger = "summer truffle, tjäder egg, wild fowl, snöhare meat or pelt in the inventory",
                    Items = new[] { "KM_SummerTruffle", "KM_CaperEgg", "KM_FowlMeat", "KM_SnowHareMeat", "KM_SnowHarePelt" },
                    Text = "Kraa! The pale, spotted " + Y("tryffelsvin") + " of meadow and forest leaves you be unless you strike it. Tame it like a boar, keep it fed and near trees, and it digs up " + Y("summer truffles") + ".\n\nThe dark " + Y("tjäder") + " of the Black Forest bolts at a sound – look for its nests under firs and pines. Tame and fed, it lays eggs. And the white " + Y("snöhare") + " of the Mountains outruns any viking: sneak, or bring a bow.",
                },
                new Tip
                {
                    Key = Keys.Forge,
                    Label = "Hugin: Deep-forged tools",
                    Topic = "A smith is never done",
                    Trigger = "flametal, bloodgold or one of the four deep-forged tools in the inventory",
                    Items = new[] { "FlametalNew", "Gold", "KM_PickaxeFlametal", "KM_AxeFlametal", "KM_PickaxeBloodgold", "KM_AxeBloodgold" },
                    Available = () => HaveItem("KM_PickaxeFlametal"),
                    Text = "Kraa! A " + Y("black forge of the " + Ordinal(flametal.StationLevel) + " level") + " turns flametal into a " + Y("pickaxe") + " and a " + Y("felling axe") + " that waste less: more ore from the rock, more wood from the trunk. " + "{0} tools (forge level {1}) do it better still.".FormatWith(Y("Bloodgold"), bloodgold.StationLevel)
                        + "\n\nThe forge takes only these four up to " + Y("level {0}".FormatWith(Forge.MaxLevel)) + ". Each level costs more metal and wood, every " + Ordinal(Forge.MilestoneEvery) + " a molten core or frostcore – and strikes harder, swings lighter and yields more, up to " + Y(Forge.Times(flametal.YieldTop)) + " for flametal and " + Y(Forge.Times(bloodgold.YieldTop)) + " for bloodgold. The picks also shatter the rock around the blow, a little wider with every level.",
                },
                new Tip
                {
                    Key = Keys.Refining,
                    Label = "Hugin: Idols",
                    Topic = "The gods never refuse here",
                    Trigger = "first battle or protection idol in the inventory",
                    Items = Refining.Idols.ToArray(),
                    Text = "Kraa! An " + Y("idol") + ". Lay it on a " + Y("Forge of Potential") + " and your gear rises past its last level – every time, nothing shatters.\n\nBut the gods ask more for each level: " + Y("one idol, then two, four, six") + " … " + Y("Haldor") + " sells every kind you have found, and a guest at your fire may bring one.",
                },
                new Tip
                {
                    Key = Keys.Bastu,
                    Label = "Hugin: Bastu",
                    Topic = "Sweat out the cold",
                    Trigger = "the bastu stove appears in the hammer menu",
                    Condition = player => KnowsAny(player, new List<string> { "$" + ContentLoader.Token("KM_piece_BastuStove") }),
                    Available = () => PieceManager.Instance.GetPiece("KM_piece_BastuStove") != null,
                    Text = "Kraa! Your hammer knows a " + Y("bastu stove") + " now: hot stones over a wood fire, without the smoke. Build it inside four walls and under a roof, feed it wood and stay close.\n\n"
                        + "After a good sweat you are {0}: stamina and eitr come back twice as fast for {1:0} ".FormatWith(Y("warm"), Bastu.WarmMinutes)
                        + "minutes – and for as long as you stay in the heat.",
                },
                new Tip
                {
                    Key = Keys.Weather,
                    Label = "Hugin: Weather and wild plants",
                    Topic = "The woods listen to the sky",
                    Trigger = "cep, chanterelles, elderberries, rosehips or dill in the inventory",
                    Items = new[] { "KM_Cep", "KM_Chanterelles", "KM_Elderberries", "KM_Rosehips", "KM_Dill" },
                    Text = "Kraa! What you pick grows back with the weather. " + Y("Mushrooms") + ", moss and marsh plants shoot up in " + Y("rain")
                        + " and mist and sulk in dry sun. " + Y("Berries") + ", nuts, fruit and meadow herbs ripen in the " + Y("sun") + ". Frost numbs all but the plants of the mountains and the far north.\n\n"
                        + "And some things hide from the day: " + Y("crayfish") + " creep out of the shallows only at " + Y("night") + ", and the glowing moss of the Mistlands shows itself only in the dark. Look at a picked plant to see what it waits for.",
                },
                new Tip
                {
                    Key = Keys.Smokehouse,
                    Label = "Hugin: Smoke and wind",
                    Topic = "Food for the long road",
                    Trigger = "boar belly, cured venison, salted herring or a salted salmon side in the inventory",
                    Items = new[] { "KM_BoarBelly", "KM_CuredVenisonRaw", "KM_SaltedHerring", "KM_SalmonSide" },
                    Text = "Kraa! That wants smoke. A cooking station will do – but a " + Y("smokehouse") + " of core wood, stone and "
                        + "bronze nails does it better: feed it {0}, hang up to {1} pieces and wait. ".FormatWith(Y("wood"), Smokehouse.HouseHooks)
                        + "It is slow, yet nothing burns, and a catch like this comes out as " + Y("2 pieces instead of one") + ".\n\n"
                        + "A " + Y("drying rack") + " needs no fire at all. Fish turns to stockfish, meat dries, and fruit and mushrooms "
                        + "dry as in the clay oven – slower, but {0} at a time. Only {1} stops it: ".FormatWith(Smokehouse.RackHooks, Y("rain")) + "give it a roof.",
                },
                new Tip
                {
                    Key = Keys.Guest,
                    Label = "Hugin: The wandering skald",
                    Topic = "A guest at your fire",
                    Trigger = "a wandering skald sits waiting at a fire within 12 m",
                    Available = () => ZNetScene.instance && ZNetScene.instance.GetPrefab(Content.Guest.PrefabId),
                    Condition = player => Content.Guest.WaitingNear(player.transform.position, 12f, false),
                    Text = "Kraa! A " + Y("skald") + " has sat down at your fire. They wander from hall to hall and come now and then at "
                        + Y("dusk") + ", where a fire burns in a peaceful homestead.\n\nHe wishes for " + Y("one dish") + " – talk to him to hear it again and what it is made of. "
                        + "Look at him and press its hotbar key to hand it over. He pays with a gift, a secret recipe or a " + Y("song") + " that lifts everyone at the fire. Leave him hungry and he is gone by sunrise. Strike him and he is gone sooner.",
                },
                new Tip
                {
                    Key = Keys.Herbalist,
                    Label = "Hugin: The herb-wife",
                    Topic = "A buyer at your fire",
                    Trigger = "the herb-wife sits waiting at a fire within 12 m",
                    Available = () => ZNetScene.instance && ZNetScene.instance.GetPrefab(HerbTrade.PrefabId),
                    Condition = player => Content.Guest.WaitingNear(player.transform.position, 12f, true),
                    Text = "Kraa! A " + Y("herb-wife") + " has set down her basket at your fire. She buys what grows wild – herbs, mushrooms, berries, nuts, roots and fruit.\n\nTalk to her to hear tonight's " + Y("favourites") + ": those she pays double for. Look at her and press the hotbar key of a stack to sell it whole. When her " + Y("purse") + " is empty she goes – otherwise at sunrise.",
                },
                new Tip
                {
                    Key = Keys.Remedies,
                    Label = "Hugin: The herb-wife's remedies",
                    Topic = "From her basket",
                    Trigger = "first wound salve, herb-sight drops or glow salve in the inventory",
                    Items = HerbTrade.Remedies,
                    Text = "Kraa! Only the herb-wife makes these, and she gives them to good customers.\n\n" + Y("Wound salve") + " draws out poison and cools burns at once. " + Y("Herb-sight drops") + " show every ripe wild "
                        + "plant within {0:0} m on your map for ten minutes. {1} lets you shine in the ".FormatWith(HerbTrade.SightRange, Y("Glow salve"))
                        + "dark for twenty – no torch, hands free.",
                },
                new Tip
                {
                    Key = Keys.Seasoning,
                    Label = "Hugin: Seasoning",
                    Topic = "A pinch goes a long way",
                    Trigger = "first seasoning in the inventory",
                    Items = Seasoning.Spices.Select(s => s.Item1).ToArray(),
                    Text = "Kraa! " + Y("Seasoning") + ". Keep it in your bag: every meal you eat takes a pinch of it and lasts " + Y("a third longer")
                        + ", with king's seasoning two thirds.\n\nCarry several and the one nearest the top left goes first. The quern makes it from wild leek and dill, from meadow herbs, from juniper and spruce tips – the herbs piling up in your chests.",
                },
                new Tip
                {
                    Key = Keys.Rites,
                    Label = "Hugin: Heads and bones",
                    Topic = "Nothing goes to waste",
                    Trigger = "a boar, deer, neck or greydwarf trophy or bone meal in the inventory",
                    Items = new[] { "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyGreydwarf", "KM_BoneMeal" },
                    Text = "Kraa! Do not let heads and bones rot in a chest. " + Y("Haldor") + " pays for every trophy that is not a boss's – hand him the stack. "
                        + "Or give one to a " + Y("burning wood fire") + ": all who stand near get frith, a little armor, more for a greater foe.\n\n"
                        + "And the " + Y("hand quern") + " grinds bones, skulls and heads into " + Y("bone meal") + ": boil it into stock, or "
                        + "scatter {0} at a bush or fruit tree you planted and it bears again at once.".FormatWith(Rites.FertilizerCost),
                },
                new Tip
                {
                    Key = Keys.RareFinds,
                    Label = "Hugin: Lucky finds",
                    Topic = "That one is not like the others",
                    Trigger = "first rare find from picking in the inventory (Idun's apple, elf-ring cep, Sif's gold …)",
                    Items = LootTables.RareFinds.Select(r => r.Item).ToArray(),
                    Text = "Kraa! Keep that one safe. Among a hundred mushrooms, berries or apples there may be one " + Y("the gods have touched") + ". It eats like the best meals of lands you have not reached yet, and it lasts a long while.\n\n"
                        + Y("Wild plants") + " and a few " + Y("fruit trees") + " hide such finds in every land – rarely, so do not count on them. No pot improves them: " + Y("eat them as they are") + ", when it counts.",
                },
            };
        }

        /// <summary>Abbaubeute der Leviathane, die es sonst nirgends gibt.</summary>
        private static string[] LeviathanFinds()
        {
            // Items that can also be gathered, dropped or mined from a non-Leviathan source are
            // collected here and excluded below.
            var elsewhere = new HashSet<string>(ContentLoader.Plants.Select(p => p.Item)
                .Concat(ContentLoader.Drops.Select(d => d.Item))
                .Concat(ContentLoader.MineDrops.Where(d => !IsLeviathanDrop(d)).Select(d => d.Item)));
            // Keeps each Leviathan mine drop once and only if it occurs nowhere else; e.g. an item
            // mined from a Leviathan but also dropped by a creature is left out.
            return ContentLoader.MineDrops.Where(IsLeviathanDrop).Select(d => d.Item).Distinct().Where(id => !elsewhere.Contains(id)).ToArray();
        }

        internal static bool IsLeviathanDrop(MineDropDef drop)
        {
            // Ordinal prefix test, so any source whose name starts with "Leviathan" counts; a null
            // source never does.
            return drop.Source != null && drop.Source.StartsWith("Leviathan", StringComparison.Ordinal);
        }

        /// <summary>Bietet ein Händler dem Spieler den Hut gerade an?</summary>
        private static bool HatOnSale(Player player)
        {
            // True as soon as any hat offer is visible to this player; false when there are no hat
            // offers.
            foreach (var offer in HatOffers)
            {
                if (Patches.OfferVisible(offer, player))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Bereits ein Stück der Objektgruppe bekannt?</summary>
        private static bool KnowsAny(Player player, List<string> pieces)
        {
            // Stops at the first known piece; an empty list yields false.
            foreach (var piece in pieces)
            {
                if (player.IsRecipeKnown(piece))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Gibt es den Gegenstand in der geladenen ObjectDB?</summary>
        private static bool HaveItem(string prefab)
        {
            // False until ObjectDB exists, so Available checks using it only succeed once a world
            // is loaded.
            return ObjectDB.instance && ObjectDB.instance.GetItemPrefab(prefab);
        }

        /// <summary>Englische Texte der Rabenkarten eintragen und den Konsolenbefehl anmelden.</summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            // Each tip writes three or four tokens, e.g. km_clayoven gives
            // km_hugin_clayoven_label, _topic and _text; existing entries with the same token are
            // overwritten.
            foreach (var tip in Tips)
            {
                english[Token(tip.Key, "label")] = tip.Label;
                english[Token(tip.Key, "topic")] = tip.Topic;
                english[Token(tip.Key, "text")] = tip.Text;
                // Extra is written only where a tip defines it; TextOf adds its token at show time
                // when the ExtraIf items are present.
                if (tip.Extra != null)
                {
                    english[Token(tip.Key, "extra")] = tip.Extra;
                }
            }
            // Registers the console command alongside the translations.
            CommandManager.Instance.AddConsoleCommand(new HuginCommand());
        }

        /// <summary>Einmalig: Rabenprefab der Werkbank leihen (sonst die normalen Raben), Landeplätze an die Stationen setzen, Ticker anlegen.</summary>
        public static void Register()
        {
            // Binds the setting first so Enabled reflects the config from here on.
            BindConfig();
            var workbench = PrefabManager.Instance.GetPrefab("piece_workbench");
            // Searches inactive children too, since the workbench prefab's guide point may not be
            // active.
            var perch = workbench ? workbench.GetComponentInChildren<GuidePoint>(true) : null;
            // Assigns real null when nothing is found, so the null-coalescing fallback below works
            // despite Unity's overloaded null checks.
            ravenPrefab = perch && perch.m_ravenPrefab ? perch.m_ravenPrefab : null;
            // Fallback to the cached "Ravens" prefab when the workbench has no raven.
            ravenPrefab = ravenPrefab ?? PrefabManager.Cache.GetPrefab<GameObject>("Ravens");
            if (!ravenPrefab)
            {
                // Without a raven prefab AddPerch returns at once, so station tips get no perch
                // and Resolve marks them inactive.
                Jotunn.Logger.LogWarning("Hugin: Raben-Prefab nicht gefunden, die Stationen bekommen keinen Landeplatz");
            }

            // Only tips bound to a station get a perch.
            foreach (var tip in Tips.Where(t => t.Station != null))
            {
                AddPerch(tip);
            }

            // Guards against a second ticker if Register runs again.
            if (!ticker)
            {
                var holder = new GameObject("KM_Hugin");
                // Keeps the ticker alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(holder);
                ticker = holder.AddComponent<HuginTicker>();
            }
        }

        /// <summary>Schalter für die Hugin-Tipps in der Konfiguration des Plugins.</summary>
        private static void BindConfig()
        {
            // Binding happens once; later calls keep the existing entry.
            if (enabled != null)
            {
                return;
            }
            BepInEx.PluginInfo info;
            // If the plugin instance is not found, enabled stays null and tips remain switched on.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ElvatecPlugin.PluginGUID, out info) && info.Instance)
            {
                enabled = info.Instance.Config.Bind("Inhalte", "HuginTipps", true,
                    "Hugin erklärt neue Mod-Inhalte beim ersten Kontakt (Lehmofen, Handmühle, Saatbeutel, Met-Familien …). Die Spiel-Einstellung \"Tutorials\" muss dafür an sein.");
            }
        }

        /// <summary>Landeplatz am ruhenden Stations-Prefab; ein vorhandener Landeplatz wird wiederverwendet.</summary>
        private static void AddPerch(Tip tip)
        {
            // Returns silently when the station prefab or the raven is missing.
            var station = PrefabManager.Instance.GetPrefab(tip.Station);
            if (!station || !ravenPrefab)
            {
                return;
            }

            // Reuses a guide point already carrying this key, so calling Register twice does not
            // add a second perch.
            var perch = FindPerch(station, tip.Key);
            if (!perch)
            {
                // A new guide point is added only to an inactive prefab; an active station object
                // gets none and the tip stays inactive.
                if (station.activeInHierarchy)
                {
                    Jotunn.Logger.LogWarning("Hugin: " + tip.Station + " ist kein ruhendes Prefab, kein Landeplatz");
                    return;
                }
                // Copies the station's layer so the new child sits on the same layer as its
                // parent.
                var guide = new GameObject("GuidePoint") { layer = station.layer };
                // Parented without keeping world position, so the local position set below is
                // relative to the station.
                guide.transform.SetParent(station.transform, false);
                perch = guide.AddComponent<GuidePoint>();
            }
            // HuginPerch is added once per perch, also when an existing guide point is reused.
            if (!perch.GetComponent<HuginPerch>())
            {
                perch.gameObject.AddComponent<HuginPerch>();
            }
            // Position and rotation are reset on each call, so changes to Perch take effect on
            // reuse as well.
            perch.transform.localPosition = tip.Perch;
            perch.transform.localRotation = Quaternion.identity;
            perch.m_ravenPrefab = ravenPrefab;
            // The texts are $-tokens resolved through the translations written in AddTranslations;
            // m_key is what FindPerch matches on.
            perch.m_text = new RavenText
            {
                m_key = tip.Key,
                m_topic = "$" + Token(tip.Key, "topic"),
                m_label = "$" + Token(tip.Key, "label"),
                m_text = "$" + Token(tip.Key, "text"),
                m_alwaysSpawn = false,
                m_munin = false,
                m_priority = 0,
                m_isTutorial = true,
            };
        }

        /// <summary>
        /// Finds the perch this class attached for a key, searching inactive children as well.
        /// </summary>
        public static GuidePoint FindPerch(GameObject station, string key)
        {
            if (!station)
            {
                return null;
            }
            // Guide points without text or with another key are ignored, so other perches on the
            // same prefab are not mistaken for this tip's.
            return station.GetComponentsInChildren<GuidePoint>(true).FirstOrDefault(g => g.m_text != null && g.m_text.m_key == key);
        }

        /// <summary>ObjectDB ist erst in Start geladen; einmal pro Welt.</summary>
        private static bool Resolve()
        {
            // Both the ObjectDB and ZNetScene must exist; before that every query built on Resolve
            // returns false or empty.
            var db = ObjectDB.instance;
            if (!db || !ZNetScene.instance)
            {
                return false;
            }
            // Cached per ObjectDB instance; the same instance returns immediately without
            // rebuilding.
            if (db == resolvedFor)
            {
                return true;
            }
            // All per-world maps are cleared before rebuilding so nothing from a previous world
            // remains.
            ItemTips.Clear();
            TipItems.Clear();
            Active.Clear();
            DecorPieces.Clear();
            HivePieces.Clear();

            // Items of other mods or vanilla, such as trophies or gold, are listed explicitly in
            // tips and must be considered besides KM_ prefabs.
            var watched = new HashSet<string>(Tips.SelectMany(t => t.Items));
            foreach (var prefab in db.m_items)
            {
                // Skips destroyed entries and prefabs that are neither KM_ nor listed in any tip.
                if (!prefab || (!prefab.name.StartsWith("KM_", StringComparison.Ordinal) && !watched.Contains(prefab.name)))
                {
                    continue;
                }
                var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // The first tip whose list or prefix matches wins, so an item named in two tips
                // belongs to the earlier one.
                var tip = Tips.FirstOrDefault(t => t.Items.Contains(prefab.name) || t.ItemPrefix != null && prefab.name.StartsWith(t.ItemPrefix, StringComparison.Ordinal));
                // Items without a matching tip or without a shared name cannot be recognised in
                // the inventory and are skipped.
                if (tip == null || string.IsNullOrEmpty(shared?.m_name))
                {
                    continue;
                }
                // Keyed by shared name because CheckItems sees item data, not prefab names; two
                // prefabs with the same shared name end up on the last tip found.
                ItemTips[shared.m_name] = tip.Key;
                List<string> items;
                if (!TipItems.TryGetValue(tip.Key, out items))
                {
                    TipItems[tip.Key] = items = new List<string>();
                }
                items.Add(prefab.name);
            }

            var pieces = new HashSet<string>(Decor.Ids);
            // Any missing link in the hammer chain gives null, and the loop below then runs over
            // an empty list.
            var build = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            foreach (var entry in build ? build.m_pieces : new List<GameObject>())
            {
                var piece = entry ? entry.GetComponent<Piece>() : null;
                if (!piece)
                {
                    continue;
                }
                // Decor is matched by exact prefab name, hives by prefix; a piece matching neither
                // is ignored.
                if (pieces.Contains(entry.name))
                {
                    DecorPieces.Add(piece.m_name);
                }
                else if (entry.name.StartsWith(HivePrefix, StringComparison.Ordinal))
                {
                    HivePieces.Add(piece.m_name);
                }
            }

            // Stored before activity is evaluated; from here on repeated calls return the cached
            // result.
            resolvedFor = db;
            foreach (var tip in Tips)
            {
                // Station tips are active exactly when the world's prefab carries their perch; the
                // cast uses Unity's conversion, so a missing perch is false.
                var present = tip.Station != null
                    ? (bool)FindPerch(ZNetScene.instance.GetPrefab(tip.Station), tip.Key)
                    : (tip.Available != null ? tip.Available() : TipItems.ContainsKey(tip.Key));
                if (present)
                {
                    Active.Add(tip.Key);
                }
            }
            // Logged once per world, e.g. "24 von 25 Tipps aktiv, ohne Inhalt: km_honey" when no
            // varietal honey exists.
            var missing = Tips.Where(t => !Active.Contains(t.Key)).Select(t => t.Key).ToList();
            Jotunn.Logger.LogInfo("Hugin: {0} von {1} Tipps aktiv".FormatWith(Active.Count, Tips.Length) + (missing.Count > 0 ? ", ohne Inhalt: " + string.Join(", ", missing) : ""));
            return true;
        }

        public static bool IsActive(string key)
        {
            // Resolves on demand, so an inactive answer before the world loads is false rather
            // than stale.
            return Resolve() && Active.Contains(key);
        }

        /// <summary>Prefabs der Gegenstände des Tipps in dieser Welt; leer ohne Inhalt.</summary>
        public static List<string> ItemsFor(string key)
        {
            List<string> items;
            // Returns a copy, so callers cannot alter the map; an unknown key or an unresolved
            // world gives an empty list.
            return Resolve() && TipItems.TryGetValue(key, out items) ? items.ToList() : new List<string>();
        }

        /// <summary>Bauteile der Objektgruppe in dieser Welt (Dekor und Stöcke aller Lande).</summary>
        public static List<string> PiecesFor(string key)
        {
            // Empty until the world is resolved.
            if (!Resolve())
            {
                return new List<string>();
            }
            // Only the decor and honey tips have piece groups; any other key yields an empty list.
            switch (key)
            {
                case Keys.Decor:
                    return DecorPieces.ToList();
                case Keys.Honey:
                    return HivePieces.ToList();
            }
            return new List<string>();
        }

        public static bool IsQueued(string key)
        {
            // True while a text with this key waits in Raven's pending list, which keeps repeated
            // checks from queueing it twice.
            return Raven.m_tempTexts.Any(t => t.m_key == key);
        }

        public static string TextOf(Tip tip)
        {
            // Example: the decor tip with both meads present gives "$km_hugin_decor_text" followed
            // by a blank line and "$km_hugin_decor_extra"; without either mead only the main
            // token.
            return "$" + Token(tip.Key, "text") + (tip.Extra != null && tip.ExtraIf.All(HaveItem) ? "\n\n$" + Token(tip.Key, "extra") : "");
        }

        /// <summary>Mod-Getränk (Trank eines km_-Effekts, keine Nahrung): gleichzeitig wirkt eine Familie.</summary>
        public static bool IsFamilyDrink(ItemDrop.ItemData item)
        {
            // Null item, null shared data or no consume effect all give false.
            var shared = item?.m_shared;
            var effect = shared?.m_consumeStatusEffect;
            // A drink counts only when its effect category starts with "km_" and it gives neither
            // food nor food stamina, e.g. a mead with category "km_frost" and zero food.
            return effect && !string.IsNullOrEmpty(effect.m_category) && effect.m_category.StartsWith("km_", StringComparison.Ordinal)
                && shared.m_food <= 0f && shared.m_foodStamina <= 0f;
        }

        /// <summary>Erste Ankunft im Rabenmenü: neu erkannt, nicht gelesen, noch nicht unter den flatternden Texten. Liefert ob der Rabe ausgeflogen ist.</summary>
        public static bool Show(string key)
        {
            // Gives up without a local player, when silent, when the tip was already seen or has
            // no content in this world.
            var player = Player.m_localPlayer;
            if (!player || Silent || player.HaveSeenTutorial(key) || !IsActive(key))
            {
                return false;
            }
            // Runs before the queue check so pending texts of a previous character are cleared
            // first.
            Attend(player);
            if (IsQueued(key))
            {
                return false;
            }
            var tip = Find(key);
            // Prefers the borrowed raven, otherwise the tutorial's raven prefab; with neither, a
            // raven can only appear if one is already in the scene.
            var raven = (ravenPrefab ? ravenPrefab : (Tutorial.instance ? Tutorial.instance.m_ravenPrefab : null));
            if (tip == null || !IsInstantiated() && !raven)
            {
                return false;
            }
            // Spawns a raven only when none exists; an existing raven picks up the new text from
            // the pending list.
            if (!IsInstantiated())
            {
                UnityEngine.Object.Instantiate(raven, Vector3.zero, Quaternion.identity);
            }
            // Returns true once the text is queued; recording the tip as seen is not done here.
            AddTempText(key, "$" + Token(key, "topic"), TextOf(tip), "$" + Token(key, "label"), false);
            return true;
        }

        /// <summary>Vergisst den Tipp: wieder ungesehen, aus den bekannten und den wartenden Texten entfernt.</summary>
        public static void Forget(Player player, string key)
        {
            // With a null player only the pending text is dropped.
            if (player)
            {
                player.m_shownTutorials.Remove(key);
                // Removes the label token, the same "$" form used as the label in Show and
                // AddPerch.
                player.m_knownTexts.Remove("$" + Token(key, "label"));
            }
            // Drops any queued text for the key so the card can be shown fresh.
            m_tempTexts.RemoveAll(t => t.m_key == key);
        }

        /// <summary>Bei einer anderen Figur die wartenden Hugin-Texte verwerfen.</summary>
        private static void Attend(Player player)
        {
            // An id of 0 is ignored, so a character without an id never clears the queue.
            var id = player.GetPlayerID();
            if (id != 0 && id != lastPlayerId)
            {
                lastPlayerId = id;
                // Only this catalogue's keys are removed; other pending raven texts stay.
                m_tempTexts.RemoveAll(t => OwnKeys.Contains(t.m_key));
            }
        }

        /// <summary>Neue Gegenstände und Bedingungen prüfen.</summary>
        public static void Check(Player player)
        {
            // Dead players are skipped; everything below needs the resolved maps.
            if (!player || Silent || player.IsDead() || !Resolve())
            {
                return;
            }
            Attend(player);
            var inventory = player.GetInventory();
            if (inventory != null)
            {
                // Inventory items go through the same path as newly added items.
                CheckItems(inventory.GetAllItems());
            }
            foreach (var tip in Tips)
            {
                // Conditions are evaluated only for active, unseen tips, so costly tests such as
                // the guest search do not run once the tip was read.
                if (tip.Condition != null && Active.Contains(tip.Key) && !player.HaveSeenTutorial(tip.Key) && tip.Condition(player))
                {
                    Show(tip.Key);
                }
            }
        }

        /// <summary>Gesucht wird nach dem Namensschlüssel ($-Token) der Gegenstände.</summary>
        public static void CheckItems(List<ItemDrop.ItemData> items)
        {
            // Null list, silence or an unresolved world end the call without effect.
            if (items == null || Silent || !Resolve())
            {
                return;
            }
            var welcome = false;
            foreach (var item in items)
            {
                // Matching uses the shared name token, e.g. "$km_..." for mod items.
                var name = item?.m_shared?.m_name;
                if (name == null)
                {
                    continue;
                }
                // The welcome tip is requested at most once per call, on the first item whose name
                // starts with "$km_"; Show itself skips it once seen.
                if (!welcome && name.StartsWith("$km_", StringComparison.Ordinal))
                {
                    welcome = true;
                    Show(Keys.Welcome);
                }
                string key;
                // Names not mapped in Resolve, such as unlisted vanilla items, trigger nothing.
                if (ItemTips.TryGetValue(name, out key))
                {
                    Show(key);
                }
            }
        }

        public static void LogOnce(Exception e)
        {
            // Only the first exception of the session is logged; later ones are dropped.
            if (!errorLogged)
            {
                errorLogged = true;
                Jotunn.Logger.LogWarning("Hugin: " + e);
            }
        }

        /// <summary>
        /// Tip keys double as tutorial ids on the player and, minus "km_", as the middle of
        /// translation tokens, e.g. km_quern gives km_hugin_quern_text.
        /// </summary>
        public static class Keys
        {
            public const string Welcome = "km_welcome";
            public const string ClayOven = "km_clayoven";
            public const string Quern = "km_quern";
            public const string SeedPouch = "km_seedpouch";
            public const string Drinks = "km_drinks";
            public const string Leviathan = "km_leviathan";
            public const string ChefHat = "km_chefhat";
            public const string Hildir = "km_hildir";
            public const string Scrolls = "km_scrolls";
            public const string Honey = "km_honey";
            public const string NjordsRod = "km_njordrod";
            public const string Decor = "km_decor";
            public const string Fellir = "km_fellir";
            public const string Fauna = "km_fauna";
            public const string Forge = "km_forge";
            public const string Refining = "km_refining";
            public const string Bastu = "km_bastu";
            public const string Weather = "km_weather";
            public const string Smokehouse = "km_smokehouse";
            public const string Guest = "km_guest";
            public const string Rites = "km_rites";
            public const string RareFinds = "km_rarefinds";
            public const string Herbalist = "km_herbalist";
            public const string Seasoning = "km_seasoning";
            public const string Remedies = "km_remedies";
        }
    }
}
