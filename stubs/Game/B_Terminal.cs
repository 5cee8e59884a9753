// Stand-in for the game's console (Terminal with its command registry): only what the plug-in calls.
// A typed line runs the command named by its first word; cheat commands need "devcommands" first. Every line
// the console writes is kept and announced (the host prints it).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>A console that runs commands.</summary>
public partial class Terminal : MonoBehaviour
{
    /// <summary>The words of a typed line.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? string.Empty;
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        public int TryParameterInt(int parameterIndex, int defaultValue = 1)
        {
            return Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : defaultValue;
        }

        public bool HasArgumentAnywhere(string value, int firstIndexToCheck = 0, bool toLower = true)
        {
            for (int i = firstIndexToCheck; i < Args.Length; i++)
            {
                if ((toLower ? Args[i].ToLowerInvariant() : Args[i]) == value)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>A named command.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;

        private readonly ConsoleEvent m_action;
        private readonly ConsoleEventFailable m_actionFailable;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>
        /// alwaysRefreshTabOptions is dropped, and the options fetcher stored below is never
        /// called, so this stub offers no tab completion of command arguments, unlike the game's
        /// console, which fills argument choices from that fetcher.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description ?? string.Empty;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, (ConsoleEvent)null, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher,
                alwaysRefreshTabOptions, remoteCommand, onlyAdmin)
        {
            m_actionFailable = action;
        }

        /// <summary>Runs the command; a failable command's text answer is written to the console.</summary>
        public void RunAction(ConsoleEventArgs args)
        {
            if (m_action != null)
            {
                m_action(args);
            }
            else if (m_actionFailable != null)
            {
                object result = m_actionFailable(args);
                if (result is string text && args.Context != null)
                {
                    args.Context.AddString("<color=#8B0000>Error executing command: " + text + "</color>");
                }
            }
        }

        /// <summary>Whether the command may run now (cheats only after "devcommands").</summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            // Only the cheat flag decides here, and context is ignored, so IsNetwork, OnlyServer,
            // AllowInDevBuild and OnlyAdmin never block a command in this stub, unlike the game's
            // console, which also refuses commands by those flags.
            return skipAllowedCheck || !IsCheat || m_cheat;
        }
    }

    /// <summary>Every command by its lower-case name.</summary>
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Cheat commands are allowed.</summary>
    public static bool m_cheat;

    /// <summary>Raised for every line written to any console.</summary>
    public static event Action<string> OnLineAdded;

    private static bool s_initialized;

    /// <summary>The lines written to this console.</summary>
    public List<string> m_chatBuffer = new List<string>();

    public virtual void Awake()
    {
        InitTerminal();
    }

    /// <summary>Writes a line to the console.</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        OnLineAdded?.Invoke(text);
    }

    /// <summary>Runs the command the line names.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0)
        {
            return;
        }
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (command.IsValid(this, skipAllowedCheck))
            {
                command.RunAction(args);
            }
            else if (!silentFail)
            {
                AddString("'" + text + "' is not valid in the current context.");
            }
        }
        else if (!silentFail)
        {
            AddString("Unknown command: " + args[0]);
        }
    }

    /// <summary>Registers the game's own commands (once).</summary>
    public static void InitTerminal()
    {
        if (s_initialized)
        {
            return;
        }
        s_initialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                ConsoleCommand command = commands[name];
                if (!command.IsSecret && command.IsValid(args.Context))
                {
                    args.Context.AddString(command.Command + " - " + command.Description);
                }
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("spawn", "[name] [amount] [level] [p] - spawns an object; with p an item goes straight into the inventory",
            (ConsoleEventFailable)RunSpawn, isCheat: true);
        new ConsoleCommand("env", "[env] - forces a weather; without a name the game chooses again", args =>
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment(args.Length > 1 ? args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1).Trim() : string.Empty);
                args.Context.AddString("Setting debug environment: " + EnvMan.instance.m_debugEnv);
            }
        }, isCheat: true);
    }

    private static object RunSpawn(ConsoleEventArgs args)
    {
        if (args.Length < 2)
        {
            return "Missing name";
        }
        string name = args[1];
        int amount = args.TryParameterInt(2, 1);
        int level = args.TryParameterInt(3, 1);
        bool pickup = args.HasArgumentAnywhere("p", 2);
        Player player = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null && ObjectDB.instance != null)
        {
            prefab = ObjectDB.instance.GetItemPrefab(name);
        }
        if (prefab == null)
        {
            return "Missing object " + name;
        }
        if (pickup && player != null && prefab.GetComponent<ItemDrop>() != null)
        {
            player.GetInventory().AddItem(prefab, amount);
            args.Context.AddString("Spawning object " + name);
            return true;
        }
        Vector3 origin = player != null ? player.transform.position + player.transform.forward * 2f + Vector3.up : Vector3.zero;
        for (int i = 0; i < amount; i++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, origin + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            Character character = go.GetComponent<Character>();
            if (character != null && level > 1)
            {
                character.SetLevel(level);
            }
        }
        args.Context.AddString("Spawning object " + name);
        return true;
    }
}
