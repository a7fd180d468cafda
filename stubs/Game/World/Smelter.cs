// Stands in for the game's Smelter (furnace, kiln, refinery; plain stand-in, not the real thing): ore and fuel are added through its
// RPCs and kept in its ZDO; while fuelled it turns one queued ore into its product every m_secPerProduct seconds.
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour, Hoverable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 3;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public ZNetView m_nview;

    private static readonly int s_queued = "queued".GetStableHashCode();
    private static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    private float m_updateTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer >= 1f)
        {
            m_updateTimer -= 1f;
            UpdateSmelter();
        }
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            foreach (ItemDrop.ItemData candidate in user.GetInventory().GetAllItems())
            {
                if (candidate.m_dropPrefab != null && GetItemConversion(candidate.m_dropPrefab.name) != null)
                {
                    item = candidate;
                    break;
                }
            }
        }
        if (item == null || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null)
        {
            Tell(user, "$msg_noprocessableitems");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            Tell(user, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        string fuelName = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        if (item == null)
        {
            foreach (ItemDrop.ItemData candidate in user.GetInventory().GetAllItems())
            {
                if (candidate.m_shared.m_name == fuelName)
                {
                    item = candidate;
                    break;
                }
            }
        }
        if (item == null || item.m_shared.m_name != fuelName)
        {
            Tell(user, "$msg_donthaveany " + fuelName);
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            Tell(user, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(s_queued);
        zdo.Set("item" + count, name);
        zdo.Set(s_queued, count + 1);
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (GetQueueSize() == 0 || GetFuel() < m_fuelPerProduct)
        {
            zdo.Set(s_bakeTimer, 0f);
            return;
        }
        // Each call adds exactly one second to the bake timer, so the smelter advances only while
        // it is being updated; the game adds the time passed since its last run, read from the
        // network clock, so it catches up after being unloaded.
        float timer = zdo.GetFloat(s_bakeTimer) + 1f;
        if (timer >= m_secPerProduct)
        {
            timer = 0f;
            string ore = RemoveOneOre();
            zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
            Spawn(ore, 1);
        }
        zdo.Set(s_bakeTimer, timer);
    }

    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        GameObject product = Object.Instantiate(conversion.m_to.gameObject, at.position, at.rotation);
        product.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + " ( $piece_smelter_ore " + GetQueueSize() + "/" + m_maxOre + ", $piece_smelter_fuel " + (int)GetFuel() + "/" + m_maxFuel + " )");
    }

    public string GetHoverName()
    {
        return m_name;
    }

    private static void Tell(Humanoid user, string text)
    {
        if (user is Player player)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }

    private float GetFuel()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    }

    private int GetQueueSize()
    {
        return m_nview.GetZDO().GetInt(s_queued);
    }

    private string RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(s_queued);
        string first = zdo.GetString("item0");
        for (int i = 1; i < count; i++)
        {
            zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        }
        zdo.Set(s_queued, count - 1);
        return first;
    }
}
