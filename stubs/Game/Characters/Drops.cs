// Stand-ins for the game's CharacterDrop (what a creature drops on death) and DropTable (weighted loot rolls); plain stand-ins, not the real things.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    public void OnDeath()
    {
        Vector3 point = transform.position + Vector3.up * 0.75f;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            ItemDrop itemDrop = drop.Key.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
                item.m_dropPrefab = drop.Key;
                ItemDrop.DropItem(item, drop.Value, point, Quaternion.identity);
            }
        }
    }
}

public class DropTable
{
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        return GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));
    }

    // Weighted picks; each pick adds its stack of the item to the list.
    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
        {
            return result;
        }
        List<DropData> pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData data in pool)
            {
                total += data.m_weight;
            }
            float roll = UnityEngine.Random.Range(0f, total);
            DropData chosen = pool[pool.Count - 1];
            foreach (DropData data in pool)
            {
                roll -= data.m_weight;
                if (roll <= 0f)
                {
                    chosen = data;
                    break;
                }
            }
            int stack = UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1);
            for (int s = 0; s < stack; s++)
            {
                result.Add(chosen.m_item);
            }
            if (m_oneOfEach)
            {
                pool.Remove(chosen);
            }
        }
        return result;
    }
}
