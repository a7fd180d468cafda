// Stand-in for the game's SE_Stats (status effect that changes regen, speed, carry weight, skills, damage mods); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class SE_Stats : StatusEffect
{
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
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_noiseModifier;
    public float m_fallDamageModifier;

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        jump += new Vector3(baseJump.x * m_jumpModifier.x, baseJump.y * m_jumpModifier.y, baseJump.z * m_jumpModifier.z);
    }

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        drain += baseDrain * m_runStaminaDrainModifier;
    }

    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_jumpStaminaUseModifier;
    }

    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_attackStaminaUseModifier;
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill)
        {
            level += m_skillLevelModifier;
        }
        if (m_skillLevel2 == Skills.SkillType.All || m_skillLevel2 == skill)
        {
            level += m_skillLevelModifier2;
        }
    }

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (m_raiseSkill == Skills.SkillType.All || m_raiseSkill == skill)
        {
            value += m_raiseSkillModifier;
        }
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }

    public override void ModifyNoise(float baseNoise, ref float noise)
    {
        noise += baseNoise * m_noiseModifier;
    }

    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        damage += baseDamage * m_fallDamageModifier;
        if (damage < 0f)
        {
            damage = 0f;
        }
    }
}
