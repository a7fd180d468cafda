// Stands in for the game's Fireplace (campfire, torch, hearth; plain stand-in, not the real thing): fuel kept in its ZDO burns down
// with time; using it with the fuel item adds one through the RPC_AddFuel RPC.
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_secPerFuel <= 0f)
        {
            return;
        }
        // Fuel drops only while the owner's Update runs, by frame time, unlike the game, which
        // burns by the time elapsed since a stored last time and so also catches up on time that
        // passed unseen.
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel > 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
    }

    public bool IsBurning()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;
    }

    public string GetHoverText()
    {
        float fuel = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
        return Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.Ceil(fuel) + "/" + (int)m_maxFuel + " )");
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        Player player = user as Player;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1f)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuelName);
            }
            return false;
        }
        Inventory inventory = user.GetInventory();
        if (inventory.CountItems(fuelName) <= 0)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_outof " + fuelName);
            }
            return false;
        }
        // This stub shows no adding-fuel message before taking the item, unlike the game.
        inventory.RemoveItem(fuelName, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, fuel + 1f));
    }
}
