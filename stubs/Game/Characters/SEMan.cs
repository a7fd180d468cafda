// Stand-in for the game's SEMan (a character's list of active status effects); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    /// <summary>
    /// The nview is kept but never used: effects live only in this local list, whereas the game's
    /// SEMan also sends added effects to the owner by RPC and shares their state through the
    /// network object.
    /// </summary>
    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    // Adds a copy of the effect (each character gets its own); an effect already present is kept, and with resetTime it restarts with the given effect's duration.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                if (existing != statusEffect)
                {
                    existing.m_ttl = statusEffect.m_ttl;
                }
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }
            return existing;
        }
        if (!statusEffect.CanAdd(m_character))
        {
            return null;
        }
        StatusEffect clone = Object.Instantiate(statusEffect);
        clone.name = statusEffect.name;
        clone.m_nameHash = statusEffect.NameHash();
        clone.m_time = 0f;
        clone.Setup(m_character);
        clone.SetLevel(itemLevel, skillLevel);
        m_statusEffects.Add(clone);
        return clone;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        if (nameHash == 0 || ObjectDB.instance == null)
        {
            return null;
        }
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel, worldLevel) : null;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return se != null && RemoveStatusEffect(se.NameHash(), quiet);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            StatusEffect effect = m_statusEffects[i];
            if (effect.NameHash() != nameHash)
            {
                continue;
            }
            if (!quiet)
            {
                effect.Stop();
            }
            m_statusEffects.RemoveAt(i);
            Object.Destroy(effect);
            return true;
        }
        return false;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            RemoveStatusEffect(m_statusEffects[i].NameHash(), quiet);
        }
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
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

    // Ticks every effect and removes those that are done.
    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0 && i < m_statusEffects.Count; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            if (effect == null)
            {
                m_statusEffects.RemoveAt(i);
                continue;
            }
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                RemoveStatusEffect(effect.NameHash(), false);
            }
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.OnDamaged(hit, attacker);
            if (effect.IsDone())
            {
                RemoveStatusEffect(effect.NameHash(), false);
            }
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }

    public void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyJump(baseJump, ref jump);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyEitrRegen(ref eitrMultiplier);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySkillLevel(skill, ref level);
        }
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyRaiseSkill(skill, ref multiplier);
        }
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyDamageMods(ref modifiers);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyAttack(skill, ref hitData);
        }
    }

}
