/*
 * Defines a woodcutting content set: a held-axe buff, two crafting materials, their creature and
 * tree drops, and an axe item built from a cloned iron axe. Set describes the buff and materials,
 * AddTranslations supplies the English texts for the axe's $ keys, and Register builds the axe.
 * Register also reads the status effect named AxeEffect back by name from ContentLoader, so it can
 * only attach the buff once that effect exists.
 */
namespace Elvatec.Content;

using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

internal static class Lumber
{
    /// <summary>
    /// Prefab name of the crafted axe, registered as a clone of AxeIron in Register.
    /// </summary>
    public const string Axe = "KM_Fellir";
    public const string AxeEffect = "KM_SE_Fellir";
    public const string Heartwood = "KM_ElderHeartwood";
    public const string Knot = "KM_HeartwoodKnot";

    /// <summary>
    /// Multiplier for damage dealt by attacks that use the WoodCutting skill while the buff is
    /// active.
    /// </summary>
    public const float TreeDamage = 16f;
    /// <summary>
    /// Raises WoodCutting skill gain while the axe is held; the buff text calls the result ×5.
    /// </summary>
    public const float SkillGain = 4f;

    /// <summary>
    /// Per-source drop chances for a knot: 0.05 for each of the 13 BigTrees, 0.02 for each of the 4
    /// Birches.
    /// </summary>
    public const float KnotChanceBig = 0.05f;
    public const float KnotChanceBirch = 0.02f;

    public static readonly string[] BigTrees =
    {
        "Oak1", "SwampTree1", "YggaShoot1", "YggaShoot2", "YggaShoot3",
        "AshlandsTree1", "AshlandsTree3", "AshlandsTree4", "AshlandsTree5", "AshlandsTree6", "AshlandsTree6_big",
        "FirTree_big", "SnowFirTree",
    };

    public static readonly string[] Birches = { "Birch1", "Birch2", "Birch1_aut", "Birch2_aut" };

    /// <summary>
    /// Set is a static field, so these definitions and the 17 MineDrops entries are built once,
    /// when the class is first used.
    /// </summary>
    public static readonly ContentSet Set = new()
    {
        Name = "Holzfäller",
        Buffs = new[]
        {
            Biomes.Make.Buff(AxeEffect, "Fellir",
                "The old trees know this axe: one blow fells a trunk or splits a log. " +
                "Woodcutting experience ×5, attacks cost 25 % less stamina.",
                damage: 0f, icon: null, mods: se =>
            {
                se.m_modifyAttackSkill = Skills.SkillType.WoodCutting;
                se.m_damageModifier = TreeDamage;
                se.m_raiseSkill = Skills.SkillType.WoodCutting;
                se.m_raiseSkillModifier = SkillGain;
                se.m_attackStaminaUseModifier = -0.25f;
            }),
        },
        Items = new[]
        {
            new ItemDef
            {
                // Both materials copy the Raspberry item and get their own model, colors and stack
                // rules.
                Id = Heartwood, CloneFrom = "Raspberry", NameEn = "Elder's heartwood", Weight = 2f, StackSize = 10,
                Model = Biomes.Make.Model("bark", 2.6f, ("bark", "3E5A2A"), ("inner", "D2602E")),
                DescEn = "The living heart of the Elder, still warm and humming. Every viking who stood against it takes one piece. " +
                         "Old woodsmen say an axe bound around it never tires of felling.",
            },
            new ItemDef
            {
                Id = Knot, CloneFrom = "Raspberry", NameEn = "Heartwood knot", Weight = 1f, StackSize = 10,
                Model = Biomes.Make.Model("truffle", 2.4f, ("truffle", "8A4A2A")),
                DescEn = "A burl of heartwood, hard as iron. Only old, mighty trees grow one – " +
                         "oaks, ancient trees, birches, Yggdrasil shoots, Ashlands and Deep North giants. Perhaps one in twenty.",
            },
        },
        Drops = new[] { new DropDef { Creature = "gd_king", Item = Heartwood, Chance = 1f, OnePerPlayer = true } },
        MineDrops = BigTrees.Select(tree => new MineDropDef { Source = tree, Item = Knot, Chance = KnotChanceBig })
            .Concat(Birches.Select(tree => new MineDropDef { Source = tree, Item = Knot, Chance = KnotChanceBirch }))
            .ToArray(),
    };

    /// <summary>
    /// Writes into the caller's dictionary; the keys match the $km_fellir tokens used by the
    /// ItemConfig in Register.
    /// </summary>
    public static void AddTranslations(Dictionary<string, string> english)
    {
        english["km_fellir"] = "Fellir";
        english["km_fellir_desc"] = "An iron felling axe forged around the heartwood of the Elder, with three runes on the blade: fé, elk and Tyr. " +
                                    "The old trees know it and fall before it – one blow fells a trunk or splits a log. " +
                                    "While you hold it you learn woodcutting five times as fast, and swings cost less stamina. It never dulls. " +
                                    "Against anything that is not a tree it is just a good iron axe.";
    }

    public static void Register()
    {
        // Crafted at a forge of at least level 2 from iron, elder bark, one heartwood and three
        // knots.
        var config = new ItemConfig
        {
            Name = "$km_fellir",
            Description = "$km_fellir_desc",
            CraftingStation = CraftingStations.Forge,
            MinStationLevel = 2,
        };
        config.AddRequirement("Iron", 20, 0);
        config.AddRequirement("ElderBark", 10, 0);
        config.AddRequirement(Heartwood, 1, 0);
        config.AddRequirement(Knot, 3, 0);

        var axe = new CustomItem(Axe, "AxeIron", config);
        // If AxeIron cannot be cloned, the error is logged and the axe is never added to the
        // ItemManager.
        if (!axe.ItemPrefab)
        {
            Jotunn.Logger.LogError("Fellir: Vorlage AxeIron fehlt");
            return;
        }

        ItemDrop.ItemData.SharedData shared = axe.ItemDrop.m_itemData.m_shared;
        // Tool tier 4, no durability loss and one quality level, so the axe never wears out and
        // cannot be upgraded.
        shared.m_toolTier = 4;
        shared.m_useDurability = false;
        shared.m_maxQuality = 1;
        shared.m_weight = 2f;
        SE_Stats effect = ContentLoader.GetStatusEffect(AxeEffect);
        shared.m_equipStatusEffect = effect;

        // Uses the prefab's "attach" child when it has one, otherwise the prefab root.
        Transform hold = axe.ItemPrefab.transform.Find("attach") ?? axe.ItemPrefab.transform;
        ModelRef model = Biomes.Make.Model("felling_axe", 1f,
            ("head", "5E6166"), ("edge", "C8CED4"), ("rune", "6FD0E0"),
            ("haft", "9A7650"), ("grip", "5A3A24"), ("binding", "4A4C50"));
        // The original renderers are stripped only after the new model is attached, so a failed
        // model load leaves the iron axe visible.
        if (Models.Attach(hold, model, new Vector3(0f, 0f, -0.12f),
                Quaternion.LookRotation(Vector3.right, Vector3.forward), 1f, false))
        {
            Models.RemoveOriginal(axe.ItemPrefab);
        }

        // Rendered after the model swap, so the icon shows the new model; if rendering fails, the
        // cloned icons stay in place.
        Sprite icon = Visuals.RenderIcon(axe.ItemPrefab);
        if (icon)
        {
            shared.m_icons = new[] { icon };
            // The icon goes on the buff only if the status effect lookup returned one.
            if (effect)
            {
                effect.m_icon = icon;
            }
        }

        ItemManager.Instance.AddItem(axe);
    }
}
