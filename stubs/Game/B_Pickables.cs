// Stand-in for the game's pickables and plants (Pickable, PickableItem, Plant): only what the plug-in calls.
// Picking drops the item next to the pickable and regrows after the respawn time on the game clock; a plant grows
// into one of its grown prefabs on its timer (a grown tree plays its grow-in, TreeBase.Grow).
//
// Patch targets reached here (by time):
//   Pickable.Awake, Pickable.SetPicked (WeatherPatches) <- a pickable is made (a zone's vegetation, a grown plant)
//   Pickable.ShouldRespawn (WeatherPatches) <- the respawn timer (UpdateRespawn)
//   Plant.TimeSincePlanted (RitesPatches) <- the plant's timer (SUpdate)
//   Plant.Grow (OrchardPatches, LootPatches) <- the plant's timer once its grow time has passed (SUpdate)
// Patch targets reached here (by the player):
//   Pickable.Interact, Pickable.CanBePicked, Pickable.RPC_Pick (WeatherPatches, LootPatches) <- picking what the player
//     aims at (Player.Interact)
//   Pickable.UseItem (RitesPatches) <- using an item on the aimed pickable (Humanoid.UseItem)
//   Pickable.GetHoverText (WeatherPatches, OrchardPatches) <- the crosshair's text of what the player aims at (Hud.LateUpdate)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A bush, mushroom, branch ... that can be picked and regrows.</summary>
public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = string.Empty;
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public bool m_spawnOffsetLocalTransform;
    public bool m_harvestable;
    public bool m_useInteractAnimation;
    public int m_bonusYieldAmount;
    public string m_harvestStat = string.Empty;
    public EffectList m_pickEffector = new EffectList();
    public Skills.SkillType m_pickRaiseSkill = Skills.SkillType.None;

    /// <summary>1 = can be picked here; 0 = switched off.</summary>
    public int m_enabled = 1;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_picked;
    [NonSerialized]
    public long m_pickedTime;

    public int GetEnabled => m_enabled;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
        m_pickedTime = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        SetPicked(m_picked);
        if (m_respawnTimeMinutes > 0f)
        {
            InvokeRepeating(nameof(UpdateRespawn), UnityEngine.Random.Range(1f, 5f), 60f);
        }
    }

    public string GetHoverName() => m_overrideName != null && m_overrideName.Length > 0
        ? m_overrideName
        : (m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() is ItemDrop drop && drop.m_itemData != null
            ? drop.m_itemData.m_shared.m_name
            : Utils.GetPrefabName(gameObject));

    public string GetHoverText()
    {
        if (m_picked || m_enabled == 0)
        {
            return string.Empty;
        }
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public bool CanBePicked() => !m_picked && m_enabled != 0 && m_nview != null && m_nview.IsValid();

    public bool GetPicked() => m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked())
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Picks the pickable: drops its item (amount plus bonus) and its extra drops (each a stack of its count),
    /// then marks it picked.</summary>
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_picked)
        {
            return;
        }
        int amount = m_dontScale ? m_amount : Mathf.Max(m_minAmountScaled, Game.instance != null ? Game.instance.ScaleDrops(m_itemPrefab, m_amount) : m_amount);
        int offset = 0;
        if (m_itemPrefab != null)
        {
            Drop(m_itemPrefab, offset++, amount + bonus);
        }
        if (m_extraDrops != null && m_extraDrops.m_drops != null && m_extraDrops.m_drops.Count > 0)
        {
            foreach (ItemDrop.ItemData drop in m_extraDrops.GetDropListItems())
            {
                Drop(drop.m_dropPrefab, offset++, drop.m_stack);
            }
        }
        m_pickEffector?.Create(transform.position, Quaternion.identity);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    /// <summary>Spawns a stack of the item next to the pickable.</summary>
    public void Drop(GameObject prefab, int offset, int stack)
    {
        if (prefab == null || stack <= 0)
        {
            return;
        }
        Vector2 circle = UnityEngine.Random.insideUnitCircle * 0.2f;
        Vector3 position = transform.position + Vector3.up * m_spawnOffset + new Vector3(circle.x, 0.5f * offset, circle.y);
        if (m_spawnOffsetLocalTransform)
        {
            position = transform.position + transform.up * m_spawnOffset + new Vector3(circle.x, 0.5f * offset, circle.y);
        }
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ItemDrop itemDrop = spawned.GetComponent<ItemDrop>();
        if (itemDrop != null && itemDrop.m_itemData != null)
        {
            itemDrop.m_itemData.m_stack = stack;
        }
    }

    public void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
    }

    /// <summary>Sets the picked state (shows or hides the visual) and stores it.</summary>
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null)
        {
            m_hideWhenPicked.SetActive(!picked);
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            ZDO zdo = m_nview.GetZDO();
            if (picked && !zdo.GetBool(ZDOVars.s_picked, false))
            {
                m_pickedTime = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
                zdo.Set(ZDOVars.s_pickedTime, m_pickedTime);
            }
            zdo.Set(ZDOVars.s_picked, picked);
        }
    }

    /// <summary>Whether the respawn time has passed since the pickable was picked.</summary>
    public bool ShouldRespawn()
    {
        if (m_respawnTimeMinutes <= 0f || ZNet.instance == null)
        {
            return false;
        }
        long pickedTime = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, m_pickedTime) : m_pickedTime;
        TimeSpan since = TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - pickedTime);
        return since.TotalMinutes > m_respawnTimeMinutes;
    }

    /// <summary>Regrows a picked pickable once its time has come.</summary>
    public void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked)
        {
            return;
        }
        if (ShouldRespawn())
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
        }
    }
}

/// <summary>A loose item in the world that is picked up as a whole.</summary>
public partial class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack;
}

/// <summary>A sapling or crop that grows into one of its grown prefabs.</summary>
public partial class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        }
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            InvokeRepeating(nameof(SUpdate), UnityEngine.Random.Range(1f, 5f), 10f);
        }
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    /// <summary>Seconds since planting (game clock).</summary>
    public double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return 0d;
        }
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        return TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - planted).TotalSeconds;
    }

    /// <summary>Growth time of this plant, drawn from its seed between the minimum and maximum.</summary>
    public float GetGrowTime()
    {
        int seed = m_nview != null && m_nview.IsValid() ? (int)m_nview.GetZDO().m_uid.ID : 0;
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);
        float value = UnityEngine.Random.value;
        UnityEngine.Random.state = state;
        return Mathf.Lerp(m_growTime, m_growTimeMax, value);
    }

    /// <summary>Checks the plant's time; grows it when due.</summary>
    public void SUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && TimeSincePlanted() > GetGrowTime())
        {
            Grow();
        }
    }

    /// <summary>Replaces the plant with one of its grown prefabs (a tree plays its grow-in) and returns the new object.</summary>
    public GameObject Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0)
        {
            return null;
        }
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (prefab == null)
        {
            return null;
        }
        Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, rotation);
        ZNetView view = grown.GetComponent<ZNetView>();
        float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        if (view != null)
        {
            view.SetLocalScale(new Vector3(scale, scale, scale));
        }
        else
        {
            grown.transform.localScale = new Vector3(scale, scale, scale);
        }
        m_growEffect?.Create(transform.position, rotation);
        TreeBase tree = grown.GetComponent<TreeBase>();
        if (tree != null)
        {
            tree.Grow();
        }
        if (m_nview != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
        return grown;
    }
}
