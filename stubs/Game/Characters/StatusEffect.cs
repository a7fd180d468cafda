// Stand-in for the game's StatusEffect base (a timed effect on a character); a plain stand-in, not the real thing.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_time;
    public Character m_character;
    public int m_nameHash;
    public int m_itemLevel;

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }

    public virtual bool CanAdd(Character character)
    {
        return true;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character is Player player)
        {
            player.Message(MessageHud.MessageType.TopLeft, m_startMessage, 0, null);
        }
        m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform, 1f, -1);
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
        m_itemLevel = itemLevel;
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

    public float GetDuration()
    {
        return m_time;
    }

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character is Player player)
        {
            player.Message(MessageHud.MessageType.TopLeft, m_stopMessage, 0, null);
        }
        if (m_character != null)
        {
            m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform, 1f, -1);
        }
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }

    public virtual string GetIconText()
    {
        if (m_ttl > 0f)
        {
            return StatusEffect.GetTimeString(m_ttl - m_time);
        }
        return "";
    }

    public static string GetTimeString(float time)
    {
        if (time <= 0f)
        {
            return "";
        }
        int seconds = Mathf.CeilToInt(time);
        int minutes = seconds / 60;
        return minutes > 0 ? minutes + "m " + (seconds % 60) + "s" : seconds + "s";
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual bool IsShield()
    {
        return false;
    }
}
