/*
 * Registers a fixed set of house decoration pieces for the hammer, built from the data in Defs.
 * AddTranslations and Register walk the same array and key everything on
 * ContentLoader.Token(def.Id), so each piece's "$token" and "$token_desc" resolve to the English
 * name and description written here. For each definition, Add clones the template prefab, swaps
 * its model for the one in the definition, replaces all colliders with a single box, and sets
 * comfort, placement flags and health. It then builds a workbench-bound hammer PieceConfig with
 * the listed costs and a rendered icon, and hands it to PieceManager. Hanging pieces are limited
 * to ceilings; standing ones are kept off the floor.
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
    /// Dekoration fürs Haus: eine Handvoll Teile, geklont von der Mistel-Vorlage, mit
    /// eigener Figur (<c>Biomes.Make</c>) und einem Kasten-Kollider über ihr.
    /// Jedes Teil zählt in einer Komfort-Gruppe (Vorrat oder Küchengerät) – nur das
    /// beste Teil einer Gruppe in 10 m zählt. <b>Hängend gilt nur unter Balken/Dach</b>
    /// (<c>m_inCeilingOnly</c>), <b>stehend nicht auf dem Boden</b> (<c>m_notOnFloor</c>).
    /// </summary>
    internal static class Decor
    {
        /// <summary>
        /// Prefab cloned for every decor piece; Add logs an error and skips the piece if the clone
        /// lacks a Piece or WearNTear component.
        /// </summary>
        private const string Template = "piece_mistletoe";
        /// <summary>Eigene Vorrats-Gruppe.</summary>
        public const Piece.ComfortGroup LarderGroup = (Piece.ComfortGroup)19277;
        /// <summary>Eigene Küchen-Deko-Gruppe.</summary>
        public const Piece.ComfortGroup KitchenWareGroup = (Piece.ComfortGroup)19278;
        /// <summary>
        /// Health written to every piece's WearNTear.
        /// </summary>
        private const float Health = 40f;

        /// <summary>
        /// Data for one decor piece; Hanging picks the placement flags in Add, and Group picks the
        /// "larder" or "kitchen ware" wording in AddTranslations.
        /// </summary>
        internal sealed class DecorDef
        {
            public string Id, NameEn, DescEn;
            public int Comfort;
            public Piece.ComfortGroup Group;
            /// <summary>Hängend (<c>m_inCeilingOnly</c>) statt stehend (<c>m_notOnFloor</c>).</summary>
            public bool Hanging;
            public ModelRef Model;
            /// <summary>
            /// Item prefab name and count pairs; Add turns each pair into one build requirement.
            /// </summary>
            public (string item, int amount)[] Cost;
        }

        /// <summary>
        /// Seven pieces, all hanging except the spice shelf. A duplicate Id would write to the same
        /// translation keys and the last entry would win.
        /// </summary>
        public static readonly DecorDef[] Defs =
        {
            new DecorDef { Id = "KM_piece_DryingHerbs", NameEn = "Drying herbs", Comfort = 1,
                Group = LarderGroup, Hanging = true,
                DescEn = "Yarrow, chamomile and dill, tied in bundles and hung head-down from the rafters " +
                         "to dry. The whole house smells of summer.",
                Model = Biomes.Make.Model("herb_hanging", 1f, ("leaf", "5C8F3A"), ("stem", "4A6B2A"),
                                          ("twine", "A08A60"), ("wood", "7A5A3A")),
                Cost = Biomes.Make.Use(("KM_Yarrow", 2), ("KM_Chamomile", 2), ("KM_Dill", 2), ("Wood", 1)) },
            new DecorDef { Id = "KM_piece_LeekBraid", NameEn = "Wild leek braid", Comfort = 1,
                Group = LarderGroup, Hanging = true,
                DescEn = "Wild leek bulbs plaited into a long braid by their own leaves. " +
                         "No Meadows farmhouse is without one.",
                Model = Biomes.Make.Model("leek_braid", 1f, ("bulb", "EAE2D0"), ("stem", "B8A878"),
                                          ("twine", "A08A60")),
                Cost = Biomes.Make.Use(("KM_WildLeek", 6)) },
            new DecorDef { Id = "KM_piece_AppleGarland", NameEn = "Apple ring garland", Comfort = 1,
                Group = LarderGroup, Hanging = true,
                DescEn = "Dried crab apple rings threaded on a cord – the old way to keep apples " +
                         "through the winter.",
                Model = Biomes.Make.Model("apple_garland", 1f, ("ring", "E6D2A0"), ("skin", "A8322A"),
                                          ("twine", "A08A60")),
                Cost = Biomes.Make.Use(("KM_DriedAppleRings", 6)) },
            new DecorDef { Id = "KM_piece_SausageString", NameEn = "String of sausages", Comfort = 1,
                Group = LarderGroup, Hanging = true,
                DescEn = "Blood sausages hung on a cord to dry in the smoke above the hearth.",
                Model = Biomes.Make.Model("sausage_string", 1f, ("sausage", "9A4A3A"),
                                          ("tie", "D8C8A0"), ("twine", "A08A60")),
                Cost = Biomes.Make.Use(("Sausages", 4)) },
            new DecorDef { Id = "KM_piece_SmokedHam", NameEn = "Smoked ham", Comfort = 2,
                Group = LarderGroup, Hanging = true,
                DescEn = "A salted boar leg smoked over juniper and hung on an iron hook to ripen " +
                         "into spekeskinke. Nothing says home like a full larder.",
                Model = Biomes.Make.Model("hanging_ham", 1f, ("meat", "7A3A26"), ("fat", "EDE0C6"),
                                          ("bone", "E6DCC8"), ("twine", "A08A60"), ("hook", "3E3F42")),
                Cost = Biomes.Make.Use(("KM_CuredHamRaw", 1), ("Wood", 1)) },
            new DecorDef { Id = "KM_piece_CopperPot", NameEn = "Hanging copper pot", Comfort = 1,
                Group = KitchenWareGroup, Hanging = true,
                DescEn = "A polished copper pot on its bail, hung from a beam above the fire.",
                Model = Biomes.Make.Model("copper_pot", 1f, ("copper", "B8683A"), ("rim", "D49A68"),
                                          ("handle", "3E3F42")),
                Cost = Biomes.Make.Use(("Copper", 4)) },
            new DecorDef { Id = "KM_piece_SpiceShelf", NameEn = "Spice shelf", Comfort = 2,
                Group = KitchenWareGroup, Hanging = false,
                DescEn = "Clay jars of caraway, mustard, juniper and salt, each under a tied linen cap. " +
                         "A kitchen ready for anything.",
                Model = Biomes.Make.Model("spice_shelf", 1f, ("wood", "7A5A3A"), ("jar", "A8643C"),
                                          ("lid", "6A4A2E"), ("sack", "B8A27A"), ("herb", "5C8F3A")),
                Cost = Biomes.Make.Use(("FineWood", 3), ("KM_Caraway", 2), ("KM_MustardSeeds", 2),
                                       ("KM_JuniperBerries", 3)) },
        };

        /// <summary>
        /// Re-projected from Defs on each enumeration.
        /// </summary>
        public static IEnumerable<string> Ids => Defs.Select(d => d.Id);

        /// <summary>
        /// Assigns through the indexer, so keys already in the dictionary are overwritten rather
        /// than causing an exception. For the spice shelf, the description ends "Comfort +2 –
        /// kitchen ware: only the best kitchen ware piece within 10 m counts. Mount it on a wall,
        /// back to the wall."
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (DecorDef def in Defs)
            {
                string token = ContentLoader.Token(def.Id);
                // Any group other than LarderGroup is worded as kitchen ware.
                string room = def.Group == LarderGroup ? "larder" : "kitchen ware";
                // The text matches the flags set in Add: hanging means ceiling-only, otherwise not
                // on the floor.
                string how = def.Hanging ? "Hang it under a beam or roof." : "Mount it on a wall, back to the wall.";
                english[token] = def.NameEn;
                english[token + "_desc"] = $"{def.DescEn} Comfort +{def.Comfort} – {room}: only the best " +
                                           $"{room} piece within 10 m counts. {how}";
            }
        }

        public static void Register()
        {
            foreach (DecorDef def in Defs)
            {
                Add(def);
            }
        }

        /// <summary>
        /// The order matters: the model is swapped before the collider is sized from it, and the
        /// icon is rendered only after the prefab has its final shape.
        /// </summary>
        private static void Add(DecorDef def)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(def.Id, Template);
            // Unity's implicit bool check; if the clone is null, both components stay null and the
            // error branch below is taken.
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            WearNTear wnt = prefab ? prefab.GetComponent<WearNTear>() : null;
            if (!piece || !wnt)
            {
                Jotunn.Logger.LogError($"Küchendeko {def.Id}: Vorlage piece_mistletoe fehlt oder ist unvollständig");
                return;
            }
            Models.RemoveOriginal(prefab);
            GameObject shape = Models.Attach(prefab.transform, def.Model, Vector3.zero, Quaternion.identity, 1f, false);
            // Returns without logging and without registering the piece if no shape was attached.
            if (!shape) return;

            // Ein Kasten über der Figur ersetzt die Kollider der Vorlage.
            Bounds box = Models.Bounds(def.Model);
            // The box is sized from the model definition's bounds, not from any collider left over
            // from the template.
            ReplaceCollider(prefab, box);

            piece.m_comfort = def.Comfort;
            piece.m_comfortGroup = def.Group;
            piece.m_comfortObject = null;
            // Exactly one of the two placement flags is true. For example, Hanging = true gives
            // m_inCeilingOnly = true and m_notOnFloor = false.
            piece.m_inCeilingOnly = def.Hanging;
            piece.m_notOnFloor = !def.Hanging;
            wnt.m_health = Health;

            string token = ContentLoader.Token(def.Id);
            PieceConfig cfg = new PieceConfig
            {
                Name = "$" + token,
                Description = "$" + token + "_desc",
                PieceTable = PieceTables.Hammer,
                CraftingStation = CraftingStations.Workbench,
                Usage = new[] { PieceUsages.Decor }
            };
            // Each cost pair becomes one requirement, in array order.
            foreach ((string item, int amount) in def.Cost) cfg.AddRequirement(item, amount, true);

            CustomPiece custom = new CustomPiece(prefab, false, cfg);
            // Rendered from the prefab after the model and collider swap, so the icon shows the
            // new figure.
            custom.Piece.m_icon = Visuals.RenderIcon(prefab);
            PieceManager.Instance.AddPiece(custom);
        }

        /// <summary>
        /// The include-inactive flag also catches colliders on disabled children. DestroyImmediate
        /// removes them at once, so the Find and the new box below already see the cleared
        /// hierarchy.
        /// </summary>
        private static void ReplaceCollider(GameObject prefab, Bounds box)
        {
            Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                UnityEngine.Object.DestroyImmediate(colliders[i]);
            }
            Transform stale = prefab.transform.Find("collider");
            if (stale) UnityEngine.Object.DestroyImmediate(stale.gameObject);

            GameObject box_go = new GameObject("km_collider");
            // The new child takes the prefab root's layer.
            box_go.layer = prefab.layer;
            // Passing false keeps the new object's local transform at identity, so box.center is
            // read in the prefab root's local space.
            box_go.transform.SetParent(prefab.transform, false);
            BoxCollider col = box_go.AddComponent<BoxCollider>();
            col.center = box.center;
            // Each axis is clamped to at least 0.1. For example, a flat shape with size (0.6,
            // 0.02, 0.3) gets a box of (0.6, 0.1, 0.3).
            col.size = Vector3.Max(box.size, Vector3.one * 0.1f);
        }
    }

}
