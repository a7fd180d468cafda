// Stand-in for the game's Attack (one swing or shot of a weapon, with its stamina cost and hit); a plain stand-in, not the real thing.
using UnityEngine;

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_duration = 0.8f;
    public float m_time;
    public bool m_hitDone;
    public Humanoid m_character;
    private float m_stamina = -1f;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        float stamina = m_attackStamina;
        character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref stamina);
        if (stamina > 0f && !character.HaveStamina(stamina))
        {
            return false;
        }
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr))
        {
            return false;
        }
        m_stamina = stamina;
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_hitDone = false;
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation))
        {
            zanim.SetTrigger(m_attackAnimation);
        }
        return true;
    }

    // The cost checked in Start is spent once the attack is under way, as the attacker's current attack.
    public void Update(float dt)
    {
        if (m_stamina >= 0f)
        {
            m_character.UseStamina(m_stamina);
            m_character.UseEitr(m_attackEitr);
            m_stamina = -1f;
        }
        m_time += dt;
        // The hit lands by timer at half of m_duration, for example 0.4 s with the default 0.8; in
        // the game an animation event triggers it.
        if (!m_hitDone && m_time >= m_duration * 0.5f)
        {
            m_hitDone = true;
            DoMeleeAttack();
        }
    }

    // Hits the characters in front of the attacker within range, once.
    public void DoMeleeAttack()
    {
        // Only Characters within m_attackRange of a point ahead of the attacker are hit, whereas
        // the game's melee attack tests colliders and can also strike buildings and other
        // destructibles.
        if (m_character == null || m_weapon == null)
        {
            return;
        }
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackRange * 0.5f + Vector3.up * m_attackHeight;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (target == null || target == m_character || target.IsDead() || (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, target)))
            {
                continue;
            }
            if (Vector3.Distance(target.GetCenterPoint(), center) > m_attackRange)
            {
                continue;
            }
            HitData hit = new HitData();
            hit.m_damage = m_weapon.GetDamage();
            hit.m_damage.Modify(m_damageMultiplier);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = m_character.transform.forward;
            hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
            hit.m_staggerMultiplier = m_staggerMultiplier;
            hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
            hit.m_blockable = m_weapon.m_shared.m_blockable;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            hit.m_skillLevel = m_character.GetSkillLevel(hit.m_skill);
            hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
            hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(m_character);
            m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
            target.Damage(hit);
            m_character.RaiseSkill(hit.m_skill, 1f);
        }
    }

    public bool IsDone()
    {
        return m_time >= m_duration;
    }

    public void Stop()
    {
        m_time = m_duration;
    }
}
