// Stand-ins for the game's shield, poison, burning and smoke status effects; plain stand-ins, not the real things.
using UnityEngine;

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_totalAbsorbDamage;
    public float m_damage;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_breakEffects = new EffectList();

    public override bool IsShield()
    {
        return true;
    }

    // Absorbs the hit's damage until the shield's total is used up, then ends.
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        float left = m_totalAbsorbDamage - m_damage;
        float absorbed = Mathf.Min(total, left);
        m_damage += absorbed;
        hit.ApplyModifier((total - absorbed) / total);
        if (m_character != null)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, m_character.transform, 1f, -1);
        }
        if (m_damage >= m_totalAbsorbDamage)
        {
            if (m_character != null)
            {
                m_breakEffects.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform, 1f, -1);
            }
            m_time = m_ttl + 1f;
            if (m_ttl <= 0f)
            {
                m_ttl = 0.0001f;
            }
        }
    }

    public override void Setup(Character character)
    {
        if (m_totalAbsorbDamage <= 0f)
        {
            m_totalAbsorbDamage = m_absorbDamage;
        }
        base.Setup(character);
    }
}

// Damage over time: deals its stored damage in ticks each second until it runs out.
public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_baseTTL = 2f;
    public float m_TTLPerDamagePlayer = 2f;
    public float m_TTLPerDamage = 2f;
    public float m_TTLPower = 0.5f;
    public float m_timer;
    public float m_damageLeft;
    public float m_damagePerHit;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer <= 0f && m_damageLeft > 0f && m_character != null)
        {
            m_timer = m_damageInterval;
            float damage = Mathf.Min(m_damageLeft, Mathf.Max(m_damagePerHit, 1f));
            m_damageLeft -= damage;
            HitData hit = new HitData();
            hit.m_damage.m_poison = damage;
            hit.m_point = m_character.GetCenterPoint();
            hit.m_hitType = HitData.HitType.Poisoned;
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
    }

    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft)
        {
            return;
        }
        m_damageLeft = damage;
        m_ttl = m_baseTTL + Mathf.Pow(damage * (m_character is Player ? m_TTLPerDamagePlayer : m_TTLPerDamage), m_TTLPower);
        int hits = Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        m_damagePerHit = m_damageLeft / hits;
        ResetTime();
    }
}

public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_timer;
    public float m_fireDamageLeft;
    public float m_fireDamagePerHit;
    public HitData.DamageTypes m_damage;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer <= 0f && m_character != null && m_fireDamageLeft > 0f)
        {
            m_timer = m_damageInterval;
            HitData hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_hitType = HitData.HitType.Burning;
            float fire = Mathf.Min(m_fireDamageLeft, m_fireDamagePerHit);
            m_fireDamageLeft -= fire;
            hit.m_damage.m_fire = fire;
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
    }

    public bool AddFireDamage(float damage)
    {
        int ticks = Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        if (damage / ticks < m_fireDamagePerHit)
        {
            return false;
        }
        m_fireDamageLeft = damage;
        m_fireDamagePerHit = damage / ticks;
        ResetTime();
        return true;
    }

}

public class SE_Smoke : StatusEffect
{
    public HitData.DamageTypes m_damage;
    public float m_damageInterval = 1f;
    public float m_timer;

    public override bool CanAdd(Character character)
    {
        return !character.m_tolerateSmoke && base.CanAdd(character);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer > m_damageInterval && m_character != null)
        {
            m_timer = 0f;
            HitData hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_damage = m_damage;
            hit.m_hitType = HitData.HitType.Smoke;
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
    }
}
