// Stand-in for Valheim: Terminal with its command table, Console (typed lines run the matching command, output to the terminal) and Chat (NPC speech).
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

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
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        private ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            m_tabOptionsFetcher = optionsFetcher;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action?.Invoke(args);
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // Splits the typed line and runs the command named by its first word.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        AddString("> " + text);
        ConsoleEventArgs args = new ConsoleEventArgs(text.Trim(), this);
        // IsCheat, IsNetwork and OnlyServer are not checked and skipAllowedCheck is ignored, so
        // any registered command runs here; the game refuses cheat commands while cheats are off.
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.RunAction(args);
        }
        else if (!silentFail)
        {
            AddString("Unknown command " + args.Args[0]);
        }
    }

    public virtual void AddString(string text)
    {
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    private static Console s_instance;
    private static bool s_consoleEnabled;

    public static Console instance
    {
        get { return s_instance; }
    }

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void Print(string text)
    {
        AddString(text);
    }

    public static bool IsVisible()
    {
        // Always false in this stub, unlike the game, where this is true while the console is
        // open.
        return false;
    }

    public static void SetConsoleEnabledForThisSession()
    {
        s_consoleEnabled = true;
    }

    public static bool IsConsoleEnabled()
    {
        return s_consoleEnabled;
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus()
    {
        // Always false here, unlike the game, where it is true while the chat input has focus.
        return false;
    }

    // The speaker's name: a character's hover name, else the object's prefab name.
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        Character character = talker != null ? talker.GetComponent<Character>() : null;
        string name = character != null ? character.GetHoverName() : Utils.GetPrefabName(talker);
        if (!string.IsNullOrEmpty(topic))
        {
            name = Localization.instance.Localize(topic);
        }
        // offset, cullDistance, ttl and large are ignored: the line is printed instead of shown
        // over the talker.
        System.Console.WriteLine("[say] " + name + ": " + Localization.instance.Localize(text));
    }
}
