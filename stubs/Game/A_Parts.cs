// Stand-in for small component parts of the game's characters, weapons, effects and feasts (PlayerController,
// Talker, StaticTarget, MeleeWeaponTrail, AnimationEffect, TimedDestruction, Feast): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Turns input into movement of the local player; there is no input here.</summary>
public partial class PlayerController : MonoBehaviour
{
}

/// <summary>Lets a character speak in the chat.</summary>
public partial class Talker : MonoBehaviour
{
}

/// <summary>Marks an object as a target creatures may attack.</summary>
public partial class StaticTarget : MonoBehaviour
{
}

/// <summary>The swing trail of a melee weapon, between a base and a tip point.</summary>
public partial class MeleeWeaponTrail : MonoBehaviour
{
    public Transform _base;
    public Transform _tip;
}

/// <summary>Spawns effects from animation events.</summary>
public partial class AnimationEffect : MonoBehaviour
{
}

/// <summary>Destroys its object after a time.</summary>
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    public virtual void Awake()
    {
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger()
    {
        Destroy(gameObject, m_timeout);
    }
}

/// <summary>A placed feast: a number of servings of its food, eaten one by one; its parts show how full it is.</summary>
public partial class Feast : MonoBehaviour, Interactable
{
    /// <summary>Parts of the table that switch at a number of servings.</summary>
    [Serializable]
    public class FeastLevel
    {
        public int m_threshold;
        public GameObject m_onAboveEquals;
        public GameObject m_onBelow;
    }

    public ItemDrop m_foodItem;
    public int m_servings = 10;
    public List<FeastLevel> m_feastParts = new List<FeastLevel>();

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateVisual();
    }

    /// <summary>Servings left (kept in the object's ZDO).</summary>
    public int GetStack()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_value, m_servings) : m_servings;
    }

    /// <summary>Each part shows its above-or-equal object when at least its threshold of servings is left, else its
    /// below object.</summary>
    public void UpdateVisual()
    {
        int stack = GetStack();
        foreach (FeastLevel part in m_feastParts)
        {
            if (part == null)
            {
                continue;
            }
            bool above = stack >= part.m_threshold;
            if (part.m_onAboveEquals)
            {
                part.m_onAboveEquals.SetActive(above);
            }
            if (part.m_onBelow)
            {
                part.m_onBelow.SetActive(!above);
            }
        }
    }

    /// <summary>A player eats one serving when the food can be eaten; the last serving takes the table away.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        ItemDrop food = m_foodItem ? m_foodItem : GetComponent<ItemDrop>();
        int stack = GetStack();
        if (hold || player == null || food == null || stack <= 0)
        {
            return false;
        }
        ItemDrop.ItemData item = food.m_itemData.Clone();
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        item.m_dropPrefab = prefab ? prefab : gameObject;
        item.m_stack = 1;
        if (!player.ConsumeItem(null, item))
        {
            return false;
        }
        stack--;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_value, stack);
        }
        else
        {
            m_servings = stack;
        }
        UpdateVisual();
        if (stack <= 0)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.Destroy();
            }
            else
            {
                Destroy(gameObject);
            }
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
