// Stand-in for the modding library's (Jotunn) ConsoleCommand and CustomLocalization: only what the plug-in calls.
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    /// <summary>A console command; CommandManager.AddConsoleCommand puts it into the game's Terminal.</summary>
    public abstract class ConsoleCommand
    {
        /// <summary>The word typed in the console.</summary>
        public abstract string Name { get; }

        /// <summary>The text the console's help shows.</summary>
        public abstract string Help { get; }

        /// <summary>A cheat command runs only with the game's dev commands on.</summary>
        public virtual bool IsCheat => false;

        /// <summary>Runs the command with the words after its name.</summary>
        public virtual void Run(string[] args, Terminal context) { }

        /// <summary>Words the console offers after the command name; null for none.</summary>
        public virtual List<string> CommandOptionList() => null;

        public override string ToString() => Name;
    }

    /// <summary>The mod's translations: per language, token (without "$") to text.</summary>
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Languages =
            new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (string.IsNullOrEmpty(language) || tokenValue == null) return;
            if (!Languages.TryGetValue(language, out var tokens))
                Languages[language] = tokens = new Dictionary<string, string>();
            foreach (var pair in tokenValue)
                tokens[pair.Key.TrimStart('$')] = pair.Value;
            LocalizationManager.Instance.TranslationsAdded();
        }
    }
}
