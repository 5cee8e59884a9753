// Stand-in for the modding library's (Jotunn) CustomItem and CustomRecipe: only what the plug-in calls.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>
    /// A custom item cloned from a game prefab: the clone is named after the item, the ItemConfig goes into its
    /// ItemDrop's shared data at once, and a recipe is built when the config lists ingredients. ItemManager.AddItem puts
    /// it into the game when the game starts. A missing base prefab leaves ItemPrefab and ItemDrop null.
    /// </summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (!ItemDrop)
            {
                Logger.LogError($"CustomItem {name}: base prefab '{basePrefabName}' has no ItemDrop");
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig == null) return;
            itemConfig.Apply(ItemDrop);
            var recipeConfig = itemConfig.GetRecipeConfig(name);
            if (recipeConfig != null)
            {
                Recipe = new CustomRecipe(recipeConfig);
                Recipe.Recipe.m_item = ItemDrop;
            }
        }

        public override string ToString() => ItemPrefab ? ItemPrefab.name : "(CustomItem without prefab)";
    }

    /// <summary>A recipe for the game's ObjectDB; item, station and ingredients are looked up when the game starts.</summary>
    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        internal RecipeConfig Config { get; }

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig;
            Recipe = recipeConfig.CreateRecipe();
        }

        public override string ToString() => Recipe ? Recipe.name : "(CustomRecipe)";
    }
}
