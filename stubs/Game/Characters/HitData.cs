// Stand-in for the game's HitData (one hit: damage, point, direction, attacker); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined,
        PlayerHit,
        EnemyHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean
    }

    [System.Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
        Physical = 31,
        Elemental = 224,
        Damage = 1023
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public DamageTypes Clone()
        {
            return this;
        }

        public void ApplyResistance(DamageModifiers mods)
        {
            m_blunt *= DamageModifiers.Factor(mods.m_blunt);
            m_slash *= DamageModifiers.Factor(mods.m_slash);
            m_pierce *= DamageModifiers.Factor(mods.m_pierce);
            m_chop *= DamageModifiers.Factor(mods.m_chop);
            m_pickaxe *= DamageModifiers.Factor(mods.m_pickaxe);
            m_fire *= DamageModifiers.Factor(mods.m_fire);
            m_frost *= DamageModifiers.Factor(mods.m_frost);
            m_lightning *= DamageModifiers.Factor(mods.m_lightning);
            m_poison *= DamageModifiers.Factor(mods.m_poison);
            m_spirit *= DamageModifiers.Factor(mods.m_spirit);
        }

        // Plain armour rule of this stand-in: armour is subtracted from the physical part
        // (blunt, slash, pierce), split in proportion to each, never below zero.
        public void ApplyArmor(float armor)
        {
            float physical = m_blunt + m_slash + m_pierce;
            if (armor <= 0f || physical <= 0f)
            {
                return;
            }
            float left = Mathf.Max(0f, physical - armor) / physical;
            m_blunt *= left;
            m_slash *= left;
            m_pierce *= left;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.Immune: return 0f;
                case DamageModifier.Ignore: return 0f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                default: return 1f;
            }
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        public void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }

        // Applies a list of pairs: a stronger resistance (or a weakness over Normal) replaces the current one.
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (DamageModPair pair in modifiers)
            {
                foreach (DamageType type in new[] { DamageType.Blunt, DamageType.Slash, DamageType.Pierce, DamageType.Chop, DamageType.Pickaxe, DamageType.Fire, DamageType.Frost, DamageType.Lightning, DamageType.Poison, DamageType.Spirit })
                {
                    if ((pair.m_type & type) == 0)
                    {
                        continue;
                    }
                    DamageModifier current = GetModifier(type);
                    if (current == DamageModifier.Ignore)
                    {
                        continue;
                    }
                    if (pair.m_modifier == DamageModifier.Ignore || current == DamageModifier.Normal || Factor(pair.m_modifier) < Factor(current))
                    {
                        SetModifier(type, pair.m_modifier);
                    }
                }
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public float m_radius;
    public HitType m_hitType;
    public Collider m_hitCollider;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
        m_pushForce *= multiplier;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.GetZDO() != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public bool HaveAttacker()
    {
        return !m_attacker.Equals(ZDOID.None);
    }

    public Character GetAttacker()
    {
        if (m_attacker.Equals(ZDOID.None) || ZNetScene.instance == null)
        {
            return null;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}
