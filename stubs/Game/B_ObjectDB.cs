// Stand-in for the game's ObjectDB (registry of items, recipes and status effects): only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

/// <summary>All items (prefabs with an ItemDrop), recipes and status effects of the game.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    /// <summary>Items by the stable hash of their prefab name (rebuilt by <see cref="UpdateRegisters"/>).</summary>
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public virtual void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Rebuilds the lookups after items were added.</summary>
    public void UpdateRegisters()
    {
        UpdateItemHashes();
    }

    public void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return name == null ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        // Items added to the list since the last UpdateRegisters are found too.
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = candidate;
                return candidate;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
        {
            if (effect != null && effect.name.GetStableHashCode() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }

    /// <summary>The first recipe that makes the given item (matched by the item's shared name).</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
        {
            return null;
        }
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData != null
                && recipe.m_item.m_itemData.m_shared != null
                && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }
}
