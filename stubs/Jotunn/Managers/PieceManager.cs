// Stand-in for the modding library's (Jotunn) PieceManager: only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the mod's pieces, piece tables and piece categories. At the game's start each piece gets its station and
    /// ingredients and goes into its piece table (found by name: the mod's own tables, then the tables that the game's
    /// build tools carry), where a category of the mod's own becomes a tab; its prefab goes into ZNetScene.
    /// </summary>
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> pieces = new List<CustomPiece>();
        private readonly HashSet<CustomPiece> resolved = new HashSet<CustomPiece>();
        private readonly Dictionary<string, CustomPieceTable> tables = new Dictionary<string, CustomPieceTable>();
        private readonly Dictionary<string, Piece.PieceCategory> customCategories =
            new Dictionary<string, Piece.PieceCategory>(StringComparer.OrdinalIgnoreCase);

        private PieceManager() { }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || !customPiece.Piece)
            {
                Logger.LogError($"PieceManager: piece {customPiece} has no prefab, not added");
                return false;
            }
            if (pieces.Any(p => p.PiecePrefab && p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning($"PieceManager: piece {customPiece} was already added");
                return false;
            }
            pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) =>
            pieces.FirstOrDefault(p => p.PiecePrefab && p.PiecePrefab.name == pieceName);

        public bool AddPieceTable(CustomPieceTable customPieceTable)
        {
            if (customPieceTable?.PieceTablePrefab == null) return false;
            var name = customPieceTable.PieceTablePrefab.name;
            if (tables.ContainsKey(name))
            {
                Logger.LogWarning($"PieceManager: piece table {name} was already added");
                return false;
            }
            tables[name] = customPieceTable;
            return true;
        }

        /// <summary>A piece table by name: the mod's own, else one that a build tool of the game carries; null if none.</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (tables.TryGetValue(name, out var own)) return own.PieceTable;
            var db = ObjectDB.instance;
            if (db)
                foreach (var item in db.m_items)
                {
                    var drop = item ? item.GetComponent<ItemDrop>() : null;
                    var table = drop ? drop.m_itemData.m_shared.m_buildPieces : null;
                    if (table && table.name == name) return table;
                }
            var prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab ? prefab.GetComponent<PieceTable>() : null;
        }

        /// <summary>The category of that name: a game category, or one the mod's pieces introduced; null if none.</summary>
        public Piece.PieceCategory? GetPieceCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (TryGameCategory(name, out var category)) return category;
            return customCategories.TryGetValue(name, out category) ? category : null;
        }

        /// <summary>The category of that name, made up (the next free value) if it is neither a game one nor known.</summary>
        internal Piece.PieceCategory AddPieceCategory(string name)
        {
            var known = GetPieceCategory(name);
            if (known.HasValue) return known.Value;
            var used = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<Piece.PieceCategory>().Select(c => (int)c)
                .Concat(customCategories.Values.Select(c => (int)c));
            var category = (Piece.PieceCategory)(used.DefaultIfEmpty(-1).Max() + 1);
            customCategories[name] = category;
            return category;
        }

        private static bool TryGameCategory(string name, out Piece.PieceCategory category)
        {
            foreach (var value in Enum.GetValues(typeof(Piece.PieceCategory)).Cast<Piece.PieceCategory>())
                if (string.Equals(value.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    category = value;
                    return true;
                }
            category = default;
            return false;
        }

        /// <summary>The usage flag of that name (a Piece.UsageTagFlags member).</summary>
        internal static bool TryGetUsage(string name, out Piece.UsageTagFlags flag)
        {
            foreach (var value in Enum.GetValues(typeof(Piece.UsageTagFlags)).Cast<Piece.UsageTagFlags>())
                if (string.Equals(value.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    flag = value;
                    return true;
                }
            flag = default;
            return false;
        }

        /// <summary>The CraftingStation of the named station prefab; null for no name (logged if the name is unknown).</summary>
        internal static CraftingStation FindCraftingStation(string name, string owner)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var prefab = PrefabManager.Instance.GetPrefab(name);
            var station = prefab ? prefab.GetComponent<CraftingStation>() : null;
            if (!station) Logger.LogWarning($"{owner}: crafting station '{name}' not found");
            return station;
        }

        internal void RegisterAll()
        {
            foreach (var piece in pieces)
            {
                try
                {
                    // Looked up once; later changes the plug-in makes to the piece stay.
                    if (resolved.Add(piece)) piece.Config?.Resolve(piece.Piece, piece.PiecePrefab.name);
                    var table = GetPieceTable(piece.PieceTable);
                    if (!table)
                    {
                        Logger.LogWarning($"PieceManager: piece table '{piece.PieceTable}' of {piece} not found");
                        continue;
                    }
                    if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
                    AddCategoryTab(table, piece.Piece.m_category);
                }
                catch (Exception e) { Logger.LogError($"PieceManager: piece {piece}: {e}"); }
            }
        }

        /// <summary>A category of the mod's own becomes a tab of the table its pieces go into, labelled with its name.</summary>
        private void AddCategoryTab(PieceTable table, Piece.PieceCategory category)
        {
            string name = customCategories.FirstOrDefault(c => c.Value == category).Key;
            if (name == null || table.m_categories.Contains(category)) return;
            table.m_categories.Add(category);
            table.m_categoryLabels.Add(name);
        }
    }
}
