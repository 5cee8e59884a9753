// Stand-in for the modding library's (Jotunn) PieceConfig and PieceTableConfig: only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>
    /// A buildable piece: texts, icon, the piece table (by name) it is built with, its category and usage (names),
    /// its station and ingredients. Texts, icon, category and usage are written into the Piece at once; the station and
    /// the ingredients when the game starts (they may be added later than the piece).
    /// </summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public string[] Usage { get; set; }

        internal readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement != null) requirements.Add(requirement);
        }

        public void AddRequirement(string item, int amount, bool recover = false)
        {
            requirements.Add(new RequirementConfig(item, amount, 0, recover));
        }

        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon) piece.m_icon = Icon;
            if (!string.IsNullOrEmpty(Category))
            {
                var category = Managers.PieceManager.Instance.AddPieceCategory(Category);
                piece.m_category = category;
            }
            if (Usage != null)
                foreach (var usage in Usage)
                    if (Managers.PieceManager.TryGetUsage(usage, out var flag))
                        piece.m_usage |= flag;
        }

        internal void Resolve(Piece piece, string owner)
        {
            piece.m_craftingStation = Managers.PieceManager.FindCraftingStation(CraftingStation, owner);
            piece.m_resources = RequirementConfig.Resolve(requirements, owner);
        }
    }

    /// <summary>Settings of a custom piece table.</summary>
    public class PieceTableConfig
    {
        public bool CanRemovePieces { get; set; } = true;
    }
}
