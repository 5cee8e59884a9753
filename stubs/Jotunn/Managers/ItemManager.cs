// Stand-in for the modding library's (Jotunn) ItemManager: only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the mod's items, recipes, status effects and conversions and puts them into the game at its start:
    /// items into ObjectDB.m_items (their prefabs into ZNetScene), recipes into ObjectDB.m_recipes, status effects
    /// into ObjectDB.m_StatusEffects, conversions into the station prefabs' m_conversion lists (in the order added).
    /// </summary>
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised at each game start after the items were put into ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        /// <summary>Raised at each game start after OnItemsRegistered (the main menu's ObjectDB in the game).</summary>
        public static event Action OnItemsRegisteredFejd;

        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly List<CustomRecipe> recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> statusEffects = new List<CustomStatusEffect>();
        private readonly List<CustomItemConversion> conversions = new List<CustomItemConversion>();
        private readonly HashSet<CustomItemConversion> converted = new HashSet<CustomItemConversion>();
        private readonly HashSet<CustomRecipe> resolved = new HashSet<CustomRecipe>();

        private ItemManager() { }

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab || !customItem.ItemDrop)
            {
                Logger.LogError($"ItemManager: item {customItem} has no prefab with an ItemDrop, not added");
                return false;
            }
            if (items.Any(i => i.ItemPrefab && i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.LogWarning($"ItemManager: item {customItem} was already added");
                return false;
            }
            items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string itemName) =>
            items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == itemName);

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null) return false;
            if (recipes.Contains(customRecipe)) return false;
            recipes.Add(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.StatusEffect) return false;
            if (statusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Logger.LogWarning($"ItemManager: status effect {customStatusEffect} was already added");
                return false;
            }
            statusEffects.Add(customStatusEffect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            if (itemConversion?.Config == null) return false;
            conversions.Add(itemConversion);
            return true;
        }

        /// <summary>Puts everything kept into the live ObjectDB and the station prefabs (skipping what is there).</summary>
        internal void RegisterAll()
        {
            var db = ObjectDB.instance;
            if (!db) return;

            foreach (var item in items)
                if (item.ItemPrefab && !db.m_items.Contains(item.ItemPrefab))
                    db.m_items.Add(item.ItemPrefab);

            foreach (var effect in statusEffects)
                if (effect.StatusEffect && !db.m_StatusEffects.Contains(effect.StatusEffect))
                    db.m_StatusEffects.Add(effect.StatusEffect);

            foreach (var recipe in items.Where(i => i.Recipe != null).Select(i => i.Recipe).Concat(recipes))
            {
                try
                {
                    // Looked up once; later changes the plug-in makes to the recipe stay.
                    if (resolved.Add(recipe)) recipe.Config.Resolve(recipe.Recipe);
                    if (!recipe.Recipe.m_item) continue;
                    if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
                }
                catch (Exception e) { Logger.LogError($"ItemManager: recipe {recipe}: {e}"); }
            }

            foreach (var conversion in conversions)
            {
                if (converted.Contains(conversion)) continue;
                try
                {
                    if (AddConversion(conversion.Config)) converted.Add(conversion);
                }
                catch (Exception e) { Logger.LogError($"ItemManager: conversion {conversion}: {e}"); }
            }

            db.UpdateRegisters();
        }

        private static bool AddConversion(ConversionConfig config)
        {
            var station = PrefabManager.Instance.GetPrefab(config.Station);
            var from = Item(config.FromItem);
            var to = Item(config.ToItem);
            if (!station || !from || !to)
            {
                Logger.LogWarning($"ItemManager: conversion {config.FromItem} -> {config.ToItem}: "
                    + (!station ? $"station '{config.Station}' not found" : !from ? $"item '{config.FromItem}' not found" : $"item '{config.ToItem}' not found"));
                return false;
            }
            switch (config)
            {
                case CookingConversionConfig cooking:
                    var cooker = station.GetComponent<CookingStation>();
                    if (!cooker) break;
                    cooker.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = cooking.CookTime });
                    return true;
                case FermenterConversionConfig fermenting:
                    var fermenter = station.GetComponent<Fermenter>();
                    if (!fermenter) break;
                    fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = fermenting.ProducedItems });
                    return true;
                case SmelterConversionConfig:
                    var smelter = station.GetComponent<Smelter>();
                    if (!smelter) break;
                    smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
                    return true;
            }
            Logger.LogWarning($"ItemManager: '{config.Station}' is not a station for {config.GetType().Name}");
            return false;
        }

        private static ItemDrop Item(string name)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab ? prefab.GetComponent<ItemDrop>() : null;
        }

        internal static void RaiseItemsRegistered()
        {
            Main.SafeInvoke(OnItemsRegistered, nameof(OnItemsRegistered));
            Main.SafeInvoke(OnItemsRegisteredFejd, nameof(OnItemsRegisteredFejd));
        }
    }
}
