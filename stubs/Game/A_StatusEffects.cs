// Stand-in for the game's status effects (StatusEffect, SE_Stats, SE_Rested, SE_Cozy, SE_Poison, SE_Burning, SE_Puke)
// and their manager SEMan: only what the plug-in calls. A hit with poison or fire puts Poison or Burning on the
// character (Character.Damage, A_Character.cs), which deal that damage over time; the status that Pukeberries start
// empties the eater's stomach.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A timed effect on a character; the asset is a template, SEMan runs a copy of it.</summary>
public partial class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_category = string.Empty;
    public Sprite m_icon;
    public bool m_cooldownIcon;
    public string m_tooltip = string.Empty;
    public string m_startMessage = string.Empty;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = string.Empty;
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;

    [NonSerialized]
    public Character m_character;
    [NonSerialized]
    public float m_time;

    /// <summary>The hash of the asset's name; statuses are told apart by it.</summary>
    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character != null)
        {
            character.Message(m_startMessageType, m_startMessage);
        }
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null)
        {
            m_character.Message(m_stopMessageType, m_stopMessage);
        }
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : string.Empty;
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }
}

/// <summary>A status effect that changes numbers of its character (regen, skills, speed, resistances, ...).</summary>
public partial class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthPerTick;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;

    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;

    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;

    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public HitData.DamageTypes m_percentigeDamageModifiers;

    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public Vector3 m_jumpModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
    public float m_addArmor;
    public float m_staggerModifier;

    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_sneakStaminaUseModifier;

    [NonSerialized]
    public float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        // In this stub only the per-tick health change runs, and it sets health directly. The
        // game's SE_Stats also gives health, stamina and eitr over time, and it heals or damages
        // the character on each tick.
        base.UpdateStatusEffect(dt);
        if (m_character == null)
        {
            return;
        }
        if (m_tickInterval > 0f)
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_tickInterval)
            {
                m_tickTimer = 0f;
                if (m_character.GetHealthPercentage() >= m_healthPerTickMinHealthPercentage)
                {
                    m_character.SetHealth(m_character.GetHealth() + m_healthPerTick);
                }
            }
        }
    }

    private static bool Matches(Skills.SkillType wanted, Skills.SkillType skill)
    {
        return wanted != Skills.SkillType.None && (wanted == Skills.SkillType.All || wanted == skill);
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        jump += new Vector3(baseJump.x * m_jumpModifier.x, baseJump.y * m_jumpModifier.y, baseJump.z * m_jumpModifier.z);
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (hitData != null && Matches(m_modifyAttackSkill, skill))
        {
            hitData.m_damage.Modify(m_damageModifier);
        }
    }

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (Matches(m_raiseSkill, skill))
        {
            value += m_raiseSkillModifier;
        }
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (Matches(m_skillLevel, skill))
        {
            level += m_skillLevelModifier;
        }
        if (Matches(m_skillLevel2, skill))
        {
            level += m_skillLevelModifier2;
        }
    }

    public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_homeItemStaminaUseModifier;
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }
}

/// <summary>Rested: its time grows with the comfort around the character.</summary>
public partial class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }

    public override void ResetTime()
    {
        UpdateTTL();
    }

    /// <summary>The time is base + (comfort - 1) × per-level; only lengthened, never shortened.</summary>
    public void UpdateTTL()
    {
        Player player = m_character as Player;
        int comfort = player != null ? player.GetComfortLevel() : 1;
        float ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
        if (ttl > m_ttl - m_time)
        {
            m_ttl = ttl;
            m_time = 0f;
        }
    }

    /// <summary>Comfort at a point: 1 plus, per comfort group, the best comfort piece nearby (within 10 m),
    /// only counted in a shelter.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        // Being in shelter adds nothing by itself in this stub, so a sheltered spot scores only 1
        // plus its pieces. In the game a shelter adds one comfort level on top of the pieces.
        int comfort = 1;
        if (!inShelter)
        {
            return comfort;
        }
        Dictionary<Piece.ComfortGroup, int> best = new Dictionary<Piece.ComfortGroup, int>();
        int ungrouped = 0;
        foreach (Piece piece in Piece.GetAllPieces())
        {
            if (piece == null || piece.m_comfort <= 0 || Vector3.Distance(piece.transform.position, position) > 10f)
            {
                continue;
            }
            if (piece.m_comfortGroup == Piece.ComfortGroup.None)
            {
                ungrouped += piece.m_comfort;
            }
            else if (!best.TryGetValue(piece.m_comfortGroup, out int have) || piece.m_comfort > have)
            {
                best[piece.m_comfortGroup] = piece.m_comfort;
            }
        }
        comfort += ungrouped;
        foreach (int value in best.Values)
        {
            comfort += value;
        }
        return comfort;
    }
}

/// <summary>Cozy: shows the comfort level as its icon text.</summary>
public partial class SE_Cozy : SE_Stats
{
    public override string GetIconText()
    {
        Player player = m_character as Player;
        return Localization.instance.Localize("$se_rested_comfort:" + (player != null ? player.GetComfortLevel() : 1));
    }
}

/// <summary>Poison: damage over time.</summary>
public partial class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damageLeft;
    public float m_damagePerHit;

    [NonSerialized]
    public float m_timer;

    /// <summary>Adds poison damage still to come.</summary>
    public void AddDamage(float damage)
    {
        // In this stub the new damage is added to what is left, and the per-hit amount is set only
        // once, to a tenth of the first damage. The game's poison keeps the larger of the
        // remaining and the new damage, and derives its duration and per-hit damage from that.
        m_damageLeft += damage;
        if (m_damagePerHit <= 0f)
        {
            m_damagePerHit = damage / 10f;
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_character != null && m_damageLeft > 0f && m_timer >= m_damageInterval)
        {
            m_timer = 0f;
            float hit = Mathf.Min(m_damagePerHit, m_damageLeft);
            m_damageLeft -= hit;
            // This stub takes each tick straight off the health. The game deals each tick to the
            // character as poison damage.
            m_character.SetHealth(m_character.GetHealth() - hit);
        }
    }

    public override bool IsDone()
    {
        return base.IsDone() || (m_ttl <= 0f && m_damageLeft <= 0f && m_time > 0f);
    }
}

/// <summary>Burning: fire damage over time, dealt as poison's is.</summary>
public partial class SE_Burning : SE_Poison
{
}

/// <summary>Puke: when it starts, the player gives back every food eaten (the food slots are emptied); it lasts a while.</summary>
public partial class SE_Puke : SE_Stats
{
    public SE_Puke()
    {
        m_ttl = 20f;
    }

    public override void Setup(Character character)
    {
        base.Setup(character);
        (character as Player)?.ClearFood();
    }
}

/// <summary>The status effects running on one character.</summary>
public partial class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Starts a copy of the status effect on the character. A running one of the same name is kept (its
    /// time reset when asked) and returned.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        if (statusEffect == null)
        {
            return null;
        }
        // This stub ignores itemLevel, skillLevel and worldLevel. The game hands the item and
        // skill levels to the newly started effect.
        int hash = statusEffect.NameHash();
        StatusEffect running = GetStatusEffect(hash);
        if (running != null)
        {
            if (resetTime)
            {
                running.ResetTime();
            }
            return running;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        if (nameHash == 0 || ObjectDB.instance == null)
        {
            return null;
        }
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        return template == null ? null : AddStatusEffect(template, resetTime, itemLevel, skillLevel, worldLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            StatusEffect effect = m_statusEffects[i];
            if (effect != null && effect.NameHash() == nameHash)
            {
                m_statusEffects.RemoveAt(i);
                if (!quiet)
                {
                    effect.Stop();
                }
                return true;
            }
        }
        return false;
    }

    public bool RemoveStatusEffect(StatusEffect statusEffect, bool quiet = false)
    {
        return statusEffect != null && RemoveStatusEffect(statusEffect.NameHash(), quiet);
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        List<StatusEffect> all = new List<StatusEffect>(m_statusEffects);
        m_statusEffects.Clear();
        if (!quiet)
        {
            foreach (StatusEffect effect in all)
            {
                effect?.Stop();
            }
        }
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public bool HaveStatusEffect(string name)
    {
        return HaveStatusEffect(name.GetStableHashCode());
    }

    public bool HaveStatusEffectCategory(string category)
    {
        if (string.IsNullOrEmpty(category))
        {
            return false;
        }
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect != null && effect.m_category == category)
            {
                return true;
            }
        }
        return false;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect != null && effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    /// <summary>Runs every effect for dt seconds and removes those that are done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in new List<StatusEffect>(m_statusEffects))
        {
            if (effect == null)
            {
                m_statusEffects.Remove(effect);
                continue;
            }
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
                effect.Stop();
            }
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect?.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        Vector3 baseJump = jump;
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect?.ModifyJump(baseJump, ref jump);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect?.ModifyAttack(skill, ref hitData);
        }
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect?.ModifyRaiseSkill(skill, ref value);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect?.ModifySkillLevel(skill, ref level);
        }
    }

    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse, bool isHomeItem = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect?.ModifyHomeItemStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect?.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect?.ModifyDamageMods(ref modifiers);
        }
    }
}
