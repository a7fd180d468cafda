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

    // Build and recipe costs, the Dvergr trader's stock, the raw meats the werewolf feeds on and the refinery's soft tissue, by the
    // names the plug-in looks up.
    private static readonly string[] s_materials =
    {
        "Wood", "Stone", "NeckTail", "Dandelion", "Ooze", "Guck", "Bilebag",
        "Flint", "Resin", "DeerHide", "LeatherScraps", "CopperOre", "TinOre", "RoundLog", "FineWood", "SurtlingCore", "Thistle",
        "GreydwarfEye", "ScrapIron", "ElderBark", "Bloodbag", "Entrails", "Chain", "SilverOre", "Obsidian", "Crystal", "FreezeGland",
        "WolfPelt", "WolfFang", "BlackMetalScrap", "Tar", "Needle", "LoxPelt", "Flax", "Barley", "Cloudberry", "YggdrasilWood", "Sap",
        "BlackMarble", "Carapace", "BlackCore", "Eitr", "RoyalJelly", "FlametalNew", "Grausten", "CharredBone", "ProustitePowder",
        "MorgenSinew", "CelestialFeather", "AskHide", "Blackwood", "Softtissue", "RawMeat", "DeerMeat", "WolfMeat", "LoxMeat",
        "SerpentMeat", "BugMeat", "HareMeat", "ChickenMeat", "AsksvinMeat", "VoltureMeat", "BoneMawSerpentMeat"
    };

    // The cooked dishes whose food values the werewolf's raw meat and the Myrmidon's raw fish take.
    private static readonly string[] s_dishes =
    {
        "CookedMeat", "CookedDeerMeat", "NeckTailGrilled", "CookedWolfMeat", "CookedLoxMeat", "SerpentMeatCooked", "CookedBugMeat",
        "CookedHareMeat", "CookedChickenMeat", "CookedAsksvinMeat", "CookedVoltureMeat", "CookedBoneMawSerpentMeat", "FishCooked"
    };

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
        // The staff's shield, with a blank bubble that follows the character and blank hit and break effects.
        SE_Shield shield = AddBuiltIn<SE_Shield>("Staff_shield", "$se_shield", 120f);
        shield.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = GameStandIn.BlankMesh(Holder(), "Staff_shield_bubble", Vector3.one), m_attach = true } };
        shield.m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = GameStandIn.BlankMesh(Holder(), "Staff_shield_hit", Vector3.one) } };
        shield.m_breakEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = GameStandIn.BlankMesh(Holder(), "Staff_shield_break", Vector3.one) } };
    }

    // Likewise the game's own items that the plug-in names (build and recipe costs, trade stock, food, coins, the Hammer with its piece
    // table), as blank placeholders with only the values and models the plug-in reads from them.
    public void AddBuiltInItems()
    {
        foreach (string name in s_materials)
        {
            AddBuiltInItem(name, ItemDrop.ItemData.ItemType.Material);
        }
        foreach (string name in s_dishes)
        {
            ItemDrop.ItemData.SharedData dish = AddBuiltInItem(name, ItemDrop.ItemData.ItemType.Consumable).GetComponent<ItemDrop>().m_itemData.m_shared;
            dish.m_food = 30f;
            dish.m_foodStamina = 10f;
            dish.m_foodRegen = 2f;
            dish.m_foodBurnTime = 1200f;
        }
        AddBuiltInItem("Coins", ItemDrop.ItemData.ItemType.Material).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 999;
        GameStandIn.BlankMesh(AddBuiltInItem("Bloodbag", ItemDrop.ItemData.ItemType.Material).transform, "bloodbag", new Vector3(0.3f, 0.2f, 0.3f));
        GameStandIn.BlankMesh(AddBuiltInItem("Hair3", ItemDrop.ItemData.ItemType.Customization).transform, "hair", new Vector3(0.3f, 0.3f, 0.3f));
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
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Holder(), false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
        return prefab;
    }

    private static Transform Holder()
    {
        // Placeholder prefabs live under one inactive root made on first use, so they neither show
        // nor run in the scene, whereas the game's item prefabs are loaded assets.
        if (s_builtInItems == null)
        {
            s_builtInItems = new GameObject("_GameItems");
            s_builtInItems.SetActive(false);
        }
        return s_builtInItems.transform;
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
        // Unlike the game, where a hash missing from the register finds nothing, this stub scans
        // m_items by name hash and caches a match, so an item added without UpdateRegisters is
        // still found.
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
