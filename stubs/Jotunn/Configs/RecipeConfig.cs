// Stand-in for the modding library's (Jotunn) RecipeConfig: only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>A recipe: the item it makes (prefab name), its station, level and ingredients.</summary>
    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool RequireOnlyOneIngredient { get; set; }
        public bool Enabled { get; set; } = true;

        internal readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement != null) requirements.Add(requirement);
        }

        internal RecipeConfig WithRequirements(IEnumerable<RequirementConfig> list)
        {
            requirements.AddRange(list);
            return this;
        }

        /// <summary>A new game recipe with the plain values; item, station and ingredients are filled by Resolve.</summary>
        internal Recipe CreateRecipe()
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_requireOnlyOneIngredient = RequireOnlyOneIngredient;
            return recipe;
        }

        /// <summary>Looks up the item, the station and the ingredients in the game and the managers.</summary>
        internal void Resolve(Recipe recipe)
        {
            if (!recipe.m_item)
            {
                var prefab = string.IsNullOrEmpty(Item) ? null : Managers.PrefabManager.Instance.GetPrefab(Item);
                recipe.m_item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!recipe.m_item) Logger.LogWarning($"{recipe.name}: item '{Item}' not found");
            }
            recipe.m_craftingStation = Managers.PieceManager.FindCraftingStation(CraftingStation, recipe.name);
            recipe.m_resources = RequirementConfig.Resolve(requirements, recipe.name);
        }
    }
}
