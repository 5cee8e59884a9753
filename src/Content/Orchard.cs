/*
 * Defines six orchard woods, the fellable trees that bear them and four weapons made from them,
 * then wires these into the game's prefabs at load time. Each OrchardWood entry links a tree
 * prefab, its wood item, its fruit and its tints, and is looked up by key or by tree name.
 * Register turns each tree into a beech-like fellable tree with its own cloned, painted and scaled
 * log, half-log and stump, then creates the weapons, then hands off to the related modules. Growth
 * reads a planting time kept in the tree's ZDO, and from it a tree counts as young or grown.
 * Static fields initialise in text order, so Woods and the lookup dictionaries must stay above
 * Weapons, which resolves its woods by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    // The orchard trees bear wood, not just fruit. Only a grown tree gives its wood, and
    // felling it takes the tree.
    internal static class Orchard
    {
        /// <summary>
        /// The full wood yield of one tree: the uprooted drop gives this stack, the cherry bow and
        /// rowan shield recipes use it as a cost, and the felling log halves split it between them.
        /// </summary>
        public const int WoodPerTree = 10;
        public const int FruitPerTree = 1;

        /// Every orchard tree's drop table holding its fruit only.
        internal static readonly Dictionary<string, DropTable> FruitOnly = new Dictionary<string, DropTable>();

        /// The wood a felled tree gives in all its pieces together, per tree prefab.
        internal static readonly Dictionary<string, int> FellingWood = new Dictionary<string, int>();

        /// The seconds from planting to maturity.
        public const float MatureSeconds = 3600f;

        /// The scale and the health of a tree just planted.
        public const float YoungScale = 0.55f;
        /// <summary>
        /// SetupTree gives both the TreeBase and the Destructible this health, so a tree starts at
        /// it whichever component takes the hits.
        /// </summary>
        public const float YoungHealth = 20f;
        /// <summary>
        /// Names of the status effects built in Set; weapons name them in EquipBuff, and AddWeapon
        /// looks them up by this name.
        /// </summary>
        public const string IdunBuff = "KM_SE_IdunsKeeping";
        public const string RowanBuff = "KM_SE_RowanWard";

        /// <summary>
        /// Prefab names of the weapons; ContentLoader.Token turns them into the translation tokens
        /// used by AddTranslations and AddWeapon.
        /// </summary>
        public const string Cudgel = "KM_AppleCudgel";
        public const string Bow = "KM_CherryBow";
        public const string Shield = "KM_RowanWard";
        public const string Spear = "KM_SloeSpear";

        // The ZDO keys a planted tree carries.
        public static readonly int PlantedKey = StringExtensionMethods.GetStableHashCode("km_orch_planted");
        /// <summary>
        /// GetStableHashCode gives the same integer on every machine and run, so these keys read
        /// the same ZDO values on every peer. PlantedKey holds the planting time as DateTime ticks,
        /// which Growth reads.
        /// </summary>
        public static readonly int MatureKey = StringExtensionMethods.GetStableHashCode("km_orch_mature");

        public static readonly int FateKey = StringExtensionMethods.GetStableHashCode("km_orch_fate");

        public static readonly int WildSinceKey = StringExtensionMethods.GetStableHashCode("km_orch_wild");

        /// <summary>
        /// Lower clamp for the felling log's scale factor, so even a small tree's log keeps at
        /// least a quarter of the template's size.
        /// </summary>
        internal const float MinLogFactor = 0.25f;
        /// <summary>
        /// Smallest radius the stump hit capsule may have, however thin the stump's bounds are.
        /// </summary>
        internal const float StumpHitRadius = 0.35f;
        /// <summary>
        /// Name of the child that holds the stump hit capsule; AddStumpHitArea looks for it so the
        /// capsule is never added twice.
        /// </summary>
        internal const string StumpHitName = "km_stump_hit";

        /// <summary>
        /// Key and Tree must each be unique across entries: ByKey and ByTree are built from them
        /// with ToDictionary, which throws on a duplicate while the class initialises. Of these
        /// fields, the shown code uses ItemTint to tint the wood item and the felling pieces, and
        /// uses Health and ToolTier in the SourcesOf text.
        /// </summary>
        public static readonly OrchardWood[] Woods = new[]
        {
            new OrchardWood
            {
                Key = "Apple", Item = "KM_AppleWood", Tree = "KM_CrabAppleTree", Fruit = "KM_CrabApple",
                NameEn = "Apple wood", Adjective = "Apple-wood",
                Tint = new Color(1.25f, 1.12f, 0.7f),
                ItemTint = new Color(1f, 0.85f, 0.55f), Health = 60f, ToolTier = 0,
                DescEn = "Honey-coloured, dense and sweet-smelling – the wood of Idunn's tree. Only a grown crab "
                    + "apple tree gives it, and the tree is gone when you take it. Any axe will do.",
            },
            new OrchardWood
            {
                Key = "Cherry", Item = "KM_CherryWood", Tree = "KM_WildCherryTree",
                Fruit = "KM_WildCherries", NameEn = "Cherry wood", Adjective = "Cherry-wood",
                Tint = new Color(1.1f, 0.55f, 0.42f),
                ItemTint = new Color(0.95f, 0.5f, 0.38f), Health = 80f, ToolTier = 1,
                DescEn = "Red-brown and springy, it darkens with every year. Only a grown wild cherry tree gives "
                    + "it, and the tree is gone when you take it. Needs a flint axe or better.",
            },
            new OrchardWood
            {
                Key = "Rowan", Item = "KM_RowanWood", Tree = "KM_RowanTree",
                Fruit = "KM_RowanBerries", NameEn = "Rowan wood", Adjective = "Rowan-wood",
                Tint = new Color(1.4f, 1.6f, 2.1f), ItemTint = new Color(0.86f, 0.9f, 0.95f),
                FurnitureTint = new Color(1.25f, 1.35f, 1.6f), Health = 100f, ToolTier = 2,
                DescEn = "Pale as old silver and hard to split. Rönn är Tors räddning – the rowan saved Thor from the "
                    + "river, and no ill thing likes to pass it. Only a grown rowan gives it. Needs a bronze axe "
                    + "or better.",
            },
            new OrchardWood
            {
                Key = "Plum", Item = "KM_PlumWood", Tree = "KM_PlumTree",
                Fruit = "KM_WildPlums", NameEn = "Plum wood", Adjective = "Plum-wood",
                Tint = new Color(0.8f, 0.43f, 1.3f), ItemTint = new Color(0.62f, 0.42f, 0.62f),
                Health = 120f, ToolTier = 3,
                DescEn = "Dark, heavy and violet at the heart, from the thorny wild plum of the Plains – the sloe's "
                    + "big sister. Only a grown plum tree gives it. Needs an iron axe or better.",
            },
            new OrchardWood
            {
                Key = "Whitebeam", Item = "KM_WhitebeamWood", Tree = "KM_WhitebeamTree",
                Fruit = "KM_WhitebeamBerries", NameEn = "Whitebeam wood", Adjective = "Whitebeam",
                Tint = new Color(0.88f, 0.86f, 0.82f),
                ItemTint = new Color(1.2f, 1.18f, 1.13f), Paint = Bleached, Health = 90f, ToolTier = 1,
                DescEn = "Almost white, fine and close-grained, from the vitoxel that grows on the rocks of the Black "
                    + "Forest – its leaves are silver beneath. Only a grown whitebeam gives it. Needs a flint "
                    + "axe or better.",
            },
            new OrchardWood
            {
                Key = "BirdCherry", Item = "KM_BirdCherryWood", Tree = "KM_BirdCherryTree",
                Fruit = "KM_BirdCherries", NameEn = "Bird-cherry wood", Adjective = "Bird-cherry",
                Tint = Color.white, ItemTint = new Color(0.17f, 0.15f, 0.18f), Paint = Charred, Health = 110f,
                ToolTier = 2,
                DescEn = "Black as a raven's wing, from the svarthägg that stands in the swamp water. Old wives say "
                    + "the hägg blooms the night the frost leaves. Only a grown bird-cherry gives it. Needs "
                    + "a bronze axe or better.",
            },
        };

        /// <summary>
        /// Painter that ignores the texture coordinates and lifts each pixel towards white from its
        /// grayscale: grayscale 0.2 gives 0.77 (blue 0.747), while 0.5 gives 0.995 (blue 0.965).
        /// From grayscale of about 0.51 up, every channel is capped at 1. Alpha is kept.
        /// </summary>
        private static Color Bleached(Color color, float u, float v)
        {
            var brightness = 0.62f + color.grayscale * 0.75f;
            return new Color(Mathf.Min(1f, brightness), Mathf.Min(1f, brightness), Mathf.Min(1f, brightness * 0.97f), color.a);
        }

        /// <summary>
        /// Painter that darkens each pixel by its grayscale into the range 0.05 to 0.37 with a
        /// slight blue lean: grayscale 1 gives (0.37, 0.344, 0.40), and grayscale 0 gives (0.05,
        /// 0.047, 0.054). Alpha is kept.
        /// </summary>
        private static Color Charred(Color color, float u, float v)
        {
            float dark = 0.05f + color.grayscale * 0.32f;
            return new Color(dark, dark * 0.93f, dark * 1.08f, color.a);
        }

        /// <summary>
        /// Both maps are built in the type initializer, so a duplicate Tree or Key makes the whole
        /// class fail on first use.
        /// </summary>
        private static readonly Dictionary<string, OrchardWood> ByTree = Woods.ToDictionary(w => w.Tree);
        private static readonly Dictionary<string, OrchardWood> ByKey = Woods.ToDictionary(w => w.Key);
        /// <summary>
        /// Wood throws KeyNotFoundException for an unknown key; OfTree returns null for a null or
        /// unknown prefab name instead.
        /// </summary>
        public static OrchardWood Wood(string key) => ByKey[key];
        public static OrchardWood OfTree(string treePrefab) => treePrefab != null && ByTree.TryGetValue(treePrefab, out var wood) ? wood : null;

        /// How far a planted tree has grown, from 0 to 1; a tree without a planting date is grown.
        public static float Growth(ZDO zdo)
        {
            // A missing ZDO, a tree with no planting time, or no running ZNet all count as fully
            // grown.
            if (zdo == null) return 1f;
            long planted = zdo.GetLong(PlantedKey, 0L);
            if (planted == 0L || !ZNet.instance) return 1f;
            // Age is the network time minus the planting ticks, plus any growth bonus from rites,
            // with a negative bonus ignored. Example: planted 1800 s ago with a 600 s bonus gives
            // 2400 / 3600 = 0.67. From 3600 s on, the result is clamped to 1.
            var seconds = (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds
                + Math.Max(0f, zdo.GetFloat(Rites.GrowthBonusKey, 0f));
            return Mathf.Clamp01((float)(seconds / MatureSeconds));
        }

        /// <summary>
        /// A missing or invalid view counts as mature, so callers without network data treat the
        /// tree as grown.
        /// </summary>
        public static bool IsMature(ZNetView view) => !view || !view.IsValid() || Growth(view.GetZDO()) >= 1f;

        /// <summary>
        /// Yields one source line for each wood whose Item matches. It names the tree from its
        /// TreeDef, or falls back to the prefab name. An item that no wood uses yields nothing.
        /// </summary>
        public static IEnumerable<string> SourcesOf(string item) =>
            Woods.Where(w => w.Item == item).Select(w =>
                $"fällen: ausgewachsener {(ContentLoader.Trees.FirstOrDefault(t => t.Id == w.Tree)?.NameEn ?? w.Tree)}, {WoodPerTree} pro Baum "
                + $"(Axt ab Stufe {w.ToolTier}, {w.Health:0} LP); gepflanzte Bäume erst nach {2f:0.#} Spieltagen");

        /// <summary>
        /// Each entry clones CloneFrom. Cost tuples are (item, amount, amount per upgrade level),
        /// and Configure overwrites the cloned shared item data inside AddWeapon.
        /// </summary>
        public static readonly OrchardWeapon[] Weapons =
        {
            new OrchardWeapon
            {
                // Wood("Apple") runs during static initialisation and relies on ByKey, which is
                // declared above, being built already.
                Id = Cudgel, CloneFrom = "Club", Wood = Wood("Apple"),
                Tint = new Color(1f, 0.86f, 0.6f), NameEn = "Äppelklubba",
                DescEn = "A cudgel cut from the heart of a crab apple tree. It hits a shade softer than a common club, "
                    + "but apple wood remembers Idunn's orchard: while you carry it, your wounds close faster.",
                Station = CraftingStations.Workbench, StationLevel = 1, EquipBuff = IdunBuff,
                Lower = null, Upper = "Club",
                Cost = new[] { ("KM_AppleWood", 6, 3), ("LeatherScraps", 2, 2) },
                Configure = shared => { shared.m_damages.m_blunt = 11f; shared.m_weight = 1.5f; },
            },
            new OrchardWeapon
            {
                Id = Bow, CloneFrom = "BowFineWood", Wood = Wood("Cherry"),
                Tint = new Color(1f, 0.55f, 0.42f), NameEn = "Körsbärsbåge",
                DescEn = "A short bow of wild cherry. Cherry wood is springy rather than strong: the arrow hits a "
                    + "little softer than from a finewood bow, but the bow is at full draw a fifth sooner and "
                    + "tires the arm less.",
                Station = CraftingStations.Workbench, StationLevel = 1,
                Lower = "Bow", Upper = "BowFineWood",
                Cost = new[] { ("KM_CherryWood", Orchard.WoodPerTree, 5), ("RoundLog", 6, 3), ("DeerHide", 2, 2) },
                Configure = shared =>
                {
                    // These replace the values copied from BowFineWood: 28 pierce, a two-second
                    // minimum draw and a stamina drain of 5.
                    shared.m_damages.m_pierce = 28f;
                    shared.m_attack.m_drawDurationMin = 2f;
                    shared.m_attack.m_drawStaminaDrain = 5f;
                },
            },
            new OrchardWeapon
            {
                Id = Shield, CloneFrom = "ShieldSilver", Wood = Wood("Rowan"),
                Tint = new Color(0.82f, 0.9f, 0.95f), NameEn = "Rönnsköld",
                DescEn = "A round shield of rowan, rimmed with silver. It stops less than a silver shield, but the "
                    + "rowan turns harm aside: a blow parried in time is thrown back twice as hard, and Thor's "
                    + "own tree shrugs off lightning.",
                Station = CraftingStations.Forge, StationLevel = 3, EquipBuff = RowanBuff,
                Lower = "ShieldBanded", Upper = "ShieldSilver",
                Cost = new[] { ("KM_RowanWood", Orchard.WoodPerTree, Orchard.WoodPerTree), ("Silver", 6, 3) },
                Configure = shared =>
                {
                    // Overwrites the silver shield's block power, timed block bonus and weight;
                    // every other shield value stays as cloned.
                    shared.m_blockPower = 50f;
                    shared.m_timedBlockBonus = 2f;
                    shared.m_weight = 4f;
                },
            },
            new OrchardWeapon
            {
                Id = Spear, CloneFrom = "SpearWolfFang", Wood = Wood("Plum"),
                Tint = new Color(0.6f, 0.42f, 0.55f), NameEn = "Slånspjut",
                DescEn = "A spear of dark plum wood, its head bound with deathsquito needles. The wild plum is kin to "
                    + "the sloe, and like the sloe it leaves a thorn in every wound: a part of its bite is poison.",
                Station = CraftingStations.Forge, StationLevel = 3,
                Lower = "SpearWolfFang", Upper = "SwordBlackmetal",
                Cost = new[] { ("KM_PlumWood", 8, 4), ("BlackMetal", 10, 5), ("Needle", 4, 2), ("LinenThread", 4, 2) },
                Configure = shared =>
                {
                    // Besides pierce and poison, the spear's tool tier is set to 4.
                    shared.m_damages.m_pierce = 72f;
                    shared.m_damages.m_poison = 12f;
                    shared.m_toolTier = 4;
                },
            },
        };

        /// <summary>
        /// One stackable item per wood, cloned from FineWood with the wood's ItemTint. The two
        /// buffs are the ones the apple cudgel and rowan shield equip; the regen multiplier of 1.15
        /// gives the +15 % in its description.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Obstholz",
            Items = Woods.Select(w => new ItemDef
            {
                Id = w.Item, CloneFrom = "FineWood", NameEn = w.NameEn, DescEn = w.DescEn,
                Tint = w.ItemTint, Weight = 2f, StackSize = 50,
            }).ToArray(),
            Buffs = new[]
            {
                Biomes.Make.Buff(IdunBuff, "Idunn's keeping", "Apple wood remembers Idunn's orchard. +15 % health regeneration.",
                    0f, null, null, se => se.m_healthRegenMultiplier = 1.15f),
                Biomes.Make.Buff(RowanBuff, "Rowan ward", "Rönn är Tors räddning. Resistant to lightning.",
                    0f, null, null, se => se.m_mods.Add(Biomes.Make.Resist(HitData.DamageType.Lightning, HitData.DamageModifier.Resistant))),
            },
        };

        /// <summary>
        /// Writes each weapon's name and description under its token and token + "_desc", which are
        /// the keys AddWeapon's "$" references resolve. Existing keys are overwritten, and then the
        /// related modules add their own.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (var w in Weapons)
            {
                var token = ContentLoader.Token(w.Id);
                english[token] = w.NameEn;
                english[token + "_desc"] = w.DescEn;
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
        /// Each tree and each weapon is set up in its own try/catch, so one failure is logged and
        /// the rest still register. The module calls that follow have no guard, and an exception
        /// from them leaves Register.
        /// </summary>
        public static void Register()
        {
            foreach (var wood in Woods)
            {
                try { SetupTree(wood); }
                catch (Exception e) { Jotunn.Logger.LogError($"Obstholz: Baum {wood.Tree}: {e}"); }
            }
            foreach (var weapon in Weapons)
            {
                try { AddWeapon(weapon); }
                catch (Exception e) { Jotunn.Logger.LogError($"Obstholz: {weapon.Id}: {e}"); }
            }
            OrchardBuild.Register();
            OrchardGiants.Register();
            GlassAndFire.Register();
            Dyed.Register();
        }

        /// <summary>
        /// Needs the tree prefab with Destructible and DropOnDestroyed, the wood and fruit items,
        /// the beech TreeBase and a TreeDef; missing any of them logs the state and leaves the tree
        /// untouched. The birch is optional.
        /// </summary>
        private static void SetupTree(OrchardWood wood)
        {
            var prefab = PrefabManager.Instance.GetPrefab(wood.Tree);
            var destructible = prefab ? prefab.GetComponent<Destructible>() : null;
            var drop = prefab ? prefab.GetComponent<DropOnDestroyed>() : null;
            var woodItem = PrefabManager.Instance.GetPrefab(wood.Item);
            var fruit = PrefabManager.Instance.GetPrefab(wood.Fruit);
            var beech = PrefabManager.Instance.GetPrefab("Beech1")?.GetComponent<TreeBase>();
            var birch = PrefabManager.Instance.GetPrefab("Birch1")?.GetComponent<TreeBase>();
            var treeDef = ContentLoader.Trees.FirstOrDefault(def => def.Id == wood.Tree);
            if (!destructible || !drop || !woodItem || !fruit || !beech || treeDef == null)
            {
                Jotunn.Logger.LogError($"Obstholz: {wood.Tree} unvollständig (Destructible {(bool)destructible}, Drop {(bool)drop}, Buche {(bool)beech}, Holz {(bool)woodItem}, Frucht {(bool)fruit}, Baumdefinition {treeDef != null})");
                return;
            }

            // The orchard tree fells like a beech: its settings come from the beech, its log and
            // stump from the birch where there is one.
            var tree = prefab.GetComponent<TreeBase>() ?? prefab.AddComponent<TreeBase>();
            // Reuses a TreeBase already on the prefab, or adds one, and fills it mostly from the
            // beech. Tool tier 0 lets any axe fell it.
            tree.m_health = YoungHealth;
            tree.m_damageModifiers = beech.m_damageModifiers;
            tree.m_minToolTier = 0;
            tree.m_destroyedEffect = destructible.m_destroyedEffect;
            tree.m_hitEffect = beech.m_hitEffect;
            tree.m_respawnEffect = beech.m_respawnEffect;
            // The prefab itself is the trunk, and log spawn and damage spawns happen at its own
            // transform.
            tree.m_trunk = prefab;
            // The birch's log and stump are preferred; the beech's are used only when there is no
            // birch.
            tree.m_logPrefab = birch ? birch.m_logPrefab : beech.m_logPrefab;
            tree.m_stubPrefab = birch ? birch.m_stubPrefab : beech.m_stubPrefab;
            tree.m_logSpawnPoint = prefab.transform;
            tree.m_treeStatType = beech.m_treeStatType;
            tree.m_dropWhenDestroyed = new DropTable(); // logs give the wood; the trunk itself gives nothing
            tree.m_spawnYOffset = beech.m_spawnYOffset;
            tree.m_spawnYStep = beech.m_spawnYStep;
            tree.m_spawnOnDamage = beech.m_spawnOnDamage;
            tree.m_spawnOnDamageSpawnPoint = prefab;
            tree.m_spawnOnDamageProjVelocity = beech.m_spawnOnDamageProjVelocity;

            // If the felling pieces can't be built, the tree keeps the TreeBase settings above but
            // gets no new Destructible values, drop tables or OrchardTree component.
            if (!ConfigureFellingPrefabs(wood, treeDef, tree)) return;

            destructible.m_destructibleType = DestructibleType.Tree;
            destructible.m_health = YoungHealth;
            destructible.m_minToolTier = 0;
            if (beech) { destructible.m_damages = beech.m_damageModifiers; destructible.m_hitEffect = beech.m_hitEffect; }
            // With m_oneOfEach, two drops and two entries, each entry drops exactly once:
            // WoodPerTree wood (10) and one fruit. The same table instance is given to both the
            // DropOnDestroyed and the TreeBase.
            var uprootedWood = new DropTable
            {
                m_dropMin = 2, m_dropMax = 2, m_dropChance = 1f, m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = woodItem, m_stackMin = Orchard.WoodPerTree, m_stackMax = Orchard.WoodPerTree, m_weight = 1f },
                    new DropTable.DropData { m_item = fruit, m_stackMin = 1, m_stackMax = 1, m_weight = 1f },
                },
            };
            drop.m_dropWhenDestroyed = uprootedWood;
            tree.m_dropWhenDestroyed = uprootedWood;
            // A second table with only the single fruit, stored under the tree prefab name.
            FruitOnly[wood.Tree] = new DropTable
            {
                m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f, m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = fruit, m_stackMin = 1, m_stackMax = 1, m_weight = 1f },
                },
            };

            // Has the instance's spawn scale kept in its network data, so a tree planted smaller
            // keeps that size when it loads again or on another peer.
            var view = prefab.GetComponent<ZNetView>();
            if (view) view.m_syncInitialScale = true;

            // OrchardTree is added only if absent, so running setup twice leaves one component.
            if (!prefab.GetComponent<OrchardTree>()) prefab.AddComponent<OrchardTree>();
        }

        /// Gives a stump a capsule of its own that is easy to hit.
        internal static void AddStumpHitArea(GameObject stub)
        {
            // Needs a collider anywhere under the stump and measurable bounds, and returns if the
            // hit child already exists. The new child takes the collider's layer, so hits find it
            // like the stump itself.
            var collider = stub.GetComponentInChildren<Collider>(true);
            if (!collider || stub.transform.Find(StumpHitName) || !SmokeLook.BoundsIn(stub.transform, stub, out var bounds)) return;
            var hitArea = new GameObject(StumpHitName) { layer = collider.gameObject.layer };
            hitArea.transform.SetParent(stub.transform, false);
            var capsule = hitArea.AddComponent<CapsuleCollider>();
            // The radius is the larger of 0.35 and three quarters of the widest horizontal side.
            // For example, bounds 0.4 × 0.3 give 0.3, so 0.35 is used. The height is at least the
            // capsule's diameter, 1.2 times the bounds height, and 0.7. The centre is raised to at
            // least half that height, so the capsule's bottom stays at or above the stump's
            // origin.
            capsule.radius = Mathf.Max(StumpHitRadius, Mathf.Max(bounds.size.x, bounds.size.z) * 0.75f);
            capsule.height = Mathf.Max(capsule.radius * 2f, bounds.size.y * 1.2f, 0.7f);
            capsule.center = new Vector3(bounds.center.x, Mathf.Max(bounds.center.y, capsule.height * 0.5f), bounds.center.z);
        }

        /// Clones the felling log, its half and the stump for this wood, paints and scales them to the
        /// tree, and shares the tree's wood out between the log halves.
        private static bool ConfigureFellingPrefabs(OrchardWood wood, TreeDef treeDef, TreeBase tree)
        {
            // Starts from the birch or beech log and stump that SetupTree put on the tree. The
            // template log must have a half-log, or there is nothing to clone.
            var uprootLog = tree.m_logPrefab;
            var stump = tree.m_stubPrefab;
            var log = uprootLog ? uprootLog.GetComponent<TreeLog>() : null;
            if (!log || !log.m_subLogPrefab || !stump)
            {
                Jotunn.Logger.LogError($"Obstholz: {wood.Tree} hat keine gültigen Fallstämme oder keinen Stumpf in der Vorlage");
                return false;
            }

            // Clones are named per tree, so each wood gets its own pieces and the shared templates
            // are never changed.
            var uprootedLog = PrefabManager.Instance.CreateClonedPrefab($"{wood.Tree}_FellingLog", uprootLog);
            var uprootedLogComponent = uprootedLog ? uprootedLog.GetComponent<TreeLog>() : null;
            var uprootedHalf = uprootedLogComponent && uprootedLogComponent.m_subLogPrefab
                ? PrefabManager.Instance.CreateClonedPrefab($"{wood.Tree}_FellingLogHalf", uprootedLogComponent.m_subLogPrefab)
                : null;
            var uprootedHalfComponent = uprootedHalf ? uprootedHalf.GetComponent<TreeLog>() : null;
            var uprootedStump = PrefabManager.Instance.CreateClonedPrefab($"{wood.Tree}_FellingStub", stump);
            if (!uprootedLogComponent || !uprootedHalfComponent || !uprootedStump)
            {
                Jotunn.Logger.LogError($"Obstholz: {wood.Tree} konnte Fallstamm, halben Stamm oder Stumpf nicht klonen");
                return false;
            }
            // Points the cloned log at the cloned half; otherwise breaking the log would spawn the
            // template half with its own drops and look. The tree is then switched to the clones
            // and they are registered as prefabs.
            uprootedLogComponent.m_subLogPrefab = uprootedHalf;
            tree.m_logPrefab = uprootedLog;
            tree.m_stubPrefab = uprootedStump;
            PrefabManager.Instance.AddPrefab(uprootedLog);
            PrefabManager.Instance.AddPrefab(uprootedHalf);
            PrefabManager.Instance.AddPrefab(uprootedStump);
            // The look name is unique per tree, so each wood's repainted materials are kept apart.
            PaintFelling(wood, wood.Tree + "_felling", uprootedLog, uprootedHalf, uprootedStump);

            // The pieces are scaled against the birch: the stump by the tree's height, the log so it
            // is about half the tree's height long.
            var model = PrefabManager.Instance.GetPrefab("Birch1") ?? PrefabManager.Instance.GetPrefab("Beech1");
            if (model && SmokeLook.BoundsIn(model.transform, model, out var modelBounds)
                && SmokeLook.BoundsIn(tree.transform, tree.gameObject, out var treeBounds) && modelBounds.size.y > 0.1f)
            {
                // Example: a 6 m tree against a 12 m birch gives a stump factor of 0.5, clamped to
                // 0.05–1. The log factor is half the tree's height over the log's longest side, so
                // a 6 m tree and a 10 m log give 0.3, clamped to 0.25–1. When the log can't be
                // measured, it falls back to the stump factor with at least 0.25.
                var fromHeight = Mathf.Clamp(treeBounds.size.y / modelBounds.size.y, 0.05f, 1f);
                var logScale = SmokeLook.BoundsIn(uprootedLog.transform, uprootedLog, out var uprootedBounds) && uprootedBounds.size.y > 0.1f
                    ? Mathf.Clamp(0.5f * treeBounds.size.y / Mathf.Max(uprootedBounds.size.x, uprootedBounds.size.y, uprootedBounds.size.z), MinLogFactor, 1f)
                    : Mathf.Max(fromHeight, MinLogFactor);
                foreach (var (piece, scale) in new[] { (uprootedLog, logScale), (uprootedHalf, logScale), (uprootedStump, fromHeight) })
                {
                    // Only the direct children are moved and scaled, not the root, so each
                    // prefab's root transform keeps its own scale. Deeper children follow their
                    // parents.
                    foreach (Transform child in piece.transform)
                    {
                        child.localPosition = child.localPosition * scale;
                        child.localScale = child.localScale * scale;
                    }
                }
                // Spawn distances shrink by the same factor, so the spacing stays in proportion to
                // the shorter log.
                uprootedLogComponent.m_spawnDistance *= logScale;
                uprootedHalfComponent.m_spawnDistance *= logScale;
                // ContinuousDynamic collision detection keeps the smaller log bodies from passing
                // through colliders between physics steps.
                foreach (var piece in new[] { uprootedLog, uprootedHalf })
                    foreach (var body in piece.GetComponentsInChildren<Rigidbody>(true))
                        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                // The easy-hit capsule is added only when the pieces could be measured and scaled.
                Orchard.AddStumpHitArea(uprootedStump);
                Jotunn.Logger.LogInfo($"Obstholz: {wood.Tree} – Fallstamm auf {logScale:0.00}, Stumpf auf {fromHeight:0.00} der Birke "
                    + $"(Baum {treeBounds.size.y:0.0} m, Birke {modelBounds.size.y:0.0} m)");
            }

            // The tree's wood is shared out between the halves the felling log breaks into; the
            // whole log itself gives nothing.
            var pieceCount = Mathf.Max(1, uprootedLogComponent.m_subLogPoints.Length);
            // Mathf.RoundToInt rounds halves to even. Three sub-log points give round(3.33) = 3
            // each (9 in all), four give round(2.5) = 2 (8 in all), and none count as one piece
            // paying 10.
            var piecePay = Mathf.Max(1, Mathf.RoundToInt((float)Orchard.WoodPerTree / pieceCount));
            // The whole log drops nothing, so the wood comes only from its halves.
            uprootedLogComponent.m_dropWhenDestroyed = new DropTable();
            uprootedHalfComponent.m_dropWhenDestroyed = new DropTable
            {
                m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f, m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = PrefabManager.Instance.GetPrefab(wood.Item), m_stackMin = piecePay, m_stackMax = piecePay, m_weight = 1f },
                },
            };
            // Records the yield the halves actually give, which can differ from WoodPerTree, as
            // the examples above show.
            FellingWood[wood.Tree] = piecePay * pieceCount;
            return true;
        }

        /// Tints the felling pieces in the colour of their wood.
        internal static void PaintFelling(OrchardWood wood, string look, params GameObject[] parts)
        {
            // Multiplies each channel by the wood's ItemTint and clamps it to 0–1. Where
            // RepaintMatching repaints nothing on a part, the part is tinted with
            // Visuals.TintMatching instead. Null parts are skipped.
            var tint = wood.ItemTint;
            FaunaLook.Painter painter = (color, u, v) => new Color(
                Mathf.Clamp01(color.r * tint.r), Mathf.Clamp01(color.g * tint.g), Mathf.Clamp01(color.b * tint.b), color.a);
            foreach (var part in parts)
            {
                if (part && ContentLoader.RepaintMatching(part, string.Empty, look, painter) == 0)
                    Visuals.TintMatching(part, string.Empty, wood.ItemTint);
            }
        }

        private static void AddWeapon(OrchardWeapon def)
        {
            // Name and description are "$" tokens, resolved through the entries AddTranslations
            // writes. Each cost becomes a requirement with its per-level amount. A clone source
            // that doesn't exist logs the problem and adds no item.
            var token = ContentLoader.Token(def.Id);
            var config = new ItemConfig
            {
                Name = "$" + token, Description = "$" + token + "_desc",
                CraftingStation = def.Station, MinStationLevel = def.StationLevel,
            };
            foreach (var (item, amount, perLevel) in def.Cost)
                config.AddRequirement(new RequirementConfig(item, amount, perLevel, true));
            var custom = new CustomItem(def.Id, def.CloneFrom, config);
            if (!custom.ItemPrefab)
            {
                Jotunn.Logger.LogError($"Obstholz: Vorlage {def.CloneFrom} für {def.Id} fehlt");
                return;
            }
            var shared = custom.ItemDrop.m_itemData.m_shared;
            // Configure runs on the cloned shared data before the buff, tint and icon are applied.
            def.Configure?.Invoke(shared);
            var buff = def.EquipBuff != null ? ContentLoader.GetStatusEffect(def.EquipBuff) : null;
            shared.m_equipStatusEffect = buff;
            Visuals.Apply(custom.ItemPrefab, def.Tint, null);
            // The icon is rendered after tinting, so it shows the tinted weapon. It replaces every
            // cloned icon, clears variants and also becomes the equip buff's icon.
            var icon = Visuals.RenderIcon(custom.ItemPrefab);
            if (icon)
            {
                shared.m_icons = new[] { icon };
                shared.m_variants = 0;
                if (buff) buff.m_icon = icon;
            }
            ItemManager.Instance.AddItem(custom);
        }
    }
}
