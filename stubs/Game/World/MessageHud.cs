// Stands in for the game's MessageHud (plain stand-in, not the real thing): the on-screen messages, recorded and printed, not drawn.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public List<string> m_messages = new List<string>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool localize = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        if (localize)
        {
            text = Localization.instance.Localize(text);
        }
        if (amount > 1)
        {
            text = text + " x" + amount;
        }
        m_messages.Add(text);
        GameStandIn.Show(type.ToString(), text);
    }
}
