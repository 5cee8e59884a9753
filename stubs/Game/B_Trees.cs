// Stand-in for the game's trees and destructibles (TreeBase, TreeLog, Destructible, DropOnDestroyed): only what
// the plug-in calls. Hits go through the "RPC_Damage" RPC; health lives in the ZDO; at zero health the object
// drops its table, leaves its stub/log and is destroyed. Trees, logs and stumps take chop damage (and the other kinds
// through their resistances), other destructibles pickaxe damage too.
// Patch targets reached here (a player's swing, Attack.Hit in A_Combat.cs, calls Damage):
//   TreeBase.Damage (ForgePatches) <- a swing at a tree
//   TreeBase.RPC_Damage (Patches, ForgePatches), TreeBase.SpawnLog (OrchardPatches) <- TreeBase.Damage
//   TreeLog.RPC_Damage (ForgePatches) <- a swing at a log
//   Destructible.Damage (OrchardPatches) <- a swing at a stump, small tree, boulder or orchard tree
//   Destructible.RPC_Damage (Patches, ForgePatches) <- Destructible.Damage
//   TreeBase.RPC_Shake (OrchardPatches) <- a hit that does not fell the tree (TreeBase.RPC_Damage)
//   Destructible.Awake (OrchardPatches) <- a destructible's wake (a placed or grown orchard tree, a stump)
//   DropOnDestroyed.OnDestroyed (OrchardPatches) <- a destructible broken (Destructible.Destroy)
//   DropTable.GetDropList() (Patches, ForgePatches) <- what a broken tree, log, stump or rock drops (SpawnDrops)
// Patch targets reached here (by time):
//   TreeBase.Grow (OrchardPatches) <- a plant grown into a tree (Plant.Grow, B_Pickables.cs)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Shared steps of the destructible stand-ins.</summary>
internal static class DestructionHelper
{
    /// <summary>
    /// Damage of a hit after the tool tier check (0 when the tool is too weak): every damage type through the thing's
    /// resistances, with chop damage; trees, logs and stumps (tree type) take no pickaxe damage, other things take it too.
    /// </summary>
    public static float DamageOf(HitData hit, int minToolTier, HitData.DamageModifiers modifiers, bool tree)
    {
        if (hit == null || hit.m_toolTier < minToolTier)
        {
            return 0f;
        }
        HitData.DamageTypes damage = hit.m_damage;
        damage.ApplyResistance(modifiers);
        return damage.GetTotalDamage() + damage.m_chop + (tree ? 0f : damage.m_pickaxe);
    }

    /// <summary>
    /// The owner's part of a hit on a thing with one health pool: the tool tier check, the hit effect and the damage
    /// stored in the ZDO. False when the hit does nothing; <paramref name="health"/> is what is left.
    /// </summary>
    public static bool TakeHit(ZNetView nview, HitData hit, int minToolTier, HitData.DamageModifiers modifiers, bool tree,
        float maxHealth, EffectList hitEffect, Transform at, out float health)
    {
        health = maxHealth;
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
        {
            return false;
        }
        float damage = DamageOf(hit, minToolTier, modifiers, tree);
        if (damage <= 0f)
        {
            return false;
        }
        hitEffect?.Create(hit.m_point, Quaternion.identity, at);
        health = ApplyDamage(nview, maxHealth, damage);
        return true;
    }

    /// <summary>Health left in the object's ZDO after the damage (stored back).</summary>
    public static float ApplyDamage(ZNetView nview, float maxHealth, float damage)
    {
        ZDO zdo = nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, maxHealth) - damage;
        zdo.Set(ZDOVars.s_health, health);
        return health;
    }

    /// <summary>Spawns everything the table rolls around the position.</summary>
    public static void SpawnDrops(DropTable table, Vector3 position, float radius)
    {
        if (table == null)
        {
            return;
        }
        foreach (GameObject item in table.GetDropList())
        {
            if (item == null)
            {
                continue;
            }
            Vector2 circle = UnityEngine.Random.insideUnitCircle * radius;
            UnityEngine.Object.Instantiate(item, position + new Vector3(circle.x, 0.5f, circle.y),
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
    }

    public static void Remove(GameObject go, ZNetView nview)
    {
        if (nview != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            UnityEngine.Object.Destroy(go);
        }
    }
}

/// <summary>A standing tree.</summary>
public partial class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_respawnEffect = new EffectList();
    public GameObject m_trunk;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;
    public GameObject m_spawnOnDamage;
    public GameObject m_spawnOnDamageSpawnPoint;
    public float m_spawnOnDamageProjVelocity;
    public string m_treeStatType = string.Empty;

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Grow", RPC_Grow);
        m_nview.Register("RPC_Shake", RPC_Shake);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!DestructionHelper.TakeHit(m_nview, hit, m_minToolTier, m_damageModifiers, true, m_health, m_hitEffect, transform,
            out float health))
        {
            return;
        }
        if (health <= 0f)
        {
            m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
            SpawnLog(hit.m_dir);
            DestructionHelper.SpawnDrops(m_dropWhenDestroyed, transform.position, 0.5f);
            if (m_stubPrefab != null)
            {
                UnityEngine.Object.Instantiate(m_stubPrefab, transform.position, transform.rotation);
            }
            DestructionHelper.Remove(gameObject, m_nview);
        }
        else
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_Shake");
        }
    }

    /// <summary>Leaves the fallen log where the trunk stood.</summary>
    public void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab == null)
        {
            return;
        }
        Transform at = m_logSpawnPoint != null ? m_logSpawnPoint : transform;
        UnityEngine.Object.Instantiate(m_logPrefab, at.position, at.rotation);
    }

    /// <summary>Plays the grow-in effect of a new tree.</summary>
    public void Grow()
    {
        m_respawnEffect?.Create(transform.position, transform.rotation, transform);
    }

    public void RPC_Grow(long uid) => Grow();

    /// <summary>Shakes the trunk after a hit (visual only).</summary>
    public void RPC_Shake(long uid)
    {
    }
}

/// <summary>A fallen log; breaks into sub logs or drops.</summary>
public partial class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public float m_spawnDistance = 2f;

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (DestructionHelper.TakeHit(m_nview, hit, m_minToolTier, m_damages, true, m_health, m_hitEffect, transform, out float health)
            && health <= 0f)
        {
            Destroy(hit);
        }
    }

    /// <summary>Breaks the log: sub logs at their points, the table's drops, then removes it.</summary>
    public void Destroy(HitData hitData = null)
    {
        m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
        DestructionHelper.SpawnDrops(m_dropWhenDestroyed, transform.position, 0.5f);
        if (m_subLogPrefab != null)
        {
            foreach (Transform point in m_subLogPoints)
            {
                if (point != null)
                {
                    UnityEngine.Object.Instantiate(m_subLogPrefab, point.position, point.rotation);
                }
            }
        }
        DestructionHelper.Remove(gameObject, m_nview);
    }
}

/// <summary>A thing that breaks when hit (stumps, bushes, small rocks).</summary>
public partial class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_ttl;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_destroyed;

    /// <summary>Raised once the thing breaks.</summary>
    [NonSerialized]
    public Action m_onDestroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && !m_destroyed)
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_destroyed && DestructionHelper.TakeHit(m_nview, hit, m_minToolTier, m_damages,
            (m_destructibleType & DestructibleType.Tree) != 0, m_health, m_hitEffect, transform, out float health) && health <= 0f)
        {
            Destroy(hit);
        }
    }

    /// <summary>Breaks the thing: its replacement, its on-destroyed drops (DropOnDestroyed), then removes it.</summary>
    public void Destroy(HitData hit = null)
    {
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed != null)
        {
            UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        }
        DestructionHelper.Remove(gameObject, m_nview);
    }
}

/// <summary>Drops a table's items when its Destructible breaks.</summary>
public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;

    public virtual void Awake()
    {
        Destructible destructible = GetComponent<Destructible>();
        if (destructible != null)
        {
            destructible.m_onDestroyed = (Action)Delegate.Combine(destructible.m_onDestroyed, new Action(OnDestroyed));
        }
    }

    public void OnDestroyed()
    {
        DestructionHelper.SpawnDrops(m_dropWhenDestroyed, transform.position + Vector3.up * m_spawnYOffset, 0.5f);
    }
}
