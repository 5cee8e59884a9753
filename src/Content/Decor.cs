/*
 * Defines seven decoration pieces and registers them with Jotunn. Each is cloned from the template
 * and given a built model, a fresh box collider, comfort values, fixed health and a hammer recipe.
 * AddTranslations and Add both use ContentLoader.Token(def.Id), so the "$token" and "$token_desc"
 * names on each piece resolve to the English strings written for it. Register walks Defs in order
 * and calls Add for each entry; an entry whose template or model fails is dropped without stopping
 * the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Elvatec.Content.Biomes;
using UnityEngine;

namespace Elvatec.Content;

/// <summary>
/// Kitchen ware and winter stores: hanging meat and herb bundles. Each carries Comfort, and
/// only the best one in each group counts inside 10 m.
///
/// Every piece is cloned from the mistletoe piece. Models are small hand-built arrangements
/// from <see cref="Models"/>.
/// </summary>
internal static class Decor
{
    private const string Template = "piece_mistletoe";

    /// <summary>
    /// Both comfort groups are cast from plain integers. The two values differ, so larder pieces
    /// and kitchen ware are ranked separately.
    /// </summary>
    public const Piece.ComfortGroup LarderGroup = (Piece.ComfortGroup)19277;
    public const Piece.ComfortGroup KitchenWareGroup = (Piece.ComfortGroup)19278;

    /// <summary>
    /// Add assigns this value to every decoration's WearNTear, replacing the template's health.
    /// </summary>
    private const float Health = 40f;

    internal sealed class DecorDef
    {
        public string Id, NameEn, DescEn;
        public int Comfort;
        public Piece.ComfortGroup Group;
        public bool Hanging;   // ceiling only, like mistletoe; otherwise wall-mounted
        public ModelRef Model;
        public (string, int)[] Cost;
    }

    /// <summary>
    /// Projects Defs afresh on each enumeration and yields the ids in array order.
    /// </summary>
    public static IEnumerable<string> Ids { get { return Defs.Select(d => d.Id); } }

    public static readonly DecorDef[] Defs =
    {
        new DecorDef
        {
            // Every entry sets Hanging = true except the spice shelf, which leaves it false and so
            // becomes a wall-mounted piece.
            Id = "KM_piece_DryingHerbs", NameEn = "Drying herbs",
            Comfort = 1, Group = LarderGroup, Hanging = true,
            DescEn = "Yarrow, chamomile and dill, tied in bundles and hung head-down from the rafters to dry. The whole house smells of summer.",
            Model = Make.Model("herb_hanging", 1f,
                ("leaf", "5C8F3A"), ("stem", "4A6B2A"), ("twine", "A08A60"), ("wood", "7A5A3A")),
            Cost = Make.Use(("KM_Yarrow", 2), ("KM_Chamomile", 2), ("KM_Dill", 2), ("Wood", 1)),
        },

        new DecorDef
        {
            Id = "KM_piece_LeekBraid", NameEn = "Wild leek braid",
            Comfort = 1, Group = LarderGroup, Hanging = true,
            DescEn = "Wild leek bulbs plaited into a long braid by their own leaves. No Meadows farmhouse is without one.",
            Model = Make.Model("leek_braid", 1f,
                ("bulb", "EAE2D0"), ("stem", "B8A878"), ("twine", "A08A60")),
            Cost = Make.Use(("KM_WildLeek", 6)),
        },

        new DecorDef
        {
            Id = "KM_piece_AppleGarland", NameEn = "Apple ring garland",
            Comfort = 1, Group = LarderGroup, Hanging = true,
            DescEn = "Dried crab apple rings threaded on a cord – the old way to keep apples through the winter.",
            Model = Make.Model("apple_garland", 1f,
                ("ring", "E6D2A0"), ("skin", "A8322A"), ("twine", "A08A60")),
            Cost = Make.Use(("KM_DriedAppleRings", 6)),
        },

        new DecorDef
        {
            Id = "KM_piece_SausageString", NameEn = "String of sausages",
            Comfort = 1, Group = LarderGroup, Hanging = true,
            DescEn = "Blood sausages hung on a cord to dry in the smoke above the hearth.",
            Model = Make.Model("sausage_string", 1f,
                ("sausage", "9A4A3A"), ("tie", "D8C8A0"), ("twine", "A08A60")),
            Cost = Make.Use(("Sausages", 4)),
        },

        new DecorDef
        {
            Id = "KM_piece_SmokedHam", NameEn = "Smoked ham",
            Comfort = 2, Group = LarderGroup, Hanging = true,
            DescEn = "A salted boar leg smoked over juniper and hung on an iron hook to ripen into spekeskinke. Nothing says home like a full larder.",
            Model = Make.Model("hanging_ham", 1f,
                ("meat", "7A3A26"), ("fat", "EDE0C6"), ("bone", "E6DCC8"), ("twine", "A08A60"), ("hook", "3E3F42")),
            Cost = Make.Use(("KM_CuredHamRaw", 1), ("Wood", 1)),
        },

        new DecorDef
        {
            Id = "KM_piece_CopperPot", NameEn = "Hanging copper pot",
            Comfort = 1, Group = KitchenWareGroup, Hanging = true,
            DescEn = "A polished copper pot on its bail, hung from a beam above the fire.",
            Model = Make.Model("copper_pot", 1f,
                ("copper", "B8683A"), ("rim", "D49A68"), ("handle", "3E3F42")),
            Cost = Make.Use(("Copper", 4)),
        },

        new DecorDef
        {
            Id = "KM_piece_SpiceShelf", NameEn = "Spice shelf",
            Comfort = 2, Group = KitchenWareGroup,
            DescEn = "Clay jars of caraway, mustard, juniper and salt, each under a tied linen cap. A kitchen ready for anything.",
            Model = Make.Model("spice_shelf", 1f,
                ("wood", "7A5A3A"), ("jar", "A8643C"), ("lid", "6A4A2E"), ("sack", "B8A27A"),
                ("herb", "5C8F3A")),
            Cost = Make.Use(("FineWood", 3), ("KM_Caraway", 2), ("KM_MustardSeeds", 2), ("KM_JuniperBerries", 3)),
        },
    };

    /// <summary>
    /// Writes two keys for each decoration into the given dictionary and overwrites any values
    /// already there. For the smoked ham, the description becomes its DescEn followed by "Comfort
    /// +2 – larder: only the best larder piece within 10 m counts. Hang it under a beam or roof."
    /// </summary>
    public static void AddTranslations(Dictionary<string, string> english)
    {
        foreach (DecorDef def in Defs)
        {
            string token = ContentLoader.Token(def.Id);
            // Any group other than LarderGroup is described as kitchen ware. The same word fills
            // both {2} and {3}.
            string word = def.Group == LarderGroup ? "larder" : "kitchen ware";
            string place = def.Hanging ? "Hang it under a beam or roof." : "Mount it on a wall, back to the wall.";

            english[token] = def.NameEn;
            english[token + "_desc"] = string.Format(
                "{0} Comfort +{1} – {2}: only the best {3} piece within 10 m counts. {4}",
                def.DescEn, def.Comfort, word, word, place);
        }
    }

    public static void Register()
    {
        foreach (DecorDef def in Defs)
        {
            // Add returns early on failure, so one broken entry does not stop the rest from
            // registering.
            Add(def);
        }
    }

    private static void Add(DecorDef def)
    {
        // Each clone is named after def.Id. The checks below cover a template that cannot be
        // cloned or that lacks Piece or WearNTear.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(def.Id, Template);
        Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
        WearNTear wear = prefab ? prefab.GetComponent<WearNTear>() : null;

        // Without both components nothing can be configured, so the entry is logged and dropped.
        if (!piece || !wear)
        {
            Jotunn.Logger.LogError("Küchendeko " + def.Id + ": Vorlage piece_mistletoe fehlt oder ist unvollständig");
            return;
        }

        // Called before Attach, so whatever it strips from the prefab cannot touch the newly
        // attached model.
        Models.RemoveOriginal(prefab);

        // If the model cannot be attached, the cloned prefab stays without piece settings and is
        // never registered.
        if (!Models.Attach(prefab.transform, def.Model, Vector3.zero, Quaternion.identity))
        {
            return;
        }

        // Replace the template's colliders with a box around whatever was actually built.
        Bounds box = Models.Bounds(def.Model);
        ReplaceCollider(prefab, box);

        piece.m_comfort = def.Comfort;
        piece.m_comfortGroup = def.Group;
        piece.m_comfortObject = null;
        // m_inCeilingOnly and m_notOnFloor are always opposites: hanging pieces go under a
        // ceiling, and the rest are kept off the floor.
        piece.m_inCeilingOnly = def.Hanging;
        piece.m_notOnFloor = !def.Hanging;

        wear.m_health = Health;

        // This is the same token AddTranslations builds, so the "$"-prefixed Name and Description
        // match its two keys.
        string token = ContentLoader.Token(def.Id);

        PieceConfig config = new PieceConfig
        {
            Name = "$" + token,
            Description = "$" + token + "_desc",
            PieceTable = PieceTables.Hammer,
            CraftingStation = CraftingStations.Workbench,
            Usage = new[] { PieceUsages.Decor },
        };

        // Cost must not be null. Every entry in Defs sets one.
        foreach ((string item, int amount) in def.Cost)
        {
            // recover = true: the materials come back when dismantled.
            config.AddRequirement(item, amount, true);
        }

        CustomPiece custom = new CustomPiece(prefab, false, config);
        // The icon is rendered after the model and collider are in place, so it shows the new
        // model rather than the template.
        custom.Piece.m_icon = Visuals.RenderIcon(prefab);

        PieceManager.Instance.AddPiece(custom);
    }

    /// <summary>
    /// Removes every collider on the prefab and its children, inactive ones included, plus any
    /// child named "collider", then adds a single box on a new child. DestroyImmediate removes them
    /// at once, so the Find below and the new box never see the old objects.
    /// </summary>
    private static void ReplaceCollider(GameObject prefab, Bounds box)
    {
        foreach (Collider existing in prefab.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(existing);
        }

        Transform old = prefab.transform.Find("collider");
        if (old)
        {
            UnityEngine.Object.DestroyImmediate(old.gameObject);
        }

        // The child takes the prefab's layer, so the box collides like the rest of the piece.
        GameObject shape = new GameObject("km_collider") { layer = prefab.layer };
        // worldPositionStays false keeps the box offsets in the prefab's local space, which is
        // where box.center is applied.
        shape.transform.SetParent(prefab.transform, worldPositionStays: false);

        BoxCollider boxCollider = shape.AddComponent<BoxCollider>();
        boxCollider.center = box.center;
        // Each axis is at least 0.1. A flat model with bounds of 0.4 × 0.02 × 0.4 gets a box of
        // 0.4 × 0.1 × 0.4.
        boxCollider.size = Vector3.Max(box.size, Vector3.one * 0.1f);
    }
}
