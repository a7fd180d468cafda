// Stand-in for the game's Projectile (a flying arrow or bolt that damages what it hits); a plain stand-in, not the real thing.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_gravity;
    public Vector3 m_vel = Vector3.zero;
    public Character m_owner;
    public HitData m_originalHitData;
    public HitData.DamageTypes m_damage;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public bool m_didHit;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// hitNoise is ignored in this stub, while the game's projectile keeps it as the noise its hit
    /// makes.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
        }
        m_weapon = item;
        m_ammo = ammo;
        if (velocity.magnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(velocity.normalized);
        }
    }

    // Moves along its path; the first collider crossed in a step is hit.
    public void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Object.Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 start = transform.position;
        Vector3 step = m_vel * dt;
        if (Physics.Raycast(start, step.normalized, out RaycastHit hitInfo, step.magnitude))
        {
            OnHit(hitInfo.collider, hitInfo.point, false, hitInfo.normal);
            return;
        }
        transform.position = start + step;
    }

    /// <summary>
    /// This stub ignores water and normal, plays no hit effects and always destroys the projectile,
    /// while the game's projectile uses them for its hit and water effects and can stay in what it
    /// hits.
    /// </summary>
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        transform.position = hitPoint;
        GameObject target = collider != null ? collider.gameObject : null;
        IDestructible destructible = target != null ? target.GetComponentInParent<IDestructible>() : null;
        if (destructible != null && m_originalHitData != null)
        {
            Character character = destructible as Character;
            if (character == null || character != m_owner)
            {
                HitData hit = m_originalHitData.Clone();
                hit.m_damage = m_damage;
                hit.m_point = hitPoint;
                hit.m_dir = m_vel.normalized;
                hit.m_hitCollider = collider;
                destructible.Damage(hit);
            }
        }
        Object.Destroy(gameObject);
    }
}
