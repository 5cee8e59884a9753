// Stand-in for the modding library's (Jotunn) ItemConfig: only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>
    /// Item data and recipe of a custom item. Name and Description go into the item's shared data; StackSize and
    /// Weight only where set (the unset value is -1). With at least one requirement the item gets a recipe.
    /// </summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public int StackSize { get; set; } = -1;
        public float Weight { get; set; } = -1f;
        public bool RequireOnlyOneIngredient { get; set; }
        public bool Enabled { get; set; } = true;

        internal readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement != null) requirements.Add(requirement);
        }

        public void AddRequirement(string item, int amount, int amountPerLevel = 0)
        {
            requirements.Add(new RequirementConfig(item, amount, amountPerLevel));
        }

        /// <summary>Writes the item values into the prefab's shared item data.</summary>
        internal void Apply(ItemDrop itemDrop)
        {
            var shared = itemDrop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (StackSize > 0) shared.m_maxStackSize = StackSize;
            if (Weight >= 0f) shared.m_weight = Weight;
        }

        /// <summary>The recipe of the item, or null when the config has no requirements.</summary>
        internal RecipeConfig GetRecipeConfig(string itemName)
        {
            if (requirements.Count == 0) return null;
            return new RecipeConfig
            {
                Name = "Recipe_" + itemName,
                Item = itemName,
                Amount = Amount,
                CraftingStation = CraftingStation,
                MinStationLevel = MinStationLevel,
                RequireOnlyOneIngredient = RequireOnlyOneIngredient,
                Enabled = Enabled,
            }.WithRequirements(requirements);
        }
    }
}
