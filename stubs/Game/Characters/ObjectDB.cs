// Stand-in for the game's ObjectDB (the registry of item prefabs, recipes and status effects); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private static GameObject s_builtInItems;

    public virtual void Awake()
    {
        instance = this;
        AddBuiltInStatusEffects();
        AddBuiltInItems();
        UpdateRegisters();
    }

    // The game's own status effects come with its assets; the stand-in creates the ones the game code refers to by name.
    public void AddBuiltInStatusEffects()
    {
        AddBuiltIn<SE_Burning>("Burning", "$se_burning_name", 5f);
        AddBuiltIn<SE_Burning>("Spirit", "$se_spirit_name", 5f);
        AddBuiltIn<SE_Poison>("Poison", "$se_poison_name", 1f);
        AddBuiltIn<SE_Smoke>("Smoked", "$se_smoked_name", 2f).m_damage.m_damage = 1f;
        AddBuiltIn<SE_Stats>("Frost", "$se_frost_name", 5f).m_speedModifier = -0.5f;
        AddBuiltIn<SE_Stats>("Lightning", "$se_lightning_name", 5f);
        AddBuiltIn<SE_Stats>("Wet", "$se_wet_name", 60f).m_staminaRegenMultiplier = 0.85f;
        AddBuiltIn<SE_Stats>("Tared", "$se_tared_name", 5f).m_speedModifier = -0.5f;
    }

    // Likewise the game's own items: the few ones the plug-in names (build and recipe costs, and the Hammer with its piece table).
    public void AddBuiltInItems()
    {
        foreach (string name in new[] { "Wood", "Stone", "NeckTail", "Dandelion", "Ooze", "Guck", "Bilebag" })
        {
            AddBuiltInItem(name, ItemDrop.ItemData.ItemType.Material);
        }
        GameObject hammer = AddBuiltInItem("Hammer", ItemDrop.ItemData.ItemType.Tool);
        ItemDrop.ItemData.SharedData shared = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        if (shared.m_buildPieces == null)
        {
            var table = new GameObject("_HammerPieceTable");
            table.transform.SetParent(hammer.transform, false);
            shared.m_buildPieces = table.AddComponent<PieceTable>();
        }
    }

    private GameObject AddBuiltInItem(string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject existing = m_items.Find(item => item != null && item.name == name);
        if (existing != null)
        {
            return existing;
        }
        if (s_builtInItems == null)
        {
            s_builtInItems = new GameObject("_GameItems");
            s_builtInItems.SetActive(false);
        }
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_builtInItems.transform, false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
        return prefab;
    }

    public T AddBuiltIn<T>(string name, string displayName, float ttl) where T : StatusEffect
    {
        StatusEffect existing = m_StatusEffects.Find(se => se != null && se.name == name);
        if (existing is T found)
        {
            return found;
        }
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = displayName;
        effect.m_ttl = ttl;
        m_StatusEffects.Add(effect);
        return effect;
    }

    // Copies the other database's entries that this one lacks (as the game does on reload).
    public void CopyOtherDB(ObjectDB other)
    {
        foreach (GameObject item in other.m_items)
        {
            if (item != null && !m_items.Contains(item))
            {
                m_items.Add(item);
            }
        }
        foreach (Recipe recipe in other.m_recipes)
        {
            if (recipe != null && !m_recipes.Contains(recipe))
            {
                m_recipes.Add(recipe);
            }
        }
        foreach (StatusEffect effect in other.m_StatusEffects)
        {
            if (effect != null && !m_StatusEffects.Contains(effect))
            {
                m_StatusEffects.Add(effect);
            }
        }
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = candidate;
                return candidate;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
        {
            if (effect != null && effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }

}
