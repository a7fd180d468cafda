// Stand-in for ItemManager's Item (an item prefab from an asset bundle, its texts and its recipe); a small replacement written from the plug-in's callers, not the real library.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ItemManager
{
    public class Item
    {
        public static readonly List<Item> RegisteredItems = new List<Item>();

        private ConfigEntryBase _recipeIsActive;
        private readonly List<Recipe> _recipes = new List<Recipe>();
        private int _craftAmount = 1;

        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
            : this(PrefabManager.RegisterAssetBundle(assetBundleFileName, folderName), prefabName)
        {
        }

        public Item(AssetBundle bundle, string prefabName)
        {
            Prefab = bundle != null ? bundle.LoadAsset<GameObject>(prefabName) : null;
            if (Prefab == null)
            {
                System.Console.WriteLine("[Warning:ItemManager] The prefab '" + prefabName + "' is not in the asset bundle.");
            }
            string baseKey = "item_" + prefabName.Replace(" ", "_").ToLowerInvariant();
            Name = new LocalizeKey(() => Shared?.m_name, token => SetShared(s => s.m_name = token), baseKey);
            Description = new LocalizeKey(() => Shared?.m_description, token => SetShared(s => s.m_description = token), baseKey + "_description");
            Crafting = new CraftingStationList(Refresh);
            RequiredItems = new RequiredResourceList(Refresh);
            RegisteredItems.Add(this);
            PrefabManager.Register(this);
        }

        public GameObject Prefab { get; }

        public LocalizeKey Name { get; }

        public LocalizeKey Description { get; }

        /// <summary>
        /// This value is stored but never read here. In ItemManager it decides which of the item's
        /// settings get config entries, and Disabled creates none.
        /// </summary>
        public Configurability Configurable { get; set; }

        public CraftingStationList Crafting { get; }

        public RequiredResourceList RequiredItems { get; }

        public int CraftAmount
        {
            get => _craftAmount;
            set
            {
                _craftAmount = value;
                Refresh();
            }
        }

        // A config entry (e.g. an On/Off toggle): the recipes are enabled while its value is not 0.
        public ConfigEntryBase RecipeIsActive
        {
            get => _recipeIsActive;
            set
            {
                _recipeIsActive = value;
                var handler = new EventHandler((sender, args) => UpdateRecipesEnabled());
                value?.GetType().GetEvent("SettingChanged")?.AddEventHandler(value, handler);
                UpdateRecipesEnabled();
            }
        }

        private ItemDrop.ItemData.SharedData Shared => Prefab != null ? Prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;

        private void SetShared(Action<ItemDrop.ItemData.SharedData> set)
        {
            ItemDrop.ItemData.SharedData shared = Shared;
            if (shared != null)
            {
                set(shared);
            }
        }

        // A change made after the game woke up reaches its database at once.
        private void Refresh()
        {
            if (ObjectDB.instance != null)
            {
                AddTo(ObjectDB.instance);
            }
        }

        private bool RecipesEnabled => _recipeIsActive == null || Convert.ToInt32(_recipeIsActive.BoxedValue) != 0;

        private void UpdateRecipesEnabled()
        {
            foreach (Recipe recipe in _recipes)
            {
                recipe.m_enabled = RecipesEnabled;
            }
        }

        // Puts this item's prefab and one recipe per crafting station into the database.
        public void AddTo(ObjectDB db)
        {
            if (Prefab == null)
            {
                return;
            }
            if (!db.m_items.Contains(Prefab))
            {
                db.m_items.Add(Prefab);
                db.UpdateRegisters();
            }
            ItemDrop itemDrop = Prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return;
            }
            while (_recipes.Count < Crafting.Stations.Count)
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + Prefab.name + (_recipes.Count > 0 ? "_" + _recipes.Count : "");
                _recipes.Add(recipe);
            }
            for (int i = 0; i < Crafting.Stations.Count; i++)
            {
                CraftingStationList.Station station = Crafting.Stations[i];
                Recipe recipe = _recipes[i];
                recipe.m_item = itemDrop;
                recipe.m_amount = CraftAmount;
                recipe.m_enabled = RecipesEnabled;
                recipe.m_craftingStation = PrefabManager.FindCraftingStation(station.Table);
                recipe.m_minStationLevel = station.Level;
                recipe.m_resources = RequiredItems.ToRequirements(db, Prefab.name);
                if (!db.m_recipes.Contains(recipe))
                {
                    db.m_recipes.Add(recipe);
                }
            }
        }

        public void AddTo(ZNetScene scene)
        {
            PrefabManager.AddToScene(scene, Prefab);
        }
    }

    public class CraftingStationList
    {
        private readonly Action _changed;

        public CraftingStationList(Action changed)
        {
            _changed = changed;
        }

        public readonly List<Station> Stations = new List<Station>();

        public void Add(CraftingTable table, int level)
        {
            Stations.Add(new Station { Table = table, Level = level });
            _changed();
        }

        public class Station
        {
            public CraftingTable Table;
            public int Level;
        }
    }

    public class RequiredResourceList
    {
        private readonly Action _changed;

        public RequiredResourceList(Action changed)
        {
            _changed = changed;
        }

        public readonly List<Requirement> Requirements = new List<Requirement>();

        public void Add(string itemName, int amount, int quality)
        {
            Requirements.Add(new Requirement { ItemName = itemName, Amount = amount, AmountPerLevel = quality });
            _changed();
        }

        // Items the database does not have are left out (with a warning).
        public Piece.Requirement[] ToRequirements(ObjectDB db, string forPrefab)
        {
            var result = new List<Piece.Requirement>();
            foreach (Requirement requirement in Requirements)
            {
                ItemDrop resource = db.GetItemPrefab(requirement.ItemName)?.GetComponent<ItemDrop>();
                if (resource == null)
                {
                    System.Console.WriteLine("[Warning:ItemManager] The item '" + requirement.ItemName + "' required by '" + forPrefab + "' does not exist.");
                    continue;
                }
                result.Add(new Piece.Requirement
                {
                    m_resItem = resource,
                    m_amount = requirement.Amount,
                    m_amountPerLevel = requirement.AmountPerLevel,
                    m_recover = true
                });
            }
            return result.ToArray();
        }

        public class Requirement
        {
            public string ItemName;
            public int Amount;
            public int AmountPerLevel;
        }
    }
}
