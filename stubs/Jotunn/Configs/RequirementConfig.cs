// Stand-in for the modding library's (Jotunn) RequirementConfig: only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>One ingredient of a recipe or a piece, named by the item's prefab name.</summary>
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The game's requirement, with the item looked up now; null (logged) when the item is unknown.</summary>
        internal Piece.Requirement GetRequirement(string owner)
        {
            var prefab = string.IsNullOrEmpty(Item) ? null : Managers.PrefabManager.Instance.GetPrefab(Item);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                Logger.LogWarning($"{owner}: ingredient '{Item}' is not an item, left out");
                return null;
            }
            return new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = Amount,
                m_amountPerLevel = AmountPerLevel,
                m_recover = Recover
            };
        }

        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> configs, string owner)
        {
            var list = new List<Piece.Requirement>();
            foreach (var config in configs)
            {
                var requirement = config?.GetRequirement(owner);
                if (requirement != null) list.Add(requirement);
            }
            return list.ToArray();
        }
    }
}
