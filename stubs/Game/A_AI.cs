// Stand-in for the game's creature AI (BaseAI, MonsterAI, AnimalAI): only what the plug-in calls.
// A monster looks for targets every few seconds: the nearest enemy (BaseAI.IsEnemy) within its view range becomes its
// target and it is alerted; a target that is dead, no enemy any more or not sensed for a while (m_lostTargetTime) is
// dropped, and without a target the alert ends. A monster with a weapon in hand (its own attack,
// Humanoid.m_defaultItems) turns to its target and strikes once it stands within the attack's reach. It eats liked food
// lying near it.
//
// Patch targets reached here:
//   BaseAI.IsEnemy (FaunaPatches PeacefulUnlessHurt, RitesPatches Disguise) <- MonsterAI.UpdateTarget (every
//     m_updateTargetInterval seconds) and MonsterAI.OnDamaged (a hit, Character.Damage)
//   Character.Damage (RitesPatches) <- a monster's swing (MonsterAI.UpdateAttack, Humanoid.StartAttack)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>What every creature AI shares: senses, alert and anger state, who is an enemy.</summary>
public partial class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage }

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 40f;
    public bool m_aggravatable;
    public bool m_avoidWater = true;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();

    [NonSerialized]
    public Character m_character;
    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_alerted;
    [NonSerialized]
    public bool m_aggravated;
    [NonSerialized]
    public bool m_huntPlayer;
    [NonSerialized]
    public float m_timeSinceHurt = 99999f;
    [NonSerialized]
    public Vector3 m_moveDir = Vector3.zero;
    [NonSerialized]
    public bool m_run;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public virtual void Update()
    {
        m_timeSinceHurt += Time.deltaTime;
    }

    /// <summary>Different factions are enemies; tame creatures side with the players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }

    public bool IsAlerted() => m_alerted;

    public virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool IsAggravated() => m_aggravatable && m_aggravated;

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (m_aggravatable)
        {
            m_aggravated = aggro;
        }
    }

    public bool HuntPlayer() => m_huntPlayer;

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }

    /// <summary>A hit: the creature is alerted, and an aggravatable one becomes angry at a player.</summary>
    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
        if (attacker != null && attacker.IsPlayer())
        {
            SetAggravated(true, AggravatedReason.Damage);
        }
    }

    /// <summary>Sees the target when it is within view range and view angle.</summary>
    public bool CanSeeTarget(Character target)
    {
        if (target == null)
        {
            return false;
        }
        Vector3 to = target.transform.position - transform.position;
        if (to.magnitude > m_viewRange)
        {
            return false;
        }
        return Vector3.Angle(transform.forward, to) <= m_viewAngle / 2f;
    }

    /// <summary>Hears the target when it is within hearing range.</summary>
    public bool CanHearTarget(Character target)
    {
        return target != null && Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    }

    public bool CanSenseTarget(Character target)
    {
        return CanHearTarget(target) || CanSeeTarget(target);
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_moveDir = dir;
        m_run = run;
        if (m_character)
        {
            m_character.SetMoveDir(dir);
            m_character.SetRun(run);
        }
    }

    public void StopMoving()
    {
        MoveTowards(Vector3.zero, false);
    }
}

/// <summary>The AI of hostile and wild creatures: targets, fleeing, food.</summary>
public partial class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;
    public float m_fallAsleepDistance;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchInterval = 10f;
    public float m_consumeSearchRange = 5f;
    public float m_updateTargetInterval = 2f;
    public float m_minAttackInterval = 2f;
    public float m_lostTargetTime = 30f;

    [NonSerialized]
    public Character m_targetCreature;
    [NonSerialized]
    public float m_timeSinceSensedTargetCreature;
    [NonSerialized]
    public ItemDrop m_consumeTarget;
    [NonSerialized]
    public float m_consumeSearchTimer;
    [NonSerialized]
    public bool m_sleeping;
    [NonSerialized]
    public float m_updateTargetTimer;
    [NonSerialized]
    public float m_timeSinceAttacking = 99999f;

    public override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        m_timeSinceSensedTargetCreature += dt;
        m_consumeSearchTimer += dt;
        m_updateTargetTimer += dt;
        if (m_updateTargetTimer >= m_updateTargetInterval)
        {
            m_updateTargetTimer = 0f;
            UpdateTarget();
        }
        if (m_targetCreature && CanSenseTarget(m_targetCreature))
        {
            m_timeSinceSensedTargetCreature = 0f;
        }
        m_timeSinceAttacking += dt;
        UpdateAttack();
        if (m_consumeItems.Count > 0 && m_consumeSearchTimer >= m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            UpdateConsumeItem();
        }
    }

    /// <summary>The target search: a target that is dead, no enemy any more or not sensed (seen or heard) for
    /// <see cref="m_lostTargetTime"/> seconds is dropped; the nearest enemy in view range becomes the target, and the
    /// creature is alerted; with no target the alert ends.</summary>
    public void UpdateTarget()
    {
        if (m_character == null || m_character.IsDead() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)
            || m_timeSinceSensedTargetCreature > m_lostTargetTime))
        {
            m_targetCreature = null;
        }
        Character enemy = FindEnemy();
        if (enemy)
        {
            m_targetCreature = enemy;
            m_timeSinceSensedTargetCreature = 0f;
            SetAlerted(true);
        }
        else if (!m_targetCreature)
        {
            SetAlerted(false);
        }
    }

    /// <summary>A humanoid with a weapon in hand strikes its living target once that stands within the attack's reach,
    /// turned to it, at most once in <see cref="m_minAttackInterval"/> seconds (the swing lands as a player's does).</summary>
    public void UpdateAttack()
    {
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid == null || !m_targetCreature || m_targetCreature.IsDead() || m_timeSinceAttacking < m_minAttackInterval
            || humanoid.InAttack() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        Vector3 to = m_targetCreature.transform.position - transform.position;
        to.y = 0f;
        if (weapon == null || !weapon.HavePrimaryAttack() || to.magnitude > weapon.m_shared.m_attack.m_attackRange)
        {
            return;
        }
        humanoid.SetLookDir(to);
        if (humanoid.StartAttack(m_targetCreature, false))
        {
            m_timeSinceAttacking = 0f;
        }
    }

    /// <summary>The nearest living enemy within view range.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other == m_character || other.IsDead() || !other.gameObject.activeInHierarchy)
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= bestDistance && IsEnemy(m_character, other))
            {
                best = other;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>A hungry creature eats one of the items it likes from the nearest of them that lie within its search
    /// range (walking there is movement, which stays out); a tameable one is fed by it.</summary>
    public void UpdateConsumeItem()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        Tameable tameable = GetComponent<Tameable>();
        if (tameable && !tameable.IsHungry())
        {
            return;
        }
        ItemDrop food = FindClosestConsumableItem(m_consumeSearchRange);
        if (!food)
        {
            return;
        }
        if (food.m_itemData.m_stack > 1)
        {
            food.SetStack(food.m_itemData.m_stack - 1);
        }
        else if (ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(food.gameObject);
        }
        else
        {
            Destroy(food.gameObject);
        }
        if (tameable)
        {
            tameable.OnConsumedItem(food);
        }
    }

    /// <summary>The nearest item in the world within the range that this creature eats.</summary>
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop closest = null;
        float best = maxRange;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (!drop || !drop.gameObject.activeInHierarchy || !CanConsume(drop.m_itemData))
            {
                continue;
            }
            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance <= best)
            {
                best = distance;
                closest = drop;
            }
        }
        return closest;
    }

    /// <summary>Eats items whose shared name matches one of its consume items.</summary>
    public bool CanConsume(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        foreach (ItemDrop food in m_consumeItems)
        {
            if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }
        return false;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
            m_timeSinceSensedTargetCreature = 0f;
        }
    }
}

/// <summary>The AI of shy animals: they flee from what they sense.</summary>
public partial class AnimalAI : BaseAI
{
    public float m_fleeRange = 25f;
    public float m_fleeAngle = 45f;
    public float m_fleeInterval = 2f;

    [NonSerialized]
    public Character m_target;

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null)
        {
            m_target = attacker;
        }
    }
}
