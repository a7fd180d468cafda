// Stand-in for the game's Skills component (skill levels that rise with use); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Dodge = 108,
        Ride = 110,
        All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        // Gains progress; returns true when the level went up.
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += m_info.m_increseStep * factor;
            float next = GetNextLevelRequirement();
            if (m_accumulator < next)
            {
                return false;
            }
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement()
        {
            return Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public virtual void Awake()
    {
        m_player = GetComponent<Player>();
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill))
        {
            return skill;
        }
        SkillDef def = m_skills.Find(d => d.m_skill == skillType);
        if (def == null)
        {
            def = new SkillDef { m_skill = skillType };
            m_skills.Add(def);
        }
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        if (m_player != null)
        {
            m_player.GetSEMan().ModifyRaiseSkill(skillType, ref factor);
        }
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null)
        {
            m_player.OnSkillLevelup(skillType, skill.m_level);
        }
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
            m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        }
        return level;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    public float GetRandomSkillFactor(SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        float low = Mathf.Lerp(0.4f, 1f, factor * factor);
        float high = Mathf.Lerp(0.5f, 1f, factor);
        return Mathf.Clamp01(UnityEngine.Random.Range(low, high));
    }

}
