// Stands in for the game's Chat (a Terminal; plain stand-in, not the real thing): a line sent from its input field is said by the
// local player (shown as a chat line); a line starting with "/" runs as a console command.
public class Chat : Terminal
{
    public static Chat instance;

    public bool m_focused;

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

    public bool HasFocus()
    {
        return m_focused;
    }

    public void InputText()
    {
        string text = m_input.text;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        if (text.StartsWith("/"))
        {
            TryRunCommand(text.Substring(1));
            return;
        }
        SendText(text);
    }

    public void SendText(string text)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        AddString(name + ": " + text);
    }
}
