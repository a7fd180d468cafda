// Stand-in for the game's Inventory (a grid of item stacks); a plain stand-in, not the real thing.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    /// <summary>
    /// Items sit in a flat list with no grid position, so the width and height only cap how many
    /// stacks fit, unlike the game's inventory, where each item holds a cell in the grid.
    /// </summary>
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 8;
    public int m_height = 4;
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public ItemDrop.ItemData GetItem(string name)
    {
        return m_inventory.Find(item => item.m_shared.m_name == name);
    }

    // Room for the stack: free space on matching stacks plus whole empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
            {
                room += Mathf.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
            }
        }
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    // Fills matching stacks first, then empty slots; adds nothing when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack))
        {
            return false;
        }
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (left <= 0)
                {
                    break;
                }
                if (other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
                {
                    int moved = Mathf.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
                    if (moved > 0)
                    {
                        other.m_stack += moved;
                        left -= moved;
                    }
                }
            }
        }
        while (left > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            left -= part.m_stack;
            m_inventory.Add(left <= 0 && part.m_stack == item.m_stack ? item : part);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public float GetTotalWeight()
    {
        return m_totalWeight;
    }

    public void Changed(bool removed = false, bool added = false)
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
        m_onChanged?.Invoke();
    }
}
