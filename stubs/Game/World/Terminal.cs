// Stands in for the game's Terminal (the base of the console and the chat; plain stand-in, not the real thing): console commands
// register themselves by name; a typed line is split into words and runs its command. This process is the server and its player
// an admin, so only cheat commands need "devcommands" first.
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length
        {
            get { return Args.Length; }
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyServer;
        public bool OnlyAdmin;

        private readonly ConsoleEvent m_action;

        /// <summary>
        /// isNetwork, isSecret and allowInDevBuild are accepted and dropped, so the help command
        /// here also lists commands marked secret, which the game leaves out of its help list.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyAdmin = false)
        {
            Command = command.ToLower();
            Description = description;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            OnlyAdmin = onlyAdmin;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;

    private static bool s_terminalInitialized;

    public GUIFramework.GuiInputField m_input;
    public List<string> m_chatBuffer = new List<string>();

    public virtual void Awake()
    {
        if (m_input == null)
        {
            m_input = gameObject.AddComponent<GUIFramework.GuiInputField>();
        }
        InitTerminal();
    }

    public void InitTerminal()
    {
        if (s_terminalInitialized)
        {
            return;
        }
        s_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort();
            foreach (string name in names)
            {
                args.Context.AddString(name + " - " + commands[name].Description);
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0)
        {
            return;
        }
        if (!commands.TryGetValue(args.Args[0].ToLower(), out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + args.Args[0]);
            }
            return;
        }
        if (!skipAllowedCheck && command.IsCheat && !m_cheat)
        {
            AddString("Cheats are not enabled: type devcommands first");
            return;
        }
        if (command.OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer()))
        {
            AddString("This command only works on the server");
            return;
        }
        command.RunAction(args);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        GameStandIn.Show(GetType().Name, text);
    }
}
