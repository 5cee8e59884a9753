// Stand-in for the modding library's (Jotunn) CommandManager: only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the mod's console commands and puts them into the game's Terminal: at the game's start and, after it, as
    /// soon as they are added. A command's name must be unique.
    /// </summary>
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();
        private readonly HashSet<ConsoleCommand> registered = new HashSet<ConsoleCommand>();

        private CommandManager() { }

        public bool AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return false;
            if (commands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.LogWarning($"CommandManager: a command named {cmd.Name} was already added");
                return false;
            }
            commands.Add(cmd);
            if (Main.Started) Register(cmd);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (var cmd in commands) Register(cmd);
        }

        private void Register(ConsoleCommand cmd)
        {
            if (registered.Contains(cmd)) return;
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help,
                args => cmd.Run(args.Args.Skip(1).ToArray(), args.Context),
                cmd.IsCheat, optionsFetcher: () => cmd.CommandOptionList() ?? new List<string>());
            registered.Add(cmd);
        }
    }
}
