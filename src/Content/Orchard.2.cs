/*
 * Defines six fruit-tree species whose grown trees yield their own wood, four weapons made from
 * that wood, and the wood items and equip buffs, then registers them with the game. Register turns
 * each species' tree prefab into a fellable tree with young-tree health. It clones the birch (else
 * beech) logs and stub for that tree, scales them to the standing tree, and shares WoodPerTree
 * among the half logs. It also fills the per-tree FruitOnly and FellingWood tables. Growth reads
 * the planting time stored on a tree's ZDO. Both Register and AddTranslations go on to the other
 * orchard content after their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// a fruit tree whose grown form gives its own wood when felled
    /// </summary>
    internal sealed class OrchardWood
    {
        /// <summary>Apple · Cherry · Rowan · Plum · Whitebeam · BirdCherry</summary>
        public string Key;
        /// <summary>
        /// Prefab id of the wood item; SetupTree drops it when the tree is felled, and the half
        /// logs drop it too.
        /// </summary>
        public string Item;
        /// <summary>
        /// Prefab name of the tree; it is the key of ByTree, FruitOnly and FellingWood.
        /// </summary>
        public string Tree;
        /// <summary>
        /// Prefab id of the fruit item that drops alongside the wood.
        /// </summary>
        public string Fruit;
        public string NameEn;
        public string Adjective;
        public string DescEn;
        public Color Tint;
        /// <summary>
        /// Tint for the wood item, and also for the cloned felling logs and stub.
        /// </summary>
        public Color ItemTint;
        public Color? FurnitureTint;
        /// <summary>
        /// Colour function that takes a colour and a u, v position; Bleached and Charred are the
        /// two shown here.
        /// </summary>
        public FaunaLook.Painter Paint;
        /// <summary>
        /// Shown to the player in SourcesOf; SetupTree gives every tree YoungHealth instead.
        /// </summary>
        public float Health;
        /// <summary>the weakest axe that fells it (stone, flint, bronze, iron)</summary>
        public int ToolTier;
    }

    /// <summary>
    /// A weapon or shield cloned from a vanilla item, then given new values, a tint, an icon and an
    /// optional equip buff.
    /// </summary>
    internal sealed class OrchardWeapon
    {
        public string Id;
        public string CloneFrom;
        public string NameEn;
        public string DescEn;
        public OrchardWood Wood;
        public Color Tint;
        public string Station;
        public int StationLevel = 1;
        /// <summary>
        /// Each entry is an item, the amount for the first craft, and the extra amount per upgrade
        /// level; AddWeapon turns each entry into a RequirementConfig.
        /// </summary>
        public (string item, int amount, int perLevel)[] Cost;
        /// <summary>the status effect while the weapon is equipped</summary>
        public string EquipBuff;
        public string Lower;
        public string Upper;
        /// <summary>
        /// Runs on the clone's shared item data after cloning and before the icon is rendered, so
        /// its values replace the source item's.
        /// </summary>
        public Action<ItemDrop.ItemData.SharedData> Configure;
    }

    internal static class Orchard
    {
        /// <summary>
        /// Each grown tree gives 10 wood in its harvest drop table; the half logs share the same 10
        /// (see ConfigureFellingPrefabs).
        /// </summary>
        public const int WoodPerTree = 10;
        public const int FruitPerTree = 1;

        /// <summary>the fruit alone, per tree prefab</summary>
        internal static readonly Dictionary<string, DropTable> FruitOnly = new Dictionary<string, DropTable>();

        /// <summary>the wood a felled tree yields through its logs, per tree prefab</summary>
        internal static readonly Dictionary<string, int> FellingWood = new Dictionary<string, int>();

        /// <summary>seconds from planting to a grown tree</summary>
        public const float MatureSeconds = 3600f;
        /// <summary>scale of a young tree – grows to 1 as it matures</summary>
        public const float YoungScale = 0.55f;
        /// <summary>how much a young tree can take</summary>
        public const float YoungHealth = 20f;

        /// <summary>
        /// Status effect names: the buffs in Set are made under these names, and AddWeapon looks
        /// them up by the same names.
        /// </summary>
        public const string IdunBuff = "KM_SE_IdunsKeeping";
        public const string RowanBuff = "KM_SE_RowanWard";

        public const string Cudgel = "KM_AppleCudgel";
        public const string Bow = "KM_CherryBow";
        public const string Shield = "KM_RowanWard";
        public const string Spear = "KM_SloeSpear";

        /// <summary>
        /// Hashed with GetStableHashCode, so every peer reads the same ZDO key; Growth reads this
        /// value as DateTime ticks.
        /// </summary>
        public static readonly int PlantedKey = "km_orch_planted".GetStableHashCode();
        public static readonly int MatureKey = "km_orch_mature".GetStableHashCode();
        public static readonly int FateKey = "km_orch_fate".GetStableHashCode();
        public static readonly int WildSinceKey = "km_orch_wild".GetStableHashCode();

        /// <summary>
        /// Key and Tree must each be unique: ByKey and ByTree are built with ToDictionary, which
        /// throws on a duplicate and so fails the type initializer.
        /// </summary>
        public static readonly OrchardWood[] Woods =
        {
            new OrchardWood
            {
                Key = "Apple", Item = "KM_AppleWood", Tree = "KM_CrabAppleTree", Fruit = "KM_CrabApple",
                NameEn = "Apple wood", Adjective = "Apple-wood",
                Tint = new Color(1.25f, 1.12f, 0.70f), ItemTint = new Color(1f, 0.85f, 0.55f),
                Health = 60f, ToolTier = 0,
                DescEn = "Honey-coloured, dense and sweet-smelling – the wood of Idunn's tree. " +
                    "Only a grown crab apple tree gives it, and the tree is gone when you take it. " +
                    "Any axe will do.",
            },
            new OrchardWood
            {
                Key = "Cherry", Item = "KM_CherryWood", Tree = "KM_WildCherryTree", Fruit = "KM_WildCherries",
                NameEn = "Cherry wood", Adjective = "Cherry-wood",
                Tint = new Color(1.10f, 0.55f, 0.42f), ItemTint = new Color(0.95f, 0.50f, 0.38f),
                Health = 80f, ToolTier = 1,
                DescEn = "Red-brown and springy, it darkens with every year. Only a grown wild cherry " +
                    "tree gives it, and the tree is gone when you take it. Needs a flint axe or better.",
            },
            new OrchardWood
            {
                Key = "Rowan", Item = "KM_RowanWood", Tree = "KM_RowanTree", Fruit = "KM_RowanBerries",
                NameEn = "Rowan wood", Adjective = "Rowan-wood",
                Tint = new Color(1.40f, 1.60f, 2.10f), ItemTint = new Color(0.86f, 0.90f, 0.95f),
                FurnitureTint = new Color(1.25f, 1.35f, 1.6f),
                Health = 100f, ToolTier = 2,
                DescEn = "Pale as old silver and hard to split. Rönn är Tors räddning – the rowan saved " +
                    "Thor from the river, and no ill thing likes to pass it. Only a grown rowan gives it. " +
                    "Needs a bronze axe or better.",
            },
            new OrchardWood
            {
                Key = "Plum", Item = "KM_PlumWood", Tree = "KM_PlumTree", Fruit = "KM_WildPlums",
                NameEn = "Plum wood", Adjective = "Plum-wood",
                Tint = new Color(0.8f, 0.43f, 1.30f), ItemTint = new Color(0.62f, 0.42f, 0.62f),
                Health = 120f, ToolTier = 3,
                DescEn = "Dark, heavy and violet at the heart, from the thorny wild plum of the Plains – " +
                    "the sloe's big sister. Only a grown plum tree gives it. Needs an iron axe or better.",
            },
            new OrchardWood
            {
                Key = "Whitebeam", Item = "KM_WhitebeamWood", Tree = "KM_WhitebeamTree", Fruit = "KM_WhitebeamBerries",
                NameEn = "Whitebeam wood", Adjective = "Whitebeam",
                Tint = new Color(0.88f, 0.86f, 0.82f), ItemTint = new Color(1.20f, 1.18f, 1.13f),
                Paint = Bleached,
                Health = 90f, ToolTier = 1,
                DescEn = "Almost white, fine and close-grained, from the vitoxel that grows on the rocks " +
                    "of the Black Forest – its leaves are silver beneath. Only a grown whitebeam gives " +
                    "it. Needs a flint axe or better.",
            },
            new OrchardWood
            {
                Key = "BirdCherry", Item = "KM_BirdCherryWood", Tree = "KM_BirdCherryTree", Fruit = "KM_BirdCherries",
                NameEn = "Bird-cherry wood", Adjective = "Bird-cherry",
                Tint = Color.white, ItemTint = new Color(0.30f, 0.27f, 0.31f),
                Paint = Charred,
                Health = 110f, ToolTier = 2,
                DescEn = "Black as a raven's wing, from the svarthägg that stands in the swamp water. Old " +
                    "wives say the hägg blooms the night the frost leaves. Only a grown bird-cherry gives " +
                    "it. Needs a bronze axe or better.",
            },
        };

        /// <summary>
        /// Static fields start up in the order written, so these lookups must come after Woods and
        /// before Weapons; Weapons calls Wood, which reads ByKey.
        /// </summary>
        private static readonly Dictionary<string, OrchardWood> ByTree = Woods.ToDictionary(w => w.Tree);
        private static readonly Dictionary<string, OrchardWood> ByKey = Woods.ToDictionary(w => w.Key);

        public static readonly OrchardWeapon[] Weapons =
        {
            new OrchardWeapon
            {
                // Wood throws KeyNotFoundException for an unknown key, and that would stop the
                // whole class from starting up.
                Id = Cudgel, CloneFrom = "Club", Wood = Wood("Apple"),
                Tint = new Color(1f, 0.86f, 0.6f),
                NameEn = "Äppelklubba",
                DescEn = "A cudgel cut from the heart of a crab apple tree. It hits a shade softer than a " +
                    "common club, but apple wood remembers Idunn's orchard: while you carry it, your wounds " +
                    "close faster.",
                Station = CraftingStations.Workbench, StationLevel = 1,
                EquipBuff = IdunBuff,
                Lower = null, Upper = "Club",
                Cost = new[] { ("KM_AppleWood", 6, 3), ("LeatherScraps", 2, 2) },
                Configure = shared =>
                {
                    // Replaces the cloned club's blunt damage and weight.
                    shared.m_damages.m_blunt = 11f;
                    shared.m_weight = 1.5f;
                },
            },
            new OrchardWeapon
            {
                Id = Bow, CloneFrom = "BowFineWood", Wood = Wood("Cherry"),
                Tint = new Color(1f, 0.55f, 0.42f),
                NameEn = "Körsbärsbåge",
                DescEn = "A short bow of wild cherry. Cherry wood is springy rather than strong: the arrow " +
                    "hits a little softer than from a finewood bow, but the bow is at full draw a fifth " +
                    "sooner and tires the arm less.",
                Station = CraftingStations.Workbench, StationLevel = 1,
                Lower = "Bow", Upper = "BowFineWood",
                Cost = new[] { ("KM_CherryWood", 10, 5), ("RoundLog", 6, 3), ("DeerHide", 2, 2) },
                Configure = shared =>
                {
                    // Replaces the finewood bow's pierce damage, its minimum draw time in seconds
                    // and its stamina drain while drawing.
                    shared.m_damages.m_pierce = 28f;
                    shared.m_attack.m_drawDurationMin = 2f;
                    shared.m_attack.m_drawStaminaDrain = 5f;
                },
            },
            new OrchardWeapon
            {
                Id = Shield, CloneFrom = "ShieldSilver", Wood = Wood("Rowan"),
                Tint = new Color(0.82f, 0.9f, 0.95f),
                NameEn = "Rönnsköld",
                DescEn = "A round shield of rowan, rimmed with silver. It stops less than a silver shield, " +
                    "but the rowan turns harm aside: a blow parried in time is thrown back twice as hard, " +
                    "and Thor's own tree shrugs off lightning.",
                Station = CraftingStations.Forge, StationLevel = 3,
                EquipBuff = RowanBuff,
                Lower = "ShieldBanded", Upper = "ShieldSilver",
                Cost = new[] { ("KM_RowanWood", 10, 10), ("Silver", 6, 3) },
                Configure = shared =>
                {
                    // Block power and the parry multiplier; 2 matches the description's "thrown
                    // back twice as hard".
                    shared.m_blockPower = 50f;
                    shared.m_timedBlockBonus = 2f;
                    shared.m_weight = 4f;
                },
            },
            new OrchardWeapon
            {
                Id = Spear, CloneFrom = "SpearWolfFang", Wood = Wood("Plum"),
                Tint = new Color(0.6f, 0.42f, 0.55f),
                NameEn = "Slånspjut",
                DescEn = "A spear of dark plum wood, its head bound with deathsquito needles. The wild plum " +
                    "is kin to the sloe, and like the sloe it leaves a thorn in every wound: a part of its " +
                    "bite is poison.",
                Station = CraftingStations.Forge, StationLevel = 3,
                Lower = "SpearWolfFang", Upper = "SwordBlackmetal",
                Cost = new[] { ("KM_PlumWood", 8, 4), ("BlackMetal", 10, 5), ("Needle", 4, 2), ("LinenThread", 4, 2) },
                Configure = shared =>
                {
                    // Replaces the pierce damage and adds a poison part. It also sets the clone's
                    // tool tier.
                    shared.m_damages.m_pierce = 72f;
                    shared.m_damages.m_poison = 12f;
                    shared.m_toolTier = 4;
                },
            },
        };

        /// <summary>
        /// One wood item per species, each cloned from FineWood with its ItemTint, plus the two
        /// equip buffs that AddWeapon attaches by name.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Obstholz",
            Items = Woods.Select(w => new ItemDef
            {
                Id = w.Item,
                CloneFrom = "FineWood",
                NameEn = w.NameEn,
                DescEn = w.DescEn,
                Tint = w.ItemTint,
                Weight = 2f,
                StackSize = 50,
            }).ToArray(),
            Buffs = new BuffDef[]
            {
                Biomes.Make.Buff(IdunBuff, "Idunn's keeping", "Apple wood remembers Idunn's orchard. +15 % health regeneration.",
                    0f, null, null, se => se.m_healthRegenMultiplier = 1.15f),
                Biomes.Make.Buff(RowanBuff, "Rowan ward", "Rönn är Tors räddning. Resistant to lightning.",
                    0f, null, null, se => se.m_mods.Add(Biomes.Make.Resist(HitData.DamageType.Lightning, HitData.DamageModifier.Resistant))),
            },
        };

        /// <summary>pale, sun-dried – the grey of a barked splinter</summary>
        private static Color Bleached(Color color, float u, float v)
        {
            // Brightens and flattens the colour to a pale grey. For example, grayscale 0.5 gives
            // 0.62 + 0.375 = 0.995. Any grayscale above about 0.507 is capped at 1. Blue is 3%
            // lower for a warm cast. u and v are ignored.
            float tone = 0.62f + color.grayscale * 0.75f;
            return new Color(Mathf.Min(1f, tone), Mathf.Min(1f, tone), Mathf.Min(1f, tone * 0.97f), color.a);
        }

        /// <summary>nearly black, a faint cold cast</summary>
        private static Color Charred(Color color, float u, float v)
        {
            // Darkens the colour to near black. Grayscale 0 gives 0.05 and grayscale 1 gives 0.37.
            // Green is 7% lower and blue 8% higher for a cold cast. No clamp is needed, because
            // the largest value is about 0.40.
            float tone = 0.05f + color.grayscale * 0.32f;
            return new Color(tone, tone * 0.93f, tone * 1.08f, color.a);
        }

        public static OrchardWood Wood(string key)
        {
            // Throws KeyNotFoundException if no species has this key.
            return ByKey[key];
        }

        /// <summary>the wood a tree prefab bears; null: an ordinary tree</summary>
        public static OrchardWood OfTree(string treePrefab)
        {
            // Takes null and unknown names without throwing and returns null for both.
            return treePrefab != null && ByTree.TryGetValue(treePrefab, out OrchardWood wood) ? wood : null;
        }

        /// <summary>0 (just planted) – 1 (grown), from the time it was planted</summary>
        public static float Growth(ZDO zdo)
        {
            // Without a ZDO the tree counts as fully grown.
            if (zdo == null)
            {
                return 1f;
            }

            // 0 means no planting time was stored on this tree, and then it also counts as grown,
            // as it does when no ZNet exists.
            long start = zdo.GetLong(PlantedKey, 0L);
            if (start == 0L || !ZNet.instance)
            {
                return 1f;
            }

            // Elapsed seconds since planting plus any growth bonus on the ZDO, over MatureSeconds.
            // For example, planted 1800 s ago with a 600 s bonus gives 2400 / 3600 ≈ 0.67. A
            // negative bonus counts as 0, and the clamp keeps the result between 0 and 1.
            return Mathf.Clamp01(
                (float)((ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds +
                    Math.Max(0f, zdo.GetFloat(Rites.GrowthBonusKey, 0f))) / MatureSeconds);
        }

        public static bool IsMature(ZNetView view)
        {
            // A missing or invalid view counts as mature, so fellability checks do not block on an
            // unsynced tree.
            return !view || !view.IsValid() || Growth(view.GetZDO()) >= 1f;
        }

        public static IEnumerable<string> SourcesOf(string item)
        {
            // One German source line per species that drops this item. It uses the tree's display
            // name from ContentLoader.Trees, falling back to the prefab id. The growth time is
            // 3600 / 1800 = 2.
            return Woods.Where(w => w.Item == item).Select(w =>
                $"fällen: ausgewachsener {ContentLoader.Trees.FirstOrDefault(t => t.Id == w.Tree)?.NameEn ?? w.Tree}, " +
                $"{WoodPerTree} pro Baum " +
                $"(Axt ab Stufe {w.ToolTier}, {w.Health:0} LP); " +
                $"gepflanzte Bäume erst nach {MatureSeconds / 1800f:0.#} Spieltagen");
        }

        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (OrchardWeapon weapon in Weapons)
            {
                // Writes the same token that AddWeapon uses, prefixed with $, for the item name
                // and description; the indexer overwrites any earlier entry.
                string token = ContentLoader.Token(weapon.Id);
                english[token] = weapon.NameEn;
                english[token + "_desc"] = weapon.DescEn;
            }

            english["km_orchard_young"] = "Young – no wood yet";
            english["km_orchard_fell"] = "Felling it takes the tree and gives";
            english["km_orchard_toohard"] = "Too hard for this axe";
            OrchardBuild.AddTranslations(english);
            OrchardGiants.AddTranslations(english);
            GlassAndFire.AddTranslations(english);
            Dyed.AddTranslations(english);
        }

        /// <summary>
        /// sets up the orchard trees and weapons, then the rest of the orchard content
        /// </summary>
        public static void Register()
        {
            // Each species is set up in its own try, so one broken tree is logged without stopping
            // the others.
            foreach (OrchardWood wood in Woods)
            {
                try
                {
                    SetupTree(wood);
                }
                catch (Exception failure)
                {
                    Jotunn.Logger.LogError($"Obstholz: Baum {wood.Tree}: {failure}");
                }
            }

            // Likewise, one failing weapon is logged and the rest are still added.
            foreach (OrchardWeapon weapon in Weapons)
            {
                try
                {
                    AddWeapon(weapon);
                }
                catch (Exception failure)
                {
                    Jotunn.Logger.LogError($"Obstholz: {weapon.Id}: {failure}");
                }
            }

            // These registrations run outside any try, so an exception here leaves Register.
            OrchardBuild.Register();
            OrchardGiants.Register();
            GlassAndFire.Register();
            Dyed.Register();
        }

        /// <summary>turns the tree prefab into a fellable tree that drops its wood and fruit</summary>
        private static void SetupTree(OrchardWood wood)
        {
            // Gathers every prefab needed first. If the tree's parts, the wood, the fruit, the
            // beech or the tree definition is missing, the whole setup is logged and skipped. The
            // birch is optional and only falls back to the beech.
            GameObject prefab = PrefabManager.Instance.GetPrefab(wood.Tree);
            Destructible destructible = prefab ? prefab.GetComponent<Destructible>() : null;
            DropOnDestroyed drop = prefab ? prefab.GetComponent<DropOnDestroyed>() : null;
            GameObject item = PrefabManager.Instance.GetPrefab(wood.Item);
            GameObject fruit = PrefabManager.Instance.GetPrefab(wood.Fruit);
            TreeBase vanilla = PrefabManager.Instance.GetPrefab("Beech1")?.GetComponent<TreeBase>();
            TreeBase birch = PrefabManager.Instance.GetPrefab("Birch1")?.GetComponent<TreeBase>();
            TreeDef def = ContentLoader.Trees.FirstOrDefault(t => t.Id == wood.Tree);
            if (!destructible || !drop || !item || !fruit || !vanilla || def == null)
            {
                Jotunn.Logger.LogError($"Obstholz: {wood.Tree} unvollständig (Destructible {(bool)destructible}, Drop {(bool)drop}, " +
                    $"Buche {(bool)vanilla}, Holz {(bool)item}, Frucht {(bool)fruit}, Baumdefinition {def != null})");
                return;
            }

            // Reuses a TreeBase already on the prefab, else adds one.
            TreeBase tree = prefab.GetComponent<TreeBase>() ?? prefab.AddComponent<TreeBase>();
            // Every species starts at YoungHealth with no minimum axe tier.
            tree.m_health = YoungHealth;
            tree.m_damageModifiers = vanilla.m_damageModifiers;
            tree.m_minToolTier = 0;
            tree.m_destroyedEffect = destructible.m_destroyedEffect;
            tree.m_hitEffect = vanilla.m_hitEffect;
            tree.m_respawnEffect = vanilla.m_respawnEffect;
            // The prefab itself is the trunk, and its transform is where the log spawns.
            tree.m_trunk = prefab;
            /// logs and stub from the birch, else from the beech
            tree.m_logPrefab = birch ? birch.m_logPrefab : vanilla.m_logPrefab;
            tree.m_stubPrefab = birch ? birch.m_stubPrefab : vanilla.m_stubPrefab;
            tree.m_logSpawnPoint = prefab.transform;
            tree.m_treeStatType = vanilla.m_treeStatType;
            // Placeholder; the harvest table below replaces it.
            tree.m_dropWhenDestroyed = new DropTable();
            tree.m_spawnYOffset = vanilla.m_spawnYOffset;
            tree.m_spawnYStep = vanilla.m_spawnYStep;
            tree.m_spawnOnDamage = vanilla.m_spawnOnDamage;
            tree.m_spawnOnDamageSpawnPoint = prefab;
            tree.m_spawnOnDamageProjVelocity = vanilla.m_spawnOnDamageProjVelocity;
            // On failure the TreeBase stays as set above, but the Destructible and the drop tables
            // are left unchanged.
            if (!ConfigureFellingPrefabs(wood, def, tree))
            {
                return;
            }

            // Marks the Destructible as a tree and gives it the same young health and tool tier as
            // the TreeBase.
            destructible.m_destructibleType = DestructibleType.Tree;
            destructible.m_health = YoungHealth;
            destructible.m_minToolTier = 0;
            if (vanilla)
            {
                // The beech's damage modifiers, so weapons affect this tree as they affect a
                // beech.
                destructible.m_damages = vanilla.m_damageModifiers;
                destructible.m_hitEffect = vanilla.m_hitEffect;
            }

            /// the wood and the fruit
            DropTable harvest = new DropTable
            {
                m_dropMin = 2,
                m_dropMax = 2,
                m_dropChance = 1f,
                m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = item, m_stackMin = WoodPerTree, m_stackMax = WoodPerTree, m_weight = 1f },
                    new DropTable.DropData { m_item = fruit, m_stackMin = FruitPerTree, m_stackMax = FruitPerTree, m_weight = 1f },
                },
            };
            // With dropMin = dropMax = 2 and oneOfEach, each entry drops once: 10 wood and 1
            // fruit. Both components share this one table instance.
            drop.m_dropWhenDestroyed = harvest;
            tree.m_dropWhenDestroyed = harvest;

            /// <see cref="FruitOnly"/>: the fruit alone
            FruitOnly[wood.Tree] = new DropTable
            {
                m_dropMin = 1,
                m_dropMax = 1,
                m_dropChance = 1f,
                m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = fruit, m_stackMin = FruitPerTree, m_stackMax = FruitPerTree, m_weight = 1f },
                },
            };

            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view)
            {
                // Sends the instance's initial scale to other peers along with its ZDO.
                view.m_syncInitialScale = true;
            }

            // Adds OrchardTree only if it is not already on the prefab, so repeated setup never
            // adds it twice.
            if (!prefab.GetComponent<OrchardTree>())
            {
                prefab.AddComponent<OrchardTree>();
            }
        }

        private static bool ConfigureFellingPrefabs(OrchardWood wood, TreeDef treeDef, TreeBase tree)
        {
            // These are the birch or beech log and stub that SetupTree just put on the tree.
            GameObject sourceLog = tree.m_logPrefab;
            GameObject sourceStub = tree.m_stubPrefab;
            TreeLog sourceLogLogic = sourceLog ? sourceLog.GetComponent<TreeLog>() : null;
            // The half log is cloned from the source log's sub-log prefab, so both the sub-log
            // prefab and the stub must exist.
            if (!sourceLogLogic || !sourceLogLogic.m_subLogPrefab || !sourceStub)
            {
                Jotunn.Logger.LogError($"Obstholz: {wood.Tree} hat keine gültigen Fallstämme oder keinen Stumpf in der Vorlage");
                return false;
            }

            // Clone names include the tree prefab name, so each species gets its own log, half log
            // and stub that can be tinted and scaled without touching the birch.
            GameObject log = PrefabManager.Instance.CreateClonedPrefab($"{wood.Tree}_FellingLog", sourceLog);
            TreeLog logLogic = log ? log.GetComponent<TreeLog>() : null;
            GameObject halfLog = logLogic && logLogic.m_subLogPrefab
                ? PrefabManager.Instance.CreateClonedPrefab($"{wood.Tree}_FellingLogHalf", logLogic.m_subLogPrefab)
                : null;
            TreeLog halfLogLogic = halfLog ? halfLog.GetComponent<TreeLog>() : null;
            GameObject stub = PrefabManager.Instance.CreateClonedPrefab($"{wood.Tree}_FellingStub", sourceStub);
            if (!logLogic || !halfLogLogic || !stub)
            {
                Jotunn.Logger.LogError($"Obstholz: {wood.Tree} konnte Fallstamm, halben Stamm oder Stumpf nicht klonen");
                return false;
            }

            // The cloned whole log now splits into the cloned half log rather than the source's.
            logLogic.m_subLogPrefab = halfLog;
            tree.m_logPrefab = log;
            tree.m_stubPrefab = stub;
            /// log and stub carry the species' tint
            foreach (GameObject part in new[] { log, halfLog, stub })
            {
                // Tints every clone with the wood item's ItemTint.
                Visuals.TintMatching(part, string.Empty, wood.ItemTint);
            }

            /// logs and stub are scaled to the standing tree, measured against the birch
            GameObject birch = PrefabManager.Instance.GetPrefab("Birch1") ??
                PrefabManager.Instance.GetPrefab("Beech1");
            if (birch && SmokeLook.BoundsIn(birch.transform, birch, out Bounds birchMark) &&
                SmokeLook.BoundsIn(tree.transform, tree.gameObject, out Bounds standingMark) && birchMark.size.y > 0.1f)
            {
                // Standing height over birch height, kept between 0.05 and 1 so parts are never
                // enlarged. For example, a 6 m tree against a 12 m birch gives 0.5.
                float standingScale = Mathf.Clamp(standingMark.size.y / birchMark.size.y, 0.05f, 1f);
                // The log is sized to half the tree's height over its own longest side. For
                // example, a 6 m tree and a 10 m log give 3 / 10 = 0.3. If the log has no usable
                // bounds, it uses standingScale.
                float logScale = SmokeLook.BoundsIn(log.transform, log, out Bounds logMark) && logMark.size.y > 0.1f
                    ? Mathf.Clamp(0.5f * standingMark.size.y / Mathf.Max(logMark.size.x, logMark.size.y, logMark.size.z), 0.05f, 1f)
                    : standingScale;
                // Scales the children's positions and sizes, not the root, so the prefab's own
                // transform stays at scale 1.
                foreach ((GameObject go, float ratio) in new[] { (log, logScale), (halfLog, logScale), (stub, standingScale) })
                {
                    foreach (Transform child in go.transform)
                    {
                        child.localPosition *= ratio;
                        child.localScale *= ratio;
                    }
                }

                /// the split pieces fall at the scaled distance
                logLogic.m_spawnDistance *= logScale;
                halfLogLogic.m_spawnDistance *= logScale;
                Jotunn.Logger.LogInfo($"Obstholz: {wood.Tree} – Fallstamm auf {logScale:0.00}, Stumpf auf {standingScale:0.00} der Birke " +
                    $"(Baum {standingMark.size.y:0.0} m, Birke {birchMark.size.y:0.0} m)");
            }

            /// the wood of a tree is shared among the half logs
            int linePieces = Mathf.Max(1, logLogic.m_subLogPoints.Length);
            // Each half log gets the rounded share. With 3 sub-log points, round(10 / 3) = 3 each,
            // 9 in all. With 4 points, 2.5 rounds to even, giving 2 each and 8 in all. With no
            // points, one piece gives 10.
            int pieceWood = Mathf.Max(1, Mathf.RoundToInt(WoodPerTree / (float)linePieces));
            /// the whole log drops nothing; each half log drops its share
            logLogic.m_dropWhenDestroyed = new DropTable();
            halfLogLogic.m_dropWhenDestroyed = new DropTable
            {
                m_dropMin = 1,
                m_dropMax = 1,
                m_dropChance = 1f,
                m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = PrefabManager.Instance.GetPrefab(wood.Item), m_stackMin = pieceWood, m_stackMax = pieceWood, m_weight = 1f },
                },
            };
            // Records the real total from the rounding above, which can differ from WoodPerTree.
            FellingWood[wood.Tree] = pieceWood * linePieces;
            return true;
        }

        private static void AddWeapon(OrchardWeapon def)
        {
            // The item name and description are translation tokens, filled in by AddTranslations.
            string token = ContentLoader.Token(def.Id);
            ItemConfig config = new ItemConfig
            {
                Name = $"${token}",
                Description = $"${token}_desc",
                CraftingStation = def.Station,
                MinStationLevel = def.StationLevel,
            };
            foreach ((string item, int amount, int per) in def.Cost)
            {
                // true marks each requirement as returned when the item is taken apart.
                config.AddRequirement(new RequirementConfig(item, amount, per, true));
            }

            CustomItem customItem = new CustomItem(def.Id, def.CloneFrom, config);
            // If the clone source is missing, it logs and adds nothing.
            if (!customItem.ItemPrefab)
            {
                Jotunn.Logger.LogError($"Obstholz: Vorlage {def.CloneFrom} für {def.Id} fehlt");
                return;
            }

            ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;
            def.Configure?.Invoke(shared);
            SE_Stats status = def.EquipBuff != null ? ContentLoader.GetStatusEffect(def.EquipBuff) : null;
            // Set even when null, which removes any equip effect the cloned source had.
            shared.m_equipStatusEffect = status;

            Visuals.Apply(customItem.ItemPrefab, def.Tint, null);
            // The icon is rendered after tinting so that it shows the new colour. On success it
            // replaces all source icons and variants with this one, and the buff uses it too.
            Sprite icon = Visuals.RenderIcon(customItem.ItemPrefab);
            if (icon)
            {
                shared.m_icons = new[] { icon };
                shared.m_variants = 0;
                if (status)
                {
                    status.m_icon = icon;
                }
            }

            // Handed to Jotunn's ItemManager only after all changes, including the icon, are made.
            ItemManager.Instance.AddItem(customItem);
        }
    }
}
