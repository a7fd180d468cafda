// Stands in for the game's InventoryGui (the inventory and crafting screen), InventoryGrid, UITooltip and StoreGui (plain stand-ins, not the real thing): it opens and closes,
// lists the recipes of the craft tab (or the player's upgradable items in the upgrade tab) as rows, keeps the selected recipe and
// crafts it from the player's inventory, counting the crafted item type in the profile. Rows are plain GameObjects with a name Text; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject interfaceElement, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = interfaceElement;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }

        public ItemDrop.ItemData ItemData { get; }

        public GameObject InterfaceElement { get; }

        public bool CanCraft { get; }
    }

    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    public Text m_recipeName;
    public Transform m_recipeListRoot;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public Container m_currentContainer;

    private bool m_visible;
    private bool m_craftTab = true;

    public void Awake()
    {
        instance = this;
        m_playerGrid = gameObject.AddComponent<InventoryGrid>();
        var recipeName = new GameObject("RecipeName");
        recipeName.transform.SetParent(transform, false);
        m_recipeName = recipeName.AddComponent<Text>();
        m_recipeListRoot = new GameObject("RecipeList").transform;
        m_recipeListRoot.SetParent(transform, false);
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (Player.m_localPlayer != null)
        {
            m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        }
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_visible && player != null)
        {
            UpdateRecipe(player, Time.deltaTime);
        }
    }

    public bool InCraftTab()
    {
        return m_craftTab;
    }

    public void OnTabCraftPressed()
    {
        m_craftTab = true;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_craftTab = false;
        UpdateCraftingPanel();
    }

    public void UpdateCraftingPanel()
    {
        foreach (RecipeDataPair pair in m_availableRecipes)
        {
            Object.Destroy(pair.InterfaceElement);
        }
        m_availableRecipes.Clear();
        m_selectedRecipe = null;
        m_craftUpgradeItem = null;
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null)
        {
            return;
        }
        // Every enabled recipe that has an item is listed, whatever the player has learned or
        // stands near; the game lists only recipes the player knows that the nearby crafting
        // station, or crafting by hand, allows.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
            {
                continue;
            }
            if (InCraftTab())
            {
                AddRecipeToList(player, recipe, null, HaveRequirements(player, recipe, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                {
                    AddRecipeToList(player, recipe, item, HaveRequirements(player, recipe, item.m_quality + 1));
                }
            }
        }
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        var row = new GameObject("RecipeElement");
        row.transform.SetParent(m_recipeListRoot, false);
        var name = new GameObject("name");
        name.transform.SetParent(row.transform, false);
        string text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        if (item != null)
        {
            text += " +" + (item.m_quality + 1);
        }
        name.AddComponent<Text>().text = text;
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, row, canCraft));
    }

    public void SetRecipe(int index)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
        m_craftUpgradeItem = null;
        if (m_selectedRecipe != null && m_selectedRecipe.ItemData != null)
        {
            SetupUpgradeItem(m_selectedRecipe.Recipe, m_selectedRecipe.ItemData);
        }
    }

    public void SetupUpgradeItem(Recipe recipe, ItemDrop.ItemData item)
    {
        m_craftUpgradeItem = item;
    }

    /// <summary>
    /// Only the recipe name is shown here: no craft timer runs and DoCrafting is not called from
    /// this method, whereas the game's UpdateRecipe counts down the craft time once crafting is
    /// started and then crafts.
    /// </summary>
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe == null)
        {
            m_recipeName.text = "";
            return;
        }
        string text = Localization.instance.Localize(m_selectedRecipe.Recipe.m_item.m_itemData.m_shared.m_name);
        if (m_craftUpgradeItem != null)
        {
            text += " +" + (m_craftUpgradeItem.m_quality + 1);
        }
        m_recipeName.text = text;
    }

    public void DoCrafting(Player player)
    {
        if (m_selectedRecipe == null)
        {
            return;
        }
        Recipe recipe = m_selectedRecipe.Recipe;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!HaveRequirements(player, recipe, quality))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            int amount = requirement.GetAmount(quality);
            if (requirement.m_resItem != null && amount > 0)
            {
                inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount);
            }
        }
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
        }
        else
        {
            inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        }
        // The profile counts each item type crafted or upgraded.
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null)
        {
            if (profile.m_playerStats.Length == 0)
            {
                profile.m_playerStats = new[] { new PlayerProfile.PlayerStats() };
            }
            Dictionary<string, float> crafts = profile.m_playerStats[0].m_itemCraftStats;
            string itemName = recipe.m_item.m_itemData.m_shared.m_name;
            crafts.TryGetValue(itemName, out float crafted);
            crafts[itemName] = crafted + 1f;
        }
        UpdateCraftingPanel();
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null || grid.GetInventory() != player.GetInventory())
        {
            return;
        }
        if (player.IsItemEquiped(item))
        {
            player.UnequipItem(item);
        }
        else
        {
            player.EquipItem(item);
        }
    }

    private static bool HaveRequirements(Player player, Recipe recipe, int quality)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            int amount = requirement.GetAmount(quality);
            if (requirement.m_resItem != null && amount > 0 && player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < amount)
            {
                return false;
            }
        }
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), null, default(Vector2));
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// The anchor and fixedPosition arguments are ignored in this stub, unlike the game's tooltip,
    /// which uses them to place itself on screen.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public Trader m_trader;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_trader != null;
    }
}
