// Stand-in for the modding library's (Jotunn) LocalizationManager: only what the plug-in calls.
using System;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the mod's translations and puts them into the game's Localization, each under its language: whenever
    /// translations are added and again at the game's start. The game's selected language also gets the English text of
    /// tokens the mod has no translation for in it.
    /// </summary>
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private const string DefaultLanguage = "English";
        private readonly CustomLocalization localization = new CustomLocalization();

        private LocalizationManager() { }

        /// <summary>The mod's translations.</summary>
        public CustomLocalization GetLocalization() => localization;

        internal void TranslationsAdded() => RegisterAll();

        internal void RegisterAll()
        {
            var game = Localization.instance;
            if (game == null) return;
            foreach (var language in localization.Languages)
                foreach (var word in language.Value)
                    game.AddWord(language.Key, word.Key, word.Value);

            var selected = game.GetSelectedLanguage();
            if (string.IsNullOrEmpty(selected) || string.Equals(selected, DefaultLanguage, StringComparison.OrdinalIgnoreCase)) return;
            if (!localization.Languages.TryGetValue(DefaultLanguage, out var english)) return;
            var own = localization.Languages.FirstOrDefault(l => string.Equals(l.Key, selected, StringComparison.OrdinalIgnoreCase)).Value;
            foreach (var word in english)
                if (own == null || !own.ContainsKey(word.Key))
                    game.AddWord(selected, word.Key, word.Value);
        }
    }
}
