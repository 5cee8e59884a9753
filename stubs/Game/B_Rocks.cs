// Stand-in for the game's mineable rocks (MineRock with hit areas, MineRock5 with its parts): only what the
// plug-in calls. Hits go through RPCs; only pickaxe damage bites rock; every area keeps its health in the ZDO and drops its
// table when it breaks.
// Patch targets reached here (a player's swing, Attack.Hit in A_Combat.cs, calls Damage):
//   MineRock5.Damage (ForgePatches) <- a swing at a vein or broken boulder
//   MineRock5.RPC_Damage (ForgePatches) <- MineRock5.Damage, and the pickaxe's shatter (ForgeYield)
//   MineRock5.CheckSupport (ForgePatches) <- a part broken by MineRock5.RPC_Damage
//   MineRock.RPC_Hit (Patches, ForgePatches) <- a swing at a MineRock's hit area (MineRock.Damage)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A rock made of hit areas (child colliders) that break one by one.</summary>
public partial class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = string.Empty;
    public float m_health = 2f;
    public int m_minToolTier;
    public GameObject m_areaRoot;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public Collider[] m_hitAreas = new Collider[0];
    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        Transform root = m_areaRoot != null ? m_areaRoot.transform : transform;
        m_hitAreas = root.GetComponentsInChildren<Collider>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData, int>("Hit", RPC_Hit);
        }
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public int GetAreaIndex(Collider area) => area == null ? -1 : Array.IndexOf(m_hitAreas, area);

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        int index = GetAreaIndex(hit?.m_hitCollider);
        m_nview.InvokeRPC("Hit", hit, index < 0 ? 0 : index);
    }

    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float damage = RockDamage.Of(hit, m_minToolTier);
        if (damage <= 0f)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        string key = "Health" + hitAreaIndex;
        float health = zdo.GetFloat(key, m_health) - damage;
        zdo.Set(key, health);
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        if (health > 0f)
        {
            return;
        }
        Collider area = hitAreaIndex >= 0 && hitAreaIndex < m_hitAreas.Length ? m_hitAreas[hitAreaIndex] : null;
        Vector3 at = area != null ? area.transform.position : transform.position;
        m_destroyedEffect?.Create(at, Quaternion.identity, transform);
        DestructionHelper.SpawnDrops(m_dropItems, at, 0.5f);
        if (area != null)
        {
            area.gameObject.SetActive(false);
        }
        bool allGone = true;
        for (int i = 0; i < m_hitAreas.Length; i++)
        {
            if (zdo.GetFloat("Health" + i, m_health) > 0f)
            {
                allGone = false;
                break;
            }
        }
        if (allGone)
        {
            DestructionHelper.Remove(gameObject, m_nview);
        }
    }
}

/// <summary>A large rock made of parts; parts without support fall too.</summary>
public partial class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    /// <summary>One part of the rock.</summary>
    public class HitArea
    {
        public Collider m_collider;
        public MeshRenderer m_meshRenderer;
        public float m_health;
    }

    /// <summary>Layers the support check looks at: where rock parts lie and what they rest on.</summary>
    public static int m_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain");

    public string m_name = string.Empty;
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public List<HitArea> m_hitAreas = new List<HitArea>();
    [NonSerialized]
    public bool m_allDestroyed;
    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_hitAreas.Clear();
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health, m_meshRenderer = collider.GetComponent<MeshRenderer>() });
        }
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
            LoadHealth();
        }
    }

    private void LoadHealth()
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = zdo.GetFloat("Health" + i, m_health);
            if (m_hitAreas[i].m_health <= 0f && m_hitAreas[i].m_collider != null)
            {
                m_hitAreas[i].m_collider.gameObject.SetActive(false);
            }
        }
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public int GetAreaIndex(Collider area)
    {
        if (area == null)
        {
            return -1;
        }
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            if (m_hitAreas[i].m_collider == area)
            {
                return i;
            }
        }
        return -1;
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || m_allDestroyed)
        {
            return;
        }
        int index = GetAreaIndex(hit?.m_hitCollider);
        if (index < 0)
        {
            return;
        }
        m_nview.InvokeRPC("RPC_Damage", hit, index);
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_allDestroyed)
        {
            return;
        }
        if (DamageArea(hitAreaIndex, hit))
        {
            CheckSupport();
        }
    }

    /// <summary>Damages one part; true when it broke.</summary>
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count)
        {
            return false;
        }
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f)
        {
            return false;
        }
        float damage = RockDamage.Of(hit, m_minToolTier);
        if (damage <= 0f)
        {
            return false;
        }
        area.m_health -= damage;
        m_nview.GetZDO().Set("Health" + hitAreaIndex, area.m_health);
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        if (area.m_health > 0f)
        {
            return false;
        }
        BreakArea(hitAreaIndex);
        return true;
    }

    private void BreakArea(int index)
    {
        HitArea area = m_hitAreas[index];
        area.m_health = 0f;
        m_nview.GetZDO().Set("Health" + index, 0f);
        Vector3 at = area.m_collider != null ? area.m_collider.transform.position : transform.position;
        m_destroyedEffect?.Create(at, Quaternion.identity, transform);
        DestructionHelper.SpawnDrops(m_dropItems, at, 0.5f);
        if (area.m_collider != null)
        {
            area.m_collider.gameObject.SetActive(false);
        }
        m_allDestroyed = m_hitAreas.TrueForAll(a => a.m_health <= 0f);
        if (m_allDestroyed)
        {
            DestructionHelper.Remove(gameObject, m_nview);
        }
    }

    /// <summary>Checks which parts still rest on something (the stand-in has no solid geometry: every part stays).</summary>
    public void CheckSupport()
    {
    }
}

/// <summary>What a hit does to rock: its pickaxe damage, when the tool's tier is high enough.</summary>
internal static class RockDamage
{
    public static float Of(HitData hit, int minToolTier)
    {
        return hit == null || hit.m_toolTier < minToolTier ? 0f : hit.m_damage.m_pickaxe;
    }
}

/// <summary>Keeps a loose object in place until it loses support.</summary>
public partial class StaticPhysics : MonoBehaviour
{
    public bool m_fall = true;
}
