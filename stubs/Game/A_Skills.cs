// Stand-in for the game's Skills (skill levels per type): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A character's skills: a level per skill type, raised by practice.</summary>
public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Axes, Clubs, Bows, Crossbows, Blocking, Sneak, Run, Ride, Fishing, Cooking, Farming,
        WoodCutting, Pickaxes, ElementalMagic, BloodMagic, Knives, Spears, Polearms,
        All = 999
    }

    /// <summary>One skill: its level (0–100) and the practice gathered towards the next level.</summary>
    [Serializable]
    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        /// <summary>Practice needed for the next level: one more point per level reached.</summary>
        public float GetNextLevelRequirement() => 1f + Mathf.Floor(m_level);

        /// <summary>Adds practice; returns true when a level was gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f || factor <= 0f)
            {
                return false;
            }
            bool levelled = false;
            m_accumulator += factor;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Mathf.Min(100f, Mathf.Floor(m_level) + 1f);
                levelled = true;
            }
            return levelled;
        }
    }

    [NonSerialized]
    public Player m_player;
    [NonSerialized]
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public virtual void Awake()
    {
        m_skillData = new Dictionary<SkillType, Skill>();
        if (m_player == null)
        {
            m_player = GetComponent<Player>();
        }
    }

    /// <summary>The skill of this type (made at level 0 when it is asked for the first time).</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill { m_type = skillType };
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None)
        {
            return 0f;
        }
        float level = GetSkill(skillType).m_level;
        if (m_player != null)
        {
            m_player.GetSEMan()?.ModifySkillLevel(skillType, ref level);
        }
        return level;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null)
        {
            m_player.OnSkillLevelup(skillType, skill.m_level);
        }
    }
}
