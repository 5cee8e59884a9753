/*
 * Builds five biome-bound beehive pieces by cloning the vanilla beehive, and declares the honeys,
 * three honey dishes and the queen-bee trade as a ContentSet. Register walks Hives and passes each
 * entry to AddHive. AddHive looks up the honey item by id and skips the hive if that item is not
 * yet available, so the honey items in Set must be registered before Register runs.
 * AddTranslations writes English text under the same tokens AddHive refers to with a leading "$".
 * AddHive also recolours the skep, attaches an ornament and folds it into the LOD group before
 * handing the piece to the piece manager.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Elvatec.Content.Biomes;
using UnityEngine;

namespace Elvatec.Content
{
    /// Five biome hives, each a clone of the vanilla beehive that only works one biome and makes its
    /// own honey there, plus the dishes made with those honeys. Every hive is built with a queen bee,
    /// which the bog witch sells once Bonemass is defeated.
    internal static class Apiary
    {
        /// <summary>
        /// Item ids of the five honeys; each is used both as a HiveDef.Honey and as an ItemDef.Id
        /// in Set, which is how a hive finds the item it produces.
        /// </summary>
        public const string BogHoney = "KM_HoneyBog";
        public const string HeatherHoney = "KM_HoneyHeather";
        public const string HoneydewHoney = "KM_HoneyHoneydew";
        public const string FireweedHoney = "KM_FireweedHoney";
        public const string FrostHoney = "KM_HoneyFrost";

        /// Bought from the bog witch after Bonemass is defeated.
        public const string QueenBee = "QueenBee";
        /// <summary>
        /// Trader name, global key and price feed the single TraderOfferDef in Set; every hive's
        /// Cost also ends with one QueenBee.
        /// </summary>
        public const string QueenBeeTrader = "BogWitch";
        public const string QueenBeeKey = "defeated_bonemass";
        public const int QueenBeePrice = 150;

        /// <summary>
        /// Prefab cloned by AddHive; if it is missing, or the clone has no Beehive component, that
        /// hive is logged as an error and skipped.
        /// </summary>
        public const string TemplateHive = "piece_beehive";
        /// <summary>
        /// Local Y offset on the hive prefab where the ornament is attached.
        /// </summary>
        private const float OrnamentHeight = 1.55f;

        /// Materials of the skep that take the hive's tint.
        private static readonly string[] SkepMaterials = { "beehive", "beehive_worn", "beehive_broken" };

        /// <summary>
        /// Per-hive settings; the defaults give one honey per 1800 s up to six, a MaxCover of 0.6,
        /// a white tint and no cost, so entries only set what differs.
        /// </summary>
        internal sealed class HiveDef
        {
            /// <summary>
            /// Id is both the prefab name and the source of the translation token; the three
            /// English texts become token, token_desc and token_area.
            /// </summary>
            public string Id, NameEn, DescEn, AreaEn;
            /// <summary>
            /// Must name an item ContentLoader.GetItem can resolve, or AddHive skips the hive.
            /// </summary>
            public string Honey;
            /// Heightmap.Biome the bees work.
            public Heightmap.Biome Biomes;
            /// <summary>
            /// Model placed on top of the skep; null means the hive gets no ornament.
            /// </summary>
            public ModelRef Ornament;
            /// <summary>
            /// Makes the hive's WearNTear immune to ash damage and not burnable; only the fireweed
            /// hive sets it.
            /// </summary>
            public bool AshProof;
            /// <summary>
            /// Only gives immunity to snow damage; only the frost hive sets it.
            /// </summary>
            public bool SnowProof;
            public float SecondsPerHoney = 1800f;
            public int MaxHoney = 6;
            /// <summary>
            /// Copied to the Beehive's m_maxCover; the honeydew hive raises it to 0.7, matching its
            /// description.
            /// </summary>
            public float MaxCover = 0.6f;
            public Color Tint = Color.white;
            /// <summary>
            /// Item and amount pairs; each becomes a recoverable build requirement.
            /// </summary>
            public (string, int)[] Cost = new (string, int)[0];
        }

        /// <summary>
        /// Registration and translation follow this order. Biomes is a flag mask, so the heather
        /// hive's Mountain | Plains accepts either biome, and the same mask is used for both where
        /// the bees work and where the piece may be built.
        /// </summary>
        public static readonly HiveDef[] Hives = {
            new HiveDef {
                Id = "KM_piece_HiveBog", NameEn = "Bog hive", Honey = BogHoney, Biomes = Heightmap.Biome.Swamp,
                DescEn = "A skep of ancient bark, smoked with bog myrtle. Its bees only work in the Swamp and "
                    + "give dark bog honey: one every half hour, six at most. Like any hive it wants open sky around it.",
                AreaEn = "These bees only work the bog. Build their hive in the Swamp.",
                Tint = Make.Rgb(0.62f, 0.7f, 0.52f),
                Ornament = Make.Model("herb_bundle", 2.6f, ("leaf", "7A8F6A"), ("stem", "5A4A3A"), ("twine", "B59A6A")),
                Cost = Make.Use(("ElderBark", 10), ("KM_BogMyrtle", 4), (QueenBee, 1)),
            },
            new HiveDef {
                Id = "KM_piece_HiveHeather", NameEn = "Heather hive", Honey = HeatherHoney,
                Biomes = Heightmap.Biome.Mountain | Heightmap.Biome.Plains,
                DescEn = "A skep wrapped in wolf pelt against the wind. Its bees only work the heather of the Mountains "
                    + "and the Plains and give heather honey: one every half hour, six at most.",
                AreaEn = "These bees only work the heather of the Mountains and the Plains.",
                Tint = Make.Rgb(0.92f, 0.76f, 0.9f),
                Ornament = Bunch("4E5A3A", "A8508E", "3E5A34"),
                Cost = Make.Use(("FineWood", 10), ("WolfPelt", 2), ("KM_WildThyme", 4), (QueenBee, 1)),
            },
            new HiveDef {
                Id = "KM_piece_HiveHoneydew", NameEn = "Honeydew hive", Honey = HoneydewHoney,
                Biomes = Heightmap.Biome.Mistlands, MaxCover = 0.7f,
                DescEn = "A skep of Yggdrasil wood. Its bees only work in the Mistlands, where honeydew falls from the "
                    + "great tree, and give honeydew honey: one every half hour, six at most. They mind cliffs less "
                    + "than other bees.",
                AreaEn = "These bees only work in the Mistlands.",
                Tint = Make.Rgb(0.6f, 0.66f, 0.82f),
                Ornament = Make.Model("moss_clump", 3.2f, ("moss", "6FD0C0")),
                Cost = Make.Use(("YggdrasilWood", 10), ("KM_YggaBuds", 4), (QueenBee, 1)),
            },
            new HiveDef {
                Id = "KM_piece_HiveFireweed", NameEn = "Fireweed hive", Honey = FireweedHoney,
                Biomes = Heightmap.Biome.AshLands,
                DescEn = "A skep of blackwood bound with flametal – ash and embers cannot burn it. Its bees only work "
                    + "the fireweed of the Ashlands and give fireweed honey: one every half hour, six at most.",
                AreaEn = "These bees only work the fireweed of the Ashlands.",
                Tint = Make.Rgb(0.5f, 0.38f, 0.36f),
                Ornament = Bunch("6A3A3A", "D0408A", "5C7A3A"),
                AshProof = true,
                Cost = Make.Use(("Blackwood", 10), ("FlametalNew", 2), ("KM_Fireweed", 4), (QueenBee, 1)),
            },
            new HiveDef {
                Id = "KM_piece_HiveFrost", NameEn = "Frost hive", Honey = FrostHoney,
                Biomes = Heightmap.Biome.DeepNorth,
                DescEn = "A skep of frostwood packed with moose hide; the snow cannot crush it. Its bees only work the "
                    + "angelica of the Deep North and give frost honey: one every half hour, six at most.",
                AreaEn = "These bees only work in the Deep North.",
                Tint = Make.Rgb(0.84f, 0.92f, 1.0f),
                Ornament = Bunch("7A9A5A", "D8E0B8", "5C8F3A"),
                SnowProof = true,
                Cost = Make.Use(("Frostwood", 10), ("MooseHide", 2), ("KM_Angelica", 4), (QueenBee, 1)),
            },
        };

        /// <summary>
        /// Each hive is built inside its own try, so an exception in one entry is logged with its
        /// Id and the remaining hives are still added.
        /// </summary>
        public static void Register()
        {
            foreach (HiveDef def in Hives)
            {
                try { AddHive(def); }
                catch (System.Exception e) { Jotunn.Logger.LogError($"{def.Id}: Bienenstock nicht angelegt: {e}"); }
            }
        }

        /// <summary>
        /// Uses the dictionary indexer, so calling this twice overwrites the entries instead of
        /// throwing on duplicate keys.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (HiveDef def in Hives)
            {
                // Token without the "$" prefix; AddHive prepends "$" so the piece and hive refer
                // to these same entries.
                string token = ContentLoader.Token(def.Id);
                english[token] = def.NameEn;
                english[token + "_desc"] = def.DescEn;
                english[token + "_area"] = def.AreaEn;
            }
        }

        private static void AddHive(HiveDef def)
        {
            // The clone is named after def.Id and may be null if the template cannot be found,
            // which the next line allows for.
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(def.Id, TemplateHive);
            Beehive hive = prefab ? prefab.GetComponent<Beehive>() : null;
            // The null-conditional yields null when GetItem finds nothing, so an unregistered
            // honey falls into the error branch below rather than throwing.
            ItemDrop honey = ContentLoader.GetItem(def.Honey)?.ItemDrop;
            // On either failure the method returns before the piece is built, so no piece with
            // that Id is added.
            if (hive == null || honey == null)
            {
                Jotunn.Logger.LogError($"{def.Id}: Vorlage 'piece_beehive' oder Honig '{def.Honey}' fehlt");
                return;
            }

            // Localisation key shared by the hive name, the area text, the piece name and the
            // description.
            string token = "$" + ContentLoader.Token(def.Id);
            hive.m_name = token;
            hive.m_areaText = token + "_area";
            // Biome mask the vanilla hive checks; with the defaults the bees make one honey every
            // 1800 s, six at most.
            hive.m_biome = def.Biomes;
            hive.m_honeyItem = honey;
            // One honey every SecondsPerHoney, up to MaxHoney.
            hive.m_secPerUnit = def.SecondsPerHoney;
            hive.m_maxHoney = def.MaxHoney;
            hive.m_maxCover = def.MaxCover;

            // A clone without WearNTear keeps going; only the ash and snow flags are skipped.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                if (def.AshProof) { wear.m_ashDamageImmune = true; wear.m_burnable = false; }
                if (def.SnowProof) wear.m_snowDamageImmune = true;
            }

            // The skep materials keep their texture and take the hive's tint.
            Visuals.Apply(prefab, null, SkepMaterials.ToDictionary(name => name,
                name => MaterialPaint.Keep(def.Tint)));

            // The ornament lives on the prefab, so it stays while the hive is empty.
            GameObject ornament = def.Ornament == null ? null :
                Models.Attach(prefab.transform, def.Ornament, new Vector3(0f, OrnamentHeight, 0f),
                              Quaternion.Euler(0f, 35f, 0f), 1f);
            // Attach can return null, in which case the LOD group is left unchanged.
            if (ornament != null) AddToFirstLod(prefab, ornament);

            PieceConfig config = new PieceConfig
            {
                Name = token,
                Description = token + "_desc",
                PieceTable = PieceTables.Hammer,
                CraftingStation = CraftingStations.Workbench,
            };
            // recover: true, so the materials, queen bee included, come back when the hive is
            // deconstructed.
            foreach ((string reqItem, int amount) in def.Cost) config.AddRequirement(reqItem, amount, recover: true);

            // The prefab is passed with fixReference: false.
            CustomPiece piece = new CustomPiece(prefab, fixReference: false, config);
            // The piece's placement is limited to the same biome mask the bees work.
            piece.Piece.m_onlyInBiome = def.Biomes;
            // Rendered after tinting and attaching the ornament, so the icon shows both; if
            // rendering returns null the template's icon stays.
            Sprite icon = Visuals.RenderIcon(prefab);
            if (icon != null) piece.Piece.m_icon = icon;
            Jotunn.Managers.PieceManager.Instance.AddPiece(piece);
        }

        /// Adds the model's renderers to the prefab's first LOD, so the LODGroup shows them too.
        private static void AddToFirstLod(GameObject prefab, GameObject model)
        {
            // Without a LODGroup the ornament renderers stay visible on their own, so there is
            // nothing to merge.
            LODGroup lodGroup = prefab.GetComponent<LODGroup>();
            if (lodGroup == null) return;
            LOD[] lods = lodGroup.GetLODs();
            // An empty LOD array has no first level to extend.
            if (lods.Length == 0) return;
            // A null renderer list counts as empty; the true argument also collects renderers on
            // inactive children of the ornament.
            lods[0].renderers = (lods[0].renderers ?? new Renderer[0])
                .Concat(model.GetComponentsInChildren<Renderer>(true)).ToArray();
            // GetLODs hands back an array of LOD structs, so the edit only takes effect once it is
            // written back with SetLODs.
            lodGroup.SetLODs(lods);
        }

        /// A cut flower bunch: one stem, head and leaves repainted per biome.
        private static ModelRef Bunch(string stem, string flower, string leaf) =>
            Make.Model("flower_bunch", 2.4f, ("stem", stem), ("flower", flower), ("leaf", leaf));

        /// <summary>
        /// Content declared for the loader: the queen-bee offer, the five honeys cloned from
        /// vanilla Honey, and three dishes. Glazed turnips and graut need the harvest cauldron at
        /// levels 2 and 4. Honeydew drops need the vanilla cauldron at level 5 and yield three per
        /// craft. The frost honey is painted with a flat colour instead of a tint.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Bienen",
            Offers = new[]
            {
                new TraderOfferDef { Trader = QueenBeeTrader, Item = QueenBee, Price = QueenBeePrice, RequiredKey = QueenBeeKey },
            },
            Items = new[]
            {
                new ItemDef { Id = BogHoney, CloneFrom = "Honey", Tint = Make.Rgb(0.72f, 0.5f, 0.32f),
                    NameEn = "Bog honey",
                    DescEn = "Dark, sharp honey from bees that work the cranberry and bog myrtle of the Swamp – "
                        + "from the bog hive. Saga mead and völva mead are brewed on it.",
                    Food = Make.Food(10f, 40f, 1f, 15f, 0f) },
                new ItemDef { Id = HeatherHoney, CloneFrom = "Honey", Tint = Make.Rgb(1.0f, 0.62f, 0.45f),
                    NameEn = "Heather honey",
                    DescEn = "Ljunghonung: thick, reddish honey from the heath of the Plains and the high fells – from the "
                        + "heather hive. Stir it and it flows, leave it and it sets like jelly. The mead of the lox, "
                        + "Hermod's and Skadi's mead are brewed on it.",
                    Food = Make.Food(14f, 48f, 1f, 15f, 0f) },
                new ItemDef { Id = HoneydewHoney, CloneFrom = "Honey", Tint = Make.Rgb(0.45f, 0.42f, 0.35f),
                    NameEn = "Honeydew honey",
                    DescEn = "The dew that falls from Yggdrasil is called honeyfall, and on it the bees feed – so say "
                        + "the old songs. Dark and resinous, it tingles with eitr. From the honeydew hive; the "
                        + "misthare draught, Mimir's, galdr and Valhalla mead are brewed on it.",
                    Food = Make.Food(16f, 20f, 1f, 15f, 30f) },
                new ItemDef { Id = FireweedHoney, CloneFrom = "Honey", Tint = Make.Rgb(1.0f, 0.75f, 0.82f),
                    NameEn = "Fireweed honey",
                    DescEn = "Rallarros honey: pale, pink-tinged and delicate, from bees that work the first flowers "
                        + "after the fire – from the fireweed hive. Surtr's, Eir's, Sleipnir's and einherjar mead are "
                        + "brewed on it.",
                    Food = Make.Food(20f, 56f, 2f, 15f, 0f) },
                new ItemDef { Id = FrostHoney, CloneFrom = "Honey", Paint = Make.PaintFlat("honey", Make.Hex("EAEEF0")),
                    NameEn = "Frost honey",
                    DescEn = "Pale honey from bees that work the angelica in the short northern summer – from the frost "
                        + "hive. It sets white as rime and never quite thaws. Ymir's and Gammeltroll mead are brewed on it.",
                    Food = Make.Food(24f, 64f, 2f, 15f, 0f) },
                new ItemDef { Id = "KM_GlazedTurnips", CloneFrom = "TurnipStew", Tint = Make.Rgb(1.0f, 0.82f, 0.5f),
                    NameEn = "Honey-glazed turnips",
                    DescEn = "Turnips rolled in lard and dark bog honey until they shine. Sweet, sharp and filling.",
                    Food = Make.Food(22f, 64f, 2f, 30f, 0f), Station = "KM_piece_HarvestCauldron", StationLevel = 2,
                    Ingredients = Make.Use(("Turnip", 3), (BogHoney, 1), ("KM_Lard", 1)) },
                new ItemDef { Id = "KM_HeatherGraut", CloneFrom = "OatmealLingonberryJam", Tint = Make.Rgb(1.0f, 0.85f, 0.78f),
                    NameEn = "Heather honey graut",
                    DescEn = "Barley groats boiled thick, drowned in heather honey and crowned with cloudberries. The "
                        + "heath folk ate it before a long day on the fells.",
                    Food = Make.Food(30f, 84f, 3f, 35f, 0f), Station = "KM_piece_HarvestCauldron", StationLevel = 4,
                    Ingredients = Make.Use(("KM_BarleyGroats", 2), (HeatherHoney, 1), ("Cloudberry", 3)) },
                new ItemDef { Id = "KM_HoneydewDrops", CloneFrom = "Raspberry",
                    Model = Make.Pile("4A2E12", 1.3f),
                    NameEn = "Honeydew drops",
                    DescEn = "Honeydew honey and Ygg sap boiled until they set into dark amber drops. Suck one "
                        + "before a long spell.",
                    Food = Make.Food(24f, 24f, 3f, 40f, 72f), Station = "piece_cauldron", StationLevel = 5, Amount = 3,
                    Ingredients = Make.Use((HoneydewHoney, 2), ("Sap", 2)) },
            },
        };
    }
}
