// Stands in for the game's Bed (plain stand-in, not the real thing): used at night it puts the player to bed; by day it shows
// that one cannot sleep yet.
using UnityEngine;

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player))
        {
            return false;
        }
        if (!EnvMan.IsNight())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        player.m_inBed = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return "$piece_bed";
    }

    public string GetHoverName()
    {
        return "$piece_bed";
    }
}
