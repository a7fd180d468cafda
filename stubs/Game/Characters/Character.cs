// Stand-in for the game's Character (any living creature or player: health, damage, death, movement state); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    public static readonly int s_inWater = ZSyncAnimation.GetHash("inWater");
    public static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");
    public static readonly int s_moving = ZSyncAnimation.GetHash("moving");
    public static readonly int s_crouching = ZSyncAnimation.GetHash("crouching");
    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    // The world key a boss's death sets (set by whoever spawns the boss).
    public string m_defeatSetGlobalKey = "";
    public bool m_tolerateSmoke = true;
    public float m_health = 10f;
    public float m_maxHealth = 10f;
    public int m_level = 1;
    public bool m_dead;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public float m_speed = 10f;
    public float m_runSpeed = 20f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public float m_jumpForceForward;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimAcceleration = 0.05f;
    public float m_staggerDamageFactor;
    public float m_staggerDamage;
    public float m_staggerTimer;
    public bool m_slipping;
    public float m_liquidLevel = -10000f;
    public bool m_groundContact = true;
    public Vector3 m_currentVel = Vector3.zero;
    public Vector3 m_groundTilt = Vector3.up;
    public Vector3 m_moveDir = Vector3.zero;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_run;
    public bool m_crouchToggled;
    public float m_lastHitTime;
    public Transform m_eye;
    public Transform m_head;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public CharacterAnimEvent m_animEvent;
    public BaseAI m_baseAI;
    public VisEquipment m_visEquipment;
    public SEMan m_seman;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_baseAI = GetComponent<BaseAI>();
        m_visEquipment = GetComponent<VisEquipment>();
        m_seman = new SEMan(this, m_nview);
        if (MaterialMan.instance != null)
        {
            MaterialMan.instance.RegisterRenderers(gameObject);
        }
        if (m_eye == null)
        {
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "EyePos")
                {
                    m_eye = child;
                    break;
                }
            }
        }
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
        if (m_head == null && m_animator != null)
        {
            m_head = m_animator.GetBoneTransform(HumanBodyBones.Head);
        }
        m_health = GetMaxHealth();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        m_liquidLevel = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water);
        UpdateGroundContact();
        UpdateGroundTilt(dt);
        UpdateSwimming(dt);
        UpdateWalking(dt);
        UpdateMotion(dt);
        if (m_zanim != null)
        {
            m_zanim.SetBool(s_onGround, IsOnGround());
            m_zanim.SetBool(s_moving, m_moveDir.magnitude > 0.01f);
            m_zanim.SetBool(s_crouching, IsCrouching());
            m_zanim.SetFloat("forward_speed", Vector3.Dot(m_currentVel, transform.forward));
            m_zanim.SetFloat("sideway_speed", Vector3.Dot(m_currentVel, transform.right));
        }
    }

    // The stand-in's own plain physics (the physics engine stand-in moves nothing): velocity moves the
    // character, gravity pulls it down to the terrain, and a swimmer floats just below the surface.
    public void UpdateMotion(float dt)
    {
        Vector3 pos = transform.position;
        bool swimming = IsSwimming();
        if (swimming)
        {
            m_currentVel.y = 0f;
            pos.y = Mathf.MoveTowards(pos.y, m_liquidLevel - m_swimDepth - 0.05f, 2f * dt);
        }
        else if (!IsOnGround())
        {
            m_currentVel.y -= 20f * dt;
        }
        pos += m_currentVel * dt;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
        if (pos.y <= ground)
        {
            pos.y = ground;
            if (m_currentVel.y < 0f)
            {
                m_currentVel.y = 0f;
            }
            m_groundContact = true;
        }
        transform.position = pos;
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
        {
            if (character != null && Vector3.Distance(character.transform.position, point) < radius)
            {
                characters.Add(character);
            }
        }
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetOwner() : 0L;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public virtual string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverText() : m_name;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
    }

    public virtual bool IsTamed()
    {
        return m_baseAI != null && m_baseAI.m_tamed;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public GameObject GetVisual()
    {
        return m_visEquipment != null && m_visEquipment.m_visual != null ? m_visEquipment.m_visual : (m_animator != null ? m_animator.gameObject : null);
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public virtual bool IsPVPEnabled()
    {
        return false;
    }

    public float GetHealth()
    {
        return m_health;
    }

    public void SetHealth(float health)
    {
        m_health = Mathf.Min(health, GetMaxHealth());
        if (m_health <= 0f && !m_dead)
        {
            m_health = 0f;
            OnDeath();
        }
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_health > health)
        {
            m_health = health;
        }
    }

    public virtual void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead)
        {
            return;
        }
        float before = m_health;
        m_health = Mathf.Min(m_health + hp, GetMaxHealth());
        if (showText && m_health > before && DamageText.instance != null)
        {
            DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), m_health - before, IsPlayer());
        }
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    // Armour of the worn chest, legs, helmet and shoulder items (creatures without equipment have none).
    public virtual float GetBodyArmor()
    {
        Humanoid humanoid = this as Humanoid;
        if (humanoid == null)
        {
            return 0f;
        }
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { humanoid.m_chestItem, humanoid.m_legItem, humanoid.m_helmetItem, humanoid.m_shoulderItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        return armor;
    }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        // The hit is applied locally at once; the game instead sends it as an RPC to the owning
        // peer, which then runs RPC_Damage.
        RPC_Damage(GetOwner(), hit);
    }

    // The owner's side of a hit: blocking, resistances, armour (subtracted, see HitData.DamageTypes.ApplyArmor), shields, then the health loss.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker != this && attacker.IsPlayer() && IsPlayer() && !hit.m_ignorePVP && !(attacker.IsPVPEnabled() && IsPVPEnabled()))
        {
            return;
        }
        if (hit.m_blockable && this is Humanoid humanoid && humanoid.BlockAttack(hit, attacker))
        {
            return;
        }
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            return;
        }
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Vector3.Dot(hit.m_dir, transform.forward) > 0f)
        {
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        if (m_baseAI != null)
        {
            m_baseAI.SetAlerted(true);
            if (attacker != null && m_baseAI is MonsterAI monster)
            {
                monster.SetTarget(attacker);
            }
        }
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.m_damage.ApplyResistance(mods);
        hit.m_damage.ApplyArmor(GetBodyArmor());
        m_seman.OnDamaged(hit, attacker);
        m_lastHitTime = Time.time;
        float total = hit.GetTotalDamage();
        if (m_staggerDamageFactor > 0f && total > 0f)
        {
            m_staggerDamage += total * hit.m_staggerMultiplier;
            if (m_staggerDamage >= m_staggerDamageFactor * GetMaxHealth())
            {
                m_staggerDamage = 0f;
                Stagger(hit.m_dir);
            }
        }
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead())
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null && total > 0f)
        {
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        }
        if (total <= 0f)
        {
            return;
        }
        if (triggerEffects)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        }
        m_health -= total;
        if (m_health <= 0f)
        {
            m_health = 0f;
            OnDeath();
        }
    }

    // Death: effects, a ragdoll copy of the body, drops; creatures are removed, players stay (dead) until respawned.
    public virtual void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        m_health = 0f;
        m_deathEffects.Create(transform.position, transform.rotation, transform, 1f, -1);
        SpawnRagdoll();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }
        if (!IsPlayer())
        {
            // The object is removed with a plain Object.Destroy; the game destroys it through its
            // network scene, so the removal reaches other peers too.
            Object.Destroy(gameObject);
        }
    }

    public void SpawnRagdoll()
    {
        GameObject visual = GetVisual();
        if (visual == null)
        {
            return;
        }
        GameObject ragdoll = new GameObject(Utils.GetPrefabName(gameObject) + "_ragdoll");
        ragdoll.SetActive(false);
        ragdoll.transform.position = transform.position;
        ragdoll.transform.rotation = transform.rotation;
        GameObject body = Object.Instantiate(visual, ragdoll.transform);
        body.name = visual.name;
        body.transform.localPosition = Vector3.zero;
        body.transform.localRotation = Quaternion.identity;
        ragdoll.AddComponent<Ragdoll>();
        ragdoll.SetActive(true);
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("stagger");
        }
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    public virtual bool InDodge()
    {
        return false;
    }

    public virtual bool IsDodgeInvincible()
    {
        return false;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return false;
    }

    // The part every attacker shares: the dead, the staggered and those mid-attack cannot start one. Humanoid adds the weapon swing.
    public virtual bool StartAttack(Character target, bool charge)
    {
        return !IsDead() && !IsStaggering() && !InAttack();
    }

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual bool HaveEitr(float amount = 0f)
    {
        return true;
    }

    public virtual void UseEitr(float eitr)
    {
    }

    public virtual float GetSkillLevel(Skills.SkillType skill)
    {
        return 0f;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || InAttack()))
        {
            return;
        }
        Vector3 jump = Vector3.up * m_jumpForce + transform.forward * m_jumpForceForward;
        m_seman.ModifyJump(jump, ref jump);
        m_currentVel += jump;
        m_groundContact = false;
        if (m_body != null)
        {
            m_body.velocity = m_currentVel;
        }
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("jump");
        }
    }

    public void UpdateWalking(float dt)
    {
        // The rigidbody carries the horizontal velocity between steps: what was set on it since the last step goes on from here.
        if (m_body != null)
        {
            m_currentVel.x = m_body.velocity.x;
            m_currentVel.z = m_body.velocity.z;
        }
        float speed = m_run ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        if (IsSwimming())
        {
            speed = m_swimSpeed;
        }
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        Vector3 target = m_moveDir * speed;
        float accel = IsSwimming() ? m_swimAcceleration : m_acceleration;
        m_slipping = !IsOnGround() && !IsSwimming() && m_currentVel.y < -0.1f;
        m_currentVel = Vector3.Lerp(m_currentVel, new Vector3(target.x, m_currentVel.y, target.z), Mathf.Clamp01(accel));
        if (InWater())
        {
            ApplyLiquidResistance(ref m_currentVel);
        }
        if (m_body != null)
        {
            m_body.velocity = m_currentVel;
        }
    }

    public void UpdateSwimming(float dt)
    {
        bool swimming = IsSwimming();
        if (m_zanim != null)
        {
            m_zanim.SetBool(s_inWater, swimming);
        }
        if (swimming && this is Player player)
        {
            player.OnSwimming(m_moveDir * m_swimSpeed, dt);
        }
    }

    public float GetLiquidLevel()
    {
        return m_liquidLevel;
    }

    public bool InWater()
    {
        return m_liquidLevel > transform.position.y;
    }

    public bool IsSwimming()
    {
        return m_canSwim && m_liquidLevel - transform.position.y > m_swimDepth;
    }

    public bool IsOnGround()
    {
        return m_groundContact;
    }

    public Vector3 GetVelocity()
    {
        return m_body != null ? m_body.velocity : m_currentVel;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.magnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider != null ? transform.TransformPoint(m_collider.center) : transform.position + Vector3.up;
    }

    public Vector3 GetTopPoint()
    {
        if (m_collider == null)
        {
            return transform.position + Vector3.up * 2f;
        }
        return transform.TransformPoint(m_collider.center) + transform.up * (m_collider.height * 0.5f);
    }

    public Vector3 GetHeadPoint()
    {
        return m_head != null ? m_head.position : GetTopPoint();
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : GetTopPoint();
    }

    public float GetRadius()
    {
        return m_collider != null ? m_collider.radius : 0.5f;
    }

    public float GetHeight()
    {
        return m_collider != null ? m_collider.height : 2f;
    }

    public virtual float GetRunSpeedFactor()
    {
        return 1f;
    }

    public virtual float GetJogSpeedFactor()
    {
        return 1f;
    }

    // Ground under the capsule's bottom sphere (the terrain height, or a collider just below) counts as contact.
    public void UpdateGroundContact()
    {
        if (ZoneSystem.instance != null && transform.position.y <= ZoneSystem.instance.GetGroundHeight(transform.position) + 0.05f && m_currentVel.y <= 0.1f)
        {
            m_groundContact = true;
            return;
        }
        if (m_collider == null)
        {
            return;
        }
        Vector3 origin = transform.TransformPoint(m_collider.center);
        float reach = m_collider.height * 0.5f + 0.05f;
        if (m_currentVel.y <= 0.1f && Physics.Raycast(origin, Vector3.down, out RaycastHit hit, reach) && hit.collider != m_collider)
        {
            OnCollisionStay(hit.collider);
        }
        else
        {
            m_groundContact = false;
        }
    }

    // Stand-in for the collision message: a touch below the capsule's lower sphere centre is ground.
    public void OnCollisionStay(Collider other)
    {
        if (m_collider == null || other == null)
        {
            return;
        }
        Vector3 bottom = transform.TransformPoint(m_collider.center) + Vector3.down * (m_collider.height * 0.5f - m_collider.radius);
        if (other.bounds.max.y <= bottom.y + 0.05f)
        {
            m_groundContact = true;
        }
    }

    public void UpdateGroundTilt(float dt)
    {
        if (m_collider == null || !IsOnGround())
        {
            m_groundTilt = Vector3.Lerp(m_groundTilt, Vector3.up, Mathf.Clamp01(dt * 5f));
            return;
        }
        Vector3 origin = transform.TransformPoint(m_collider.center);
        float reach = m_collider.height * 0.5f + m_collider.radius;
        Vector3 normal = Physics.Raycast(origin, Vector3.down, out RaycastHit hit, reach) ? hit.normal : Vector3.up;
        m_groundTilt = Vector3.Lerp(m_groundTilt, normal, Mathf.Clamp01(dt * 5f));
    }

    // Slows movement in water, more the deeper the capsule is under the surface.
    public void ApplyLiquidResistance(ref Vector3 vel)
    {
        if (m_collider == null)
        {
            return;
        }
        float depth = m_liquidLevel - transform.position.y;
        float factor = Mathf.Clamp01(depth / Mathf.Max(0.01f, m_collider.height));
        vel *= 1f - factor * 0.5f;
    }

    public bool IsCrouching()
    {
        return m_crouchToggled;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool InCutscene()
    {
        return false;
    }

    public bool IsKnockedBack()
    {
        return false;
    }

    public virtual bool IsEncumbered()
    {
        return false;
    }

    public bool CanMove()
    {
        return !IsDead() && !IsStaggering() && !InAttack();
    }
}
