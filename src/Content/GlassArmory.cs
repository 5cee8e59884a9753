/*
 * Defines a family of breakable glass weapons: seven kinds, each in five tiers. Together these
 * make 35 kind/tier pairs, and the plain glass sword, KM_SwordGlass, is skipped both here and in
 * the translations. AddTranslations writes each weapon's English name and description. Register
 * walks each kind through the tiers in array order, and AddWeapon builds one item per pair. Its
 * recipe, its stats from Apply, its template from TemplateFor, its glass model and its icon are
 * all set before the item is handed to Jotunn's ItemManager. Glazed and Names collect the outcome
 * for code elsewhere.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    // Waffen aus Glas: an der Schmiede Stufe um Stufe aufgewertet – und sie brechen für gut.
    internal static class GlassArmory
    {
        // Schmiedestufe; Bergkristall je Aufwertung.
        public const int ForgeLevel = 3;
        /// <summary>
        /// Every upgrade step costs this much crystal, whatever the kind. For example, a
        /// Blackmetal-bound sword costs 1 KM_SwordGlass, 4 Crystal and 10 BlackMetal.
        /// </summary>
        public const int UpgradeCrystal = 4;

        internal sealed class Tier
        {
            /// <summary>
            /// This is empty for the first tier, so base ids end in the kind key, as in
            /// KM_GlassAxe. Later tiers append it, as in KM_GlassAxeMarble.
            /// </summary>
            public string Key;
            /// <summary>
            /// Besides prefixing the display name, the description strips "-bound glass" from it
            /// and lowercases the rest to name the metal, so "Marble-bound glass" gives "marble".
            /// </summary>
            public string Adjective; // englisch im Namen
            public float Damage;
            public float Durability; // maximale Haltbarkeit
            /// <summary>
            /// This stays null for the first tier and is read only when a previous tier exists.
            /// </summary>
            public (string Name, int Amount)[] Binding; // Material für die Aufwertung
        }

        /// <summary>
        /// The array order is the upgrade chain: Register makes Tiers[i - 1]'s item an ingredient
        /// of Tiers[i].
        /// </summary>
        internal static readonly Tier[] Tiers =
        {
            new Tier { Key = "", Adjective = "Glass", Damage = 190f, Durability = 30f },
            new Tier { Key = "BlackMetal", Adjective = "Blackmetal-bound glass", Damage = 240f, Durability = 35f,
                       Binding = new[] { ("BlackMetal", 10) } },
            new Tier { Key = "Marble", Adjective = "Marble-bound glass", Damage = 300f, Durability = 40f,
                       Binding = new[] { ("BlackMarble", 10), ("Eitr", 5) } },
            new Tier { Key = "Flametal", Adjective = "Flametal-bound glass", Damage = 375f, Durability = 45f,
                       Binding = new[] { ("FlametalNew", 10) } },
            new Tier { Key = "Bloodgold", Adjective = "Bloodgold-bound glass", Damage = 465f, Durability = 50f,
                       Binding = new[] { ("Gold", 10) } }
        };

        internal sealed class Kind
        {
            public string Key;
            public string NameEn;        // englischer Begriff im Namen
            public string Template;      // Item-Vorlage
            /// <summary>
            /// TemplateFor tries these in order after Template. The empty default keeps the Concat
            /// there valid.
            /// </summary>
            public string[] Fallbacks = new string[0];
            public HitData.DamageType Type;
            /// <summary>
            /// The tier damage is multiplied by this and rounded. A Blackmetal greatsword gets 240
            /// × 1.4 = 336.
            /// </summary>
            public float Factor;         // Schadensfaktor auf den Schaden der Stufe
            public int Crystal;          // Bergkristall für die erste Stufe, jede weitere kostet 4
            /// <summary>
            /// This is only forwarded to Glass.Glaze.
            /// </summary>
            public float Hilt;           // Griffanteil
            public string Desc;
        }

        internal static readonly Kind[] Kinds =
        {
            new Kind { Key = "Sword", NameEn = "sword", Template = "SwordIron",
                Type = HitData.DamageType.Slash, Factor = 1f, Crystal = 8, Hilt = 0.25f,
                Desc = "A crystal blade on a fur-wound grip." },
            new Kind { Key = "Greatsword", NameEn = "greatsword", Template = "THSwordKrom",
                Fallbacks = new[] { "THSwordWood", "THSwordSlayer", "THSwordGold" },
                Type = HitData.DamageType.Slash, Factor = 1.4f, Crystal = 12, Hilt = 0.25f,
                Desc = "A two-handed crystal blade, heavy as a winter night." },
            new Kind { Key = "Axe", NameEn = "axe", Template = "AxeIron",
                Type = HitData.DamageType.Slash, Factor = 1f, Crystal = 8, Hilt = 0.6f,
                Desc = "A crystal axe head on an iron-shod haft. It bites trees too – and each tree costs it a little." },
            new Kind { Key = "Atgeir", NameEn = "atgeir", Template = "AtgeirIron",
                Type = HitData.DamageType.Pierce, Factor = 0.9f, Crystal = 10, Hilt = 0.7f,
                Desc = "A crystal blade on a long pole for sweeping blows." },
            new Kind { Key = "Knife", NameEn = "knife", Template = "KnifeSilver",
                Type = HitData.DamageType.Slash, Factor = 0.6f, Crystal = 4, Hilt = 0.35f,
                Desc = "A short crystal knife – quick, quiet, and deadly from behind." },
            new Kind { Key = "Mace", NameEn = "mace", Template = "MaceIron",
                Type = HitData.DamageType.Blunt, Factor = 1.1f, Crystal = 10, Hilt = 0.6f,
                Desc = "A crystal-studded mace head that shatters bone – and one day itself." },
            new Kind { Key = "Spear", NameEn = "spear", Template = "SpearBronze",
                Fallbacks = new[] { "SpearWolfFang", "SpearElderbark", "SpearFlint", "SpearChitin", "SpearCarapace", "SpearGold" },
                Type = HitData.DamageType.Pierce, Factor = 1f, Crystal = 8, Hilt = 0.7f,
                Desc = "A crystal spear point. It flies true when thrown, but every throw costs it." }
        };

        /// <summary>
        /// The glass sword's first tier keeps the special id KM_SwordGlass. Every other pair is
        /// "KM_Glass" + kind + tier, such as KM_GlassSwordMarble or KM_GlassKnife.
        /// </summary>
        public static string Id(Kind kind, Tier tier) => tier.Key == "" && kind.Key == "Sword"
            ? "KM_SwordGlass" : "KM_Glass" + kind.Key + tier.Key;

        /// <summary>
        /// A knife in the first tier deals 190 × 0.6 = 114, and a Glass atgeir deals 190 × 0.9 =
        /// 171.
        /// </summary>
        public static float DamageOf(Kind kind, Tier tier) => Mathf.Round(tier.Damage * kind.Factor);

        /// <summary>
        /// Kinds form the outer loop and tiers the inner one, so 7 × 5 = 35 pairs, the base sword
        /// included.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<(Kind Kind, Tier Tier)> All =>
            Kinds.SelectMany(k => Tiers.Select(t => (k, t)));

        /// <summary>
        /// This maps an item id to Glass.Glaze's result. If that result was 0, the entry is
        /// decremented once for each MeshRenderer whose materials were all replaced, so it ends up
        /// negative. Entries exist only when a glass material was passed.
        /// </summary>
        internal static readonly Dictionary<string, int> Glazed = new Dictionary<string, int>();
        /// <summary>
        /// This holds "$"-prefixed name tokens. The KM_SwordGlass token is added by Register even
        /// though no weapon is created for it there.
        /// </summary>
        internal static readonly HashSet<string> Names = new HashSet<string>();

        /// <summary>
        /// Existing keys in the given dictionary are overwritten. Each pair adds a name entry and a
        /// matching "_desc" entry under the same token.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (var (kind, tier) in All)
            {
                var id = Id(kind, tier);
                if (id == "KM_SwordGlass") continue;
                var token = ContentLoader.Token(id);
                english[token] = tier.Adjective + " " + kind.NameEn;
                // For a first-tier knife this reads "… Ground from mountain crystal. Nothing hits
                // like it – 114 slash damage – but it shatters for good after about 30 blows…".
                // Upgraded tiers say "Glass bound with blackmetal." and similar.
                english[token + "_desc"] =
                    kind.Desc + " " + (tier.Key == "" ? "Ground from mountain crystal." : "Glass bound with " + tier.Adjective.Replace("-bound glass", "").ToLowerInvariant() + ".") +
                    " Nothing hits like it – " + DamageOf(kind, tier).ToString("0") + " " + kind.Type.ToString().ToLowerInvariant() + " damage – " +
                    "but it shatters for good after about " + tier.Durability.ToString("0") + " blows, fewer if you parry with it. It cannot be repaired. " +
                    "At the forge, glass of one tier and a new metal make the next.";
            }
        }

        /// <summary>
        /// A failure in one weapon is logged, and the loop moves on to the next tier. The next tier
        /// still names the failed item as its ingredient.
        /// </summary>
        public static void Register(Material glass)
        {
            Names.Add("$" + ContentLoader.Token("KM_SwordGlass"));
            foreach (var kind in Kinds)
            {
                for (var i = 0; i < Tiers.Length; i++)
                {
                    var tier = Tiers[i];
                    var id = Id(kind, tier);
                    if (id == "KM_SwordGlass") continue;
                    try
                    {
                        // For swords at i == 1, the ingredient is KM_SwordGlass, which this loop
                        // never creates.
                        AddWeapon(kind, tier, i > 0 ? Id(kind, Tiers[i - 1]) : null, glass);
                    }
                    catch (System.Exception e)
                    {
                        Jotunn.Logger.LogError("Glaswaffe " + id + ": " + e.Message);
                    }
                }
            }
        }

        private static void AddWeapon(Kind kind, Tier tier, string previous, Material glass)
        {
            var id = Id(kind, tier);
            var name = "$" + ContentLoader.Token(id);
            var config = new ItemConfig
            {
                Name = name, Description = name + "_desc",
                CraftingStation = CraftingStations.Forge, MinStationLevel = ForgeLevel
            };
            // A first tier is crafted from scratch using the kind's crystal count, 2 WolfFang and
            // 1 KM_SnowHarePelt. An upgrade consumes one item of the previous tier plus
            // UpgradeCrystal and the tier's binding materials.
            if (previous == null)
            {
                config.AddRequirement("Crystal", kind.Crystal);
                config.AddRequirement("WolfFang", 2);
                config.AddRequirement("KM_SnowHarePelt", 1);
            }
            else
            {
                config.AddRequirement(previous, 1);
                config.AddRequirement("Crystal", UpgradeCrystal);
                foreach (var (material, amount) in tier.Binding) config.AddRequirement(material, amount);
            }

            var item = new CustomItem(id, TemplateFor(kind), config);
            // When the template prefab is missing, the method returns before Names, Glazed and
            // AddItem, so the item is never registered.
            if (!item.ItemPrefab) { Jotunn.Logger.LogError(id + ": Vorlage " + kind.Template + " fehlt"); return; }
            var shared = item.ItemDrop.m_itemData.m_shared;

            Apply(shared, kind, tier);
            Names.Add(name);

            if (glass)
            {
                // If Glaze returns 0, every material slot on every MeshRenderer, including
                // inactive children, is swapped for the glass material as a fallback.
                Glazed[id] = Glass.Glaze(item.ItemPrefab, glass, kind.Hilt);
                if (Glazed[id] == 0)
                    foreach (var renderer in item.ItemPrefab.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        renderer.sharedMaterials = System.Linq.Enumerable.ToArray(renderer.sharedMaterials.Select(_ => glass));
                        Glazed[id]--;
                    }
            }

            // Icon aus dem Glasmodell, sonst bleibt das Icon der Vorlage
            var preview = Glass.RenderGlassIcon(item.ItemPrefab, glass);
            // Without a rendered preview, the icons copied from the template stay in place.
            if (preview) shared.m_icons = new[] { preview };

            // The item is added last, after its stats, model and icon are final.
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// This returns the first candidate whose prefab exists and whose mesh with the most
        /// vertices, among those with a MeshRenderer, is readable. Only that one mesh is checked
        /// per prefab.
        /// </summary>
        private static string TemplateFor(Kind kind)
        {
            foreach (var name in System.Linq.Enumerable.Concat(new[] { kind.Template }, kind.Fallbacks))
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                var mesh = prefab
                    ? System.Linq.Enumerable.FirstOrDefault(
                          System.Linq.Enumerable.Select(
                              System.Linq.Enumerable.OrderByDescending(
                                  System.Linq.Enumerable.Where(prefab.GetComponentsInChildren<MeshFilter>(true),
                                      f => f.sharedMesh && f.GetComponent<MeshRenderer>()),
                                  f => f.sharedMesh.vertexCount),
                              f => f.sharedMesh))
                    : null;
                if (mesh && mesh.isReadable) return name;
            }
            // The fallback may name a missing prefab, and AddWeapon's check catches that case.
            return kind.Template; // AddWeapon stellt die leere Vorlage fest
        }

        internal static void Apply(ItemDrop.ItemData.SharedData shared, Kind kind, Tier tier)
        {
            var raw = DamageOf(kind, tier);
            var damages = new HitData.DamageTypes();
            switch (kind.Type)
            {
                case HitData.DamageType.Blunt: damages.m_blunt = raw; break;
                case HitData.DamageType.Pierce: damages.m_pierce = raw; break;
                default: damages.m_slash = raw; break;
            }
            // Axes also chop at 60 % of their damage, rounded, so a Blackmetal axe has 240 slash
            // and 144 chop.
            if (kind.Key == "Axe") damages.m_chop = Mathf.Round(raw * 0.6f);
            // The template's damage is replaced as a whole, leaving a single damage type apart
            // from the axe's chop.
            shared.m_damages = damages;
            // With no per-level gain and a maximum quality of 1, the item has no quality levels.
            // Tiers are separate items instead.
            shared.m_damagesPerLevel = default;
            shared.m_maxQuality = 1;

            shared.m_useDurability = true;
            shared.m_maxDurability = tier.Durability;
            shared.m_durabilityPerLevel = 0f;
            // Each use drains 1 durability, so a first-tier weapon lasts 30 uses. The passive
            // drain is 0.
            shared.m_useDurabilityDrain = 1f;
            shared.m_durabilityDrain = 0f;
            // Together with m_destroyBroken, this means the item can't be repaired and is removed
            // once it reaches zero durability.
            shared.m_canBeReparied = false;
            shared.m_destroyBroken = true;
            // Block power is a flat 8 across all tiers, with no per-level gain.
            shared.m_blockPower = 8f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForcePerLevel = 0f;
        }
    }
}
