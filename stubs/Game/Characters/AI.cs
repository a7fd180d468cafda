// Stand-ins for the game's creature brains BaseAI and MonsterAI (who is an enemy, alert state, current target); plain stand-ins, not the real things.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> m_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_afraidOfFire;
    public bool m_tamed;
    public bool m_alerted;
    public Character m_character;
    public ZNetView m_nview;
    public bool m_moving;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }

    public virtual void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public static List<BaseAI> GetAllInstances()
    {
        return m_instances;
    }

    // Players are enemies of monsters; monsters of different factions fight; tamed creatures side with players.
    public static bool IsEnemy(Character a, Character b)
    {
        // Only taming, PvP and the AnimalsVeg rule decide the answer here; the game's own check
        // has further faction cases, such as PlayerSpawned creatures siding with players.
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (a.IsPlayer() && b.IsPlayer())
        {
            return a.IsPVPEnabled() && b.IsPVPEnabled();
        }
        if (fa == fb)
        {
            return false;
        }
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg)
        {
            return fa == Character.Faction.Players || fb == Character.Faction.Players;
        }
        return true;
    }

    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool mistVision, Character target)
    {
        // Unlike the game, which also casts a ray for blocking geometry, this check ignores
        // mistVision and does no line-of-sight test, so a target behind a wall still counts as
        // seen.
        if (target == null)
        {
            return false;
        }
        Vector3 toTarget = target.GetCenterPoint() - eyePoint;
        if (toTarget.magnitude > viewRange)
        {
            return false;
        }
        return isAlerted || Vector3.Angle(me.forward, toTarget) < viewAngle;
    }

    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        // Distance alone decides here, and with the default m_hearRange of 9999 nearly any target
        // is heard; the game also weighs the target's own noise range.
        return target != null && Vector3.Distance(me.position, target.transform.position) < hearRange;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public void Alert()
    {
        SetAlerted(true);
    }

    public void StopMoving()
    {
        m_moving = false;
    }

    public virtual bool UpdateAI(float dt)
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public void FixedUpdate()
    {
        UpdateAI(Time.fixedDeltaTime);
    }
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_timeSinceSensedTargetCreature;
    public Vector3 m_lastKnownTargetPos = Vector3.zero;
    public bool m_beenAtLastPos;

    public override void Awake()
    {
        base.Awake();
    }

    public void SetTarget(Character attacker)
    {
        if (attacker != null && !attacker.IsDead())
        {
            m_targetCreature = attacker;
            m_targetStatic = null;
            m_lastKnownTargetPos = attacker.transform.position;
            m_beenAtLastPos = false;
        }
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        // The only behaviour is an attack on a target closer than 2 m; nothing moves, paths or
        // flees, unlike the game's MonsterAI.
        if (m_targetCreature != null && humanoid != null && Vector3.Distance(transform.position, m_targetCreature.transform.position) < 2f)
        {
            humanoid.StartAttack(m_targetCreature, false);
        }
        return true;
    }

    // Keeps the current target while sensed; otherwise picks the nearest enemy it can see.
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || (m_character != null && !IsEnemy(m_character, m_targetCreature))))
        {
            m_targetCreature = null;
        }
        if (m_targetCreature != null)
        {
            canHearTarget = CanHearTarget(transform, m_hearRange, m_targetCreature);
            canSeeTarget = CanSeeTarget(transform, transform.position + Vector3.up, m_viewRange, m_viewAngle, m_alerted, false, m_targetCreature);
            if (canHearTarget || canSeeTarget)
            {
                m_timeSinceSensedTargetCreature = 0f;
                m_lastKnownTargetPos = m_targetCreature.transform.position;
                return;
            }
            m_timeSinceSensedTargetCreature += dt;
            if (m_timeSinceSensedTargetCreature > 30f)
            {
                m_targetCreature = null;
            }
            return;
        }
        if (m_character == null)
        {
            return;
        }
        float best = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == m_character || other.IsDead() || !IsEnemy(m_character, other))
            {
                continue;
            }
            if (!CanSeeTarget(transform, transform.position + Vector3.up, m_viewRange, m_viewAngle, m_alerted, false, other))
            {
                continue;
            }
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (distance < best)
            {
                best = distance;
                m_targetCreature = other;
                canSeeTarget = true;
            }
        }
    }
}

public class StaticTarget : MonoBehaviour
{
}
