// Stand-in for the game's fishing parts (Fish, FishingFloat): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A fish swimming in the water; it is an item once caught.</summary>
public partial class Fish : MonoBehaviour
{
    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The nearest float in the water, within its range, that has no fish yet.</summary>
    public FishingFloat FindFloat()
    {
        FishingFloat best = null;
        float bestDistance = float.MaxValue;
        foreach (FishingFloat f in FishingFloat.GetAllInstances())
        {
            if (!f || !f.IsInWater() || f.GetCatch())
            {
                continue;
            }
            float distance = Vector3.Distance(transform.position, f.transform.position);
            if (distance <= f.m_range && distance < bestDistance)
            {
                best = f;
                bestDistance = distance;
            }
        }
        return best;
    }
}

/// <summary>The float at the end of a fishing line.</summary>
public partial class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> s_allInstances = new List<FishingFloat>();

    public float m_maxDistance = 30f;
    public float m_moveForce = 10f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 2f;
    public float m_hookedStaminaPerSec = 1f;
    public float m_breakDistance = 4f;
    public float m_range = 10f;
    public GameObject m_rodLine;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public float m_lineLength;
    [NonSerialized]
    public Character m_owner;
    [NonSerialized]
    public Fish m_catch;
    [NonSerialized]
    public bool m_inWater;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_allInstances.Contains(this))
        {
            s_allInstances.Add(this);
        }
    }

    public virtual void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public static List<FishingFloat> GetAllInstances() => s_allInstances;

    public Character GetOwner() => m_owner;

    public Fish GetCatch() => m_catch;

    public bool IsInWater() => m_inWater;

    /// <summary>In water the float floats; below the water level it counts as in the water.</summary>
    public void FixedUpdate()
    {
        if (ZoneSystem.instance)
        {
            m_inWater = transform.position.y <= ZoneSystem.instance.m_waterLevel;
        }
        if (m_owner is Player player && m_catch)
        {
            player.UseStamina(m_hookedStaminaPerSec * Time.fixedDeltaTime);
        }
    }

    /// <summary>Lands the fish: it goes into the owner's inventory (or stays where it is when that is full), and the
    /// fishing skill rises.</summary>
    public static void Catch(Fish fish, Character owner)
    {
        if (!fish)
        {
            return;
        }
        Humanoid humanoid = owner as Humanoid;
        ItemDrop drop = fish.GetComponent<ItemDrop>();
        if (humanoid != null && drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(fish.gameObject)) : null;
            item.m_dropPrefab = prefab ? prefab : drop.m_itemData.m_dropPrefab;
            if (humanoid.GetInventory().AddItem(item))
            {
                humanoid.ShowPickupMessage(item, item.m_stack);
                ZNetView view = fish.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.Destroy();
                }
                else
                {
                    Destroy(fish.gameObject);
                }
            }
        }
        if (owner != null)
        {
            owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
        }
    }
}
