// Stand-in for the game's Humanoid (a character with an inventory, equipment slots, attacks and blocking); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public float m_blockStaminaDrain = 25f;
    public ItemDrop m_unarmedWeapon;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    public float m_blockTimer = 9999f;
    public bool m_blocking;
    public float m_lastCombatTimer = 999f;
    public EffectList m_equipEffects = new EffectList();

    public override void Awake()
    {
        base.Awake();
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in GetEquipedItems())
        {
            if (!m_inventory.ContainsItem(item))
            {
                UnequipItem(item, false);
            }
        }
    }

    public List<ItemDrop.ItemData> GetEquipedItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                items.Add(item);
            }
        }
        return items;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetLeftItem()
    {
        return m_leftItem;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_ammoItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item);
    }

    // Puts the item in its slot (replacing what was there), adds its equip status effect and updates the visuals.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable() || !m_inventory.ContainsItem(item))
        {
            return false;
        }
        if (IsSwimming() && item.IsWeapon())
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.IsTwoHanded())
                {
                    UnequipItem(m_leftItem, triggerEquipEffects);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.IsTwoHanded())
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect, false, item.m_quality, 0f);
        }
        SetupVisEquipment(m_visEquipment, false);
        if (triggerEquipEffects)
        {
            TriggerEquipEffect(item);
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash(), false);
        }
        SetupVisEquipment(m_visEquipment, false);
        if (triggerEquipEffects)
        {
            TriggerEquipEffect(item);
        }
    }

    public void TriggerEquipEffect(ItemDrop.ItemData item)
    {
        m_equipEffects.Create(transform.position, Quaternion.identity, transform, 1f, -1);
    }

    // Tells the visual component what is worn, by prefab name.
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null)
        {
            return;
        }
        visEq.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        visEq.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem != null ? m_leftItem.m_variant : 0);
        visEq.SetChestItem(m_chestItem?.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name : "");
        visEq.SetLegItem(m_legItem?.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
        visEq.SetHelmetItem(m_helmetItem?.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
        visEq.SetShoulderItem(m_shoulderItem?.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "", m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        visEq.SetUtilityItem(m_utilityItem?.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name : "");
        visEq.SetTrinketItem(m_trinketItem?.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
        if (this is Player player)
        {
            visEq.SetHairColor(player.m_hairColor);
        }
    }

    public void UpdateEquipment(float dt)
    {
        if (IsSwimming() && m_rightItem != null && m_rightItem.IsTwoHanded())
        {
            UnequipItem(m_rightItem, false);
        }
    }

    public virtual bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return false;
        }
        if (item.IsEquipable())
        {
            if (this is Player equipper)
            {
                equipper.QueueEquipAction(item);
                return true;
            }
            if (IsItemEquiped(item))
            {
                UnequipItem(item, true);
                return true;
            }
            return EquipItem(item, true);
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && this is Player player)
        {
            return player.ConsumeItem(inventory, item, false);
        }
        return false;
    }

    public override bool InAttack()
    {
        return m_currentAttack != null && !m_currentAttack.IsDone();
    }

    public override bool IsBlocking()
    {
        return m_blocking;
    }

    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (!base.StartAttack(target, secondaryAttack))
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        Attack attack = template.Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_currentAttack, 0f, 0f))
        {
            return false;
        }
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        return true;
    }

    // A hit from the front while blocking is stopped when the shield's block power covers it.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!m_blocking)
        {
            return false;
        }
        ItemDrop.ItemData blocker = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
        if (blocker == null)
        {
            return false;
        }
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.5f)
        {
            return false;
        }
        float skill = GetSkillFactor(Skills.SkillType.Blocking);
        float power = blocker.GetBlockPower(skill);
        if (m_blockTimer < 0.25f)
        {
            power *= blocker.m_shared.m_timedBlockBonus;
        }
        float total = hit.GetTotalDamage();
        float staminaUse = m_blockStaminaDrain * Mathf.Clamp01(total / Mathf.Max(1f, power));
        UseStamina(staminaUse);
        RaiseSkill(Skills.SkillType.Blocking, 1f);
        if (total > power)
        {
            hit.ApplyModifier((total - power) / total);
            return false;
        }
        if (attacker != null)
        {
            attacker.m_currentVel += hit.m_dir * -blocker.GetDeflectionForce() * 0.1f;
        }
        return true;
    }

    public float GetSkillFactor(Skills.SkillType skill)
    {
        return Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        m_lastCombatTimer += dt;
        m_blockTimer = m_blocking ? m_blockTimer + dt : 9999f;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone())
            {
                m_currentAttack = null;
            }
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            UpdateEquipment(dt);
        }
    }
}
