/*
 * Defines the woodcutting content: an axe whose equip buff strengthens woodcutting attacks and
 * skill gain, two crafting items, a respawning field pickable, a boss drop and knot drops from
 * felled trees and their stumps. The Set is read by the content loader, while Register builds the
 * axe itself from the iron axe template. Register reads the buff through
 * ContentLoader.GetStatusEffect, so it expects that buff to exist first; if it does not, the axe
 * gets no equip effect. StumpDropsOf needs a loaded ZNetScene and stays unresolved, returning
 * null, until one exists.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Elvatec.Content.Biomes;

namespace Elvatec.Content
{
    /// <summary>
    /// Holzfäller ("Fellir"): eine Eisen-Fällaxt um das Herzholz des Alten.
    /// Das Herzholz fällt einmal je Spieler beim Alten; Herzholzknoten kommen aus
    /// großen Bäumen, Birken, deren Stümpfen und aus Wurzelknoten im Feld.
    /// </summary>
    internal static class Lumber
    {
        /// <summary>
        /// Prefab name of the axe; Register clones it from AxeIron under this name.
        /// </summary>
        public const string Axe = "KM_Fellir";
        /// <summary>
        /// Id of the equip buff, shared by the Set entry and the lookup in Register.
        /// </summary>
        public const string AxeEffect = "KM_SE_Fellir";
        public const string Heartwood = "KM_ElderHeartwood";
        public const string Knot = "KM_HeartwoodKnot";
        public const float TreeDamage = 16f;
        /// <summary>
        /// Passed to m_raiseSkillModifier for Woodcutting.
        /// </summary>
        public const float SkillGain = 4f;
        /// <summary>
        /// 0.10 is one knot in ten felled big trees.
        /// </summary>
        public const float KnotChanceBig = 0.10f;      // große alte Bäume
        /// <summary>
        /// 0.05 is one knot in twenty felled birches.
        /// </summary>
        public const float KnotChanceBirch = 0.05f;    // Birken: seltener
        public const float KnotChanceStump = 0.10f;    // Stümpfe der großen Bäume
        public const string RootKnot = "KM_Pickable_RootKnot";   // Wurzelknoten im Feld

        /// <summary>
        /// Tropfen für die Stümpfe, die die großen Bäume zurücklassen (TreeBase.m_stubPrefab).
        /// </summary>
        private static readonly List<MineDropDef> StumpDrops = new()
        {
            new MineDropDef { Item = Knot, Chance = KnotChanceStump},
        };

        /// <summary>
        /// Stump prefab names left only by trees in BigTrees; null until the first call with a
        /// loaded scene, then never rebuilt.
        /// </summary>
        private static HashSet<string> bigStumps;

        /// <summary>
        /// Liefert die Stumpf-Tropfen, wenn der Stumpf nur von großen Bäumen stammt,
        /// sonst null.
        /// </summary>
        public static List<MineDropDef> StumpDropsOf(string stump)
        {
            // Built lazily because prefabs can only be looked up once ZNetScene exists.
            if (bigStumps == null)
            {
                var scene = ZNetScene.instance;
                if (!scene)
                    return null;      // noch nicht im Spiel geladen
                // Collects the stub of each big tree; trees without TreeBase or stub give null and
                // are dropped.
                bigStumps = new HashSet<string>(
                    BigTrees.Select(id => StubOf(scene.GetPrefab(id))).Where(s => s != null));
                // Removes every stump that any other prefab also leaves behind, so a stump shared
                // with a small tree never drops knots. The p check skips null or destroyed entries
                // in m_prefabs.
                bigStumps.ExceptWith(scene.m_prefabs.Where(p => p &&
                    !BigTrees.Contains(p.name)).Select(StubOf).Where(s => s != null));
            }
            // On a hit, every call returns the same StumpDrops list instance.
            return bigStumps.Contains(stump) ? StumpDrops : null;
        }

        /// <summary>Große Bäume, die Herzholzknoten tragen.</summary>
        public static readonly string[] BigTrees = new[]
        {
            "Oak1", "SwampTree1",
            "YggaShoot1", "YggaShoot2", "YggaShoot3",
            "AshlandsTree1", "AshlandsTree3", "AshlandsTree4", "AshlandsTree5",
            "AshlandsTree6", "AshlandsTree6_big",
            "FirTree_big", "SnowFirTree",
        };
        /// <summary>Birken: eigene Liste mit niedrigerem Satz.</summary>
        public static readonly string[] Birches = new[]
        {
            "Birch1", "Birch2", "Birch1_aut", "Birch2_aut",
        };

        /// <summary>
        /// MineDrops ends with 17 entries: 13 big trees at 0.10 and 4 birches at 0.05.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Holzfäller",
            Buffs = new[]
            {
                Make.Buff(AxeEffect, "Fellir",
                    "The old trees know this axe: one blow fells a trunk or splits a log. " +
                    "Woodcutting experience ×5, attacks cost 25 % less stamina.",
                    0f, null, null, se =>
                    {
                        // Limits the damage modifier to woodcutting attacks, so the axe stays a
                        // plain iron axe against anything else.
                        se.m_modifyAttackSkill = Skills.SkillType.WoodCutting;
                        se.m_damageModifier = TreeDamage;
                        se.m_raiseSkill = Skills.SkillType.WoodCutting;
                        se.m_raiseSkillModifier = SkillGain;
                        // -0.25 means attacks use 25 % less stamina.
                        se.m_attackStaminaUseModifier = -0.25f;
                    }),
            },
            Items = new[]
            {
                new ItemDef
                {
                    // Cloned from Raspberry and given its own weight, stack size and model.
                    Id = Heartwood, CloneFrom = "Raspberry",
                    NameEn = "Elder's heartwood",
                    Weight = 2f, StackSize = 10,
                    Model = Make.Model("bark", 2.6f, ("bark", "3E5A2A"), ("inner", "D2602E")),
                    DescEn = "The living heart of the Elder, still warm and humming. Every viking who stood " +
                        "against it takes one piece. Old woodsmen say an axe bound around it never tires of " +
                        "felling.",
                },
                // Herzholzknoten: aus großen Bäumen, Birken, deren Stümpfen und Wurzelknoten im Feld.
                new ItemDef
                {
                    Id = Knot, CloneFrom = "Raspberry",
                    NameEn = "Heartwood knot",
                    Weight = 1f, StackSize = 10,
                    Model = Make.Model("truffle", 2.4f, ("truffle", "8A4A2A")),
                    DescEn = "A burl of heartwood, hard as iron. Only old, mighty trees grow one – oaks, " +
                        "ancient trees, birches, Yggdrasil shoots, Ashlands and Deep North giants. Perhaps " +
                        "one in ten, and their stumps hide some too. Now and then an old root pushes one up " +
                        "at the foot of an oak or an ancient swamp tree.",
                },
            },
            // Wurzelknoten im Feld: pflückbar, wächst nach acht Stunden nach.
            Plants = new[]
            {
                new PlantDef
                {
                    // 8 * 60 = 480 minutes, eight hours.
                    Id = RootKnot, CloneFrom = "Pickable_Branch", Item = Knot,
                    RespawnMinutes = 8 * 60f,
                    Model = Make.Model("truffle", 3.2f, ("truffle", "8A4A2A")),
                    Spawn = Make.Spawn(Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest,
                        0.35f, 1, 1, minAltitude: 1f),
                },
            },
            // Der Alte lässt sein Herzholz einmal je Spieler fallen.
            Drops = new[]
            {
                new DropDef { Creature = "gd_king", Item = Heartwood, Chance = 1f, OnePerPlayer = true },
            },
            // Große Bäume und Birken geben beim Fällen selten einen Herzholzknoten.
            MineDrops = BigTrees.Select(tree => new MineDropDef { Source = tree, Item = Knot, Chance = KnotChanceBig })
                .Concat(Birches.Select(tree => new MineDropDef { Source = tree, Item = Knot, Chance = KnotChanceBirch })).ToArray(),
        };

        /// <summary>Name des Stumpfs, den ein Baum beim Fällen zurücklässt, oder null.</summary>
        internal static string StubOf(GameObject tree)
        {
            // Returns null when the object is missing or destroyed, has no TreeBase, or has no
            // stub prefab.
            if (!tree || !(tree.GetComponent<TreeBase>() is TreeBase t) || !t.m_stubPrefab) return null;
            return t.m_stubPrefab.name;
        }

        /// <summary>
        /// Englische Texte der Axt.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            // Keys match the $km_fellir tokens used as name and description in Register.
            english["km_fellir"] = "Fellir";
            english["km_fellir_desc"] = "An iron felling axe forged around the heartwood of the Elder, " +
                "with three runes on the blade: fé, elk and Tyr. The old trees know it and fall before it – " +
                "one blow fells a trunk or splits a log. While you hold it you learn woodcutting five times as " +
                "fast, and swings cost less stamina. It never dulls. Against anything that is not a tree it is " +
                "just a good iron axe.";
        }

        /// <summary>
        /// Builds the axe item and adds it to the item manager; it returns early without adding
        /// anything when the AxeIron template is missing.
        /// </summary>
        public static void Register()
        {
            // The recipe needs a forge upgraded to level 2.
            var axe = new ItemConfig
            {
                Name = "$km_fellir",
                Description = "$km_fellir_desc",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 2,
            };
            // Only this recipe consumes the heartwood and knots; they come from the boss drop and
            // the tree and stump drops.
            axe.AddRequirement("Iron", 20);
            axe.AddRequirement("ElderBark", 10);
            axe.AddRequirement(Heartwood, 1);
            axe.AddRequirement(Knot, 3);
            // Clones AxeIron, so damage and attack data start from the iron axe.
            var custom = new CustomItem(Axe, "AxeIron", axe);
            // No template means no prefab, so the error is logged and the rest is skipped.
            if (!custom.ItemPrefab) { Jotunn.Logger.LogError("Fellir: Vorlage AxeIron fehlt"); return; }

            var shared = custom.ItemDrop.m_itemData.m_shared;
            // Tool tier 4 is written over the cloned iron axe's tier.
            shared.m_toolTier = 4;
            shared.m_useDurability = false;                    // kein Bruch
            // One quality level, so the axe cannot be upgraded.
            shared.m_maxQuality = 1;
            shared.m_weight = 2f;
            // May be null; it is assigned anyway, and the icon step checks it before use.
            var se = ContentLoader.GetStatusEffect(AxeEffect);
            shared.m_equipStatusEffect = se;

            // Sichtmodell in der Hand: Klinge quer zum Griff.
            var attach = custom.ItemPrefab.transform.Find("attach") ?? custom.ItemPrefab.transform;
            // Colour pairs name the model's parts and their hex colours.
            var model = Make.Model("felling_axe", 1f,
                ("head", "5E6166"), ("edge", "C8CED4"), ("rune", "6FD0E0"),
                ("haft", "9A7650"), ("grip", "5A3A24"), ("binding", "4A4C50"));
            // The original mesh is removed only if the new model attached, so a failed attach
            // keeps the vanilla axe visible.
            if (Models.Attach(attach, model, new Vector3(0, 0, -0.12f), Quaternion.LookRotation(Vector3.right, Vector3.forward)))
                Models.RemoveOriginal(custom.ItemPrefab);

            // Rendered after the model swap, so the icon shows the new model; the buff reuses the
            // same sprite.
            var ico = Visuals.RenderIcon(custom.ItemPrefab);
            if (ico) { shared.m_icons = new[] { ico }; if (se) se.m_icon = ico; }

            // Added last, after all changes to the shared data and the prefab.
            ItemManager.Instance.AddItem(custom);
        }
    }
}
