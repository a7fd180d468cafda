// Stands in for the game's Minimap, Menu and TextInput (plain stand-ins, not the real thing): the map keeps the pins added to it, the
// menu opens with Escape, and the text dialog hands the entered text to the requesting TextReceiver; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public Sprite m_icon;
        public RectTransform m_uiElement;
    }

    public static Minimap instance;

    public List<PinData> m_pins = new List<PinData>();
    public bool m_largeMapOpen;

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

    public void Update()
    {
        UpdatePins();
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_largeMapOpen;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        var pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin != null && pin.m_uiElement != null)
        {
            Object.Destroy(pin.m_uiElement.gameObject);
        }
        m_pins.Remove(pin);
    }

    /// <summary>
    /// Each pin gets an empty RectTransform object only on the first pass and is never moved,
    /// unlike the game, which places each pin's icon on the map to match its world position.
    /// </summary>
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                var element = new GameObject("pin");
                element.transform.SetParent(transform, false);
                pin.m_uiElement = element.AddComponent<RectTransform>();
            }
        }
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            m_visible = !m_visible;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput m_instance;

    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;

    public void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_queuedSign != null;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
    }

    public void OnEnter(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        if (sign != null)
        {
            sign.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
        }
    }
}
