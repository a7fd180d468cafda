// Stand-in for the game's ItemDrop (an item lying in the world, and the item data it carries); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Shield,
            Torch,
            LeftTorch,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_consumeStatusEffect;
            public float m_movementModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public float m_eitrRegenModifier;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.Bow || type == ItemType.TwoHandedWeapon || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Torch;
        }

        public bool IsTwoHanded()
        {
            return m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0)
            {
                return null;
            }
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        /// <summary>
        /// The worldLevel argument is ignored in this stub, so armor grows only with quality,
        /// unlike the game's version, which also scales armor by world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBlockPower(float skillFactor)
        {
            return GetBlockPower(m_quality, skillFactor);
        }

        public float GetBlockPower(int quality, float skillFactor)
        {
            float power = m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
            return power + power * skillFactor * 0.5f;
        }

        public float GetDeflectionForce()
        {
            return GetDeflectionForce(m_quality);
        }

        public float GetDeflectionForce(int quality)
        {
            return m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        /// <summary>
        /// The worldLevel argument is ignored in this stub, so damage grows only with quality,
        /// unlike the game's version, which also scales damage by world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            int levels = Mathf.Max(0, quality - 1);
            HitData.DamageTypes per = m_shared.m_damagesPerLevel;
            damage.m_damage += per.m_damage * levels;
            damage.m_blunt += per.m_blunt * levels;
            damage.m_slash += per.m_slash * levels;
            damage.m_pierce += per.m_pierce * levels;
            damage.m_chop += per.m_chop * levels;
            damage.m_pickaxe += per.m_pickaxe * levels;
            damage.m_fire += per.m_fire * levels;
            damage.m_frost += per.m_frost * levels;
            damage.m_lightning += per.m_lightning * levels;
            damage.m_poison += per.m_poison * levels;
            damage.m_spirit += per.m_spirit * levels;
            return damage;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        // Plain tooltip text: description, then the numbers that matter for the item's kind.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool skipDescription = false)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!skipDescription)
            {
                sb.Append(item.m_shared.m_description);
                sb.Append("\n");
            }
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            sb.Append("\n$item_weight: " + (item.m_shared.m_weight * stack).ToString("0.0"));
            if (item.m_shared.m_maxQuality > 1 && !crafting)
            {
                sb.Append("\n$item_quality: " + qualityLevel);
            }
            if (item.m_shared.m_useDurability)
            {
                sb.Append("\n$item_durability: " + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)));
            }
            if (item.IsWeapon())
            {
                sb.Append("\n$item_damage: " + item.GetDamage(qualityLevel, worldLevel).GetTotalDamage().ToString("0"));
            }
            float armor = item.GetArmor(qualityLevel, worldLevel);
            ItemType type = item.m_shared.m_itemType;
            if (armor > 0f && (type == ItemType.Helmet || type == ItemType.Chest || type == ItemType.Legs || type == ItemType.Shoulder))
            {
                sb.Append("\n$item_armor: " + armor.ToString("0"));
            }
            if (item.m_shared.m_equipStatusEffect != null)
            {
                sb.Append("\n" + item.m_shared.m_equipStatusEffect.GetTooltipString());
            }
            return sb.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        }
    }

    public string GetHoverText()
    {
        string text = GetHoverName();
        if (m_itemData.m_stack > 1)
        {
            text += " x" + m_itemData.m_stack;
        }
        return text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    // Puts the item into the character's inventory; the world object goes away when all of it fits.
    public bool Pickup(Humanoid character)
    {
        if (character == null || m_itemData == null)
        {
            return false;
        }
        Inventory inventory = character.GetInventory();
        if (inventory == null || !inventory.AddItem(m_itemData))
        {
            return false;
        }
        Object.Destroy(gameObject);
        return true;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        GameObject go = prefab != null ? Object.Instantiate(prefab, position, rotation) : new GameObject(item.m_shared.m_name);
        if (prefab == null)
        {
            go.transform.position = position;
            go.transform.rotation = rotation;
        }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            drop = go.AddComponent<ItemDrop>();
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        return drop;
    }
}
