// Stands in for the game's Console (the in-game console, a Terminal; plain stand-in, not the real thing). Note: it is a global type,
// so it hides System.Console in code that does not qualify the latter, as the game's does.
public class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Print(string text)
    {
        AddString(text);
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}
