/*
 * Runs the km_hugin console command, which lists Hugin's tips with their state, makes Hugin forget
 * all of them, or has him tell one again. It needs a local player and stops without one.
 * Switched-off tutorials or tips only add a warning, and the command carries on. The arguments are
 * trimmed, lowercased and stripped of blanks before the first word picks the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Elvatec.Content
{
    internal sealed class HuginCommand : ConsoleCommand
    {
        private const string Reset = "reset";

        public override string Name => "km_hugin";

        public override string Help
            => "Kinger's Feast: Hugin's tips – no argument lists them, reset forgets all, "
               + "<key> tells one again";

        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                context?.AddString("Hugin only talks to a character in the world.");
                return;
            }

            if (!Raven.m_tutorialsEnabled)
            {
                context?.AddString(
                    "Tutorials are switched off (Settings > Gameplay) – Hugin stays silent.");
            }

            if (!Hugin.Enabled)
            {
                context?.AddString(
                    "Hugin's tips are switched off in the Kinger's Feast config "
                    + "(Inhalte / HuginTipps).");
            }

            List<string> words = (args ?? Array.Empty<string>())
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim().ToLowerInvariant())
                .ToList();
            // When the argument array also holds the command name itself, it is dropped so that
            // the next word is read as the action.
            if (words.Count > 0 && words[0] == Name)
            {
                words.RemoveAt(0);
            }

            if (words.Count == 0)
            {
                foreach (Hugin.Tip tip in Hugin.Tips)
                {
                    // The first match wins: a tip without content shows "no content" even if it
                    // was already seen, and a told tip is never shown as "waiting".
                    string state = !Hugin.IsActive(tip.Key) ? "no content"
                        : player.HaveSeenTutorial(tip.Key) ? "told"
                        : Hugin.IsQueued(tip.Key) ? "waiting" : "new";
                    context?.AddString($"{tip.Key} [{state}] {tip.Label} – {tip.Trigger}");
                }
                return;
            }

            if (words[0] == Reset)
            {
                foreach (Hugin.Tip tip in Hugin.Tips)
                {
                    Hugin.Forget(player, tip.Key);
                }
                context?.AddString("Hugin forgot everything he told you.");
                return;
            }

            // The key can be typed with or without its km_ prefix, so "x" also finds "km_x".
            // Because the words are lowercased, only lowercase keys can match.
            Hugin.Tip picked = Hugin.Tips.FirstOrDefault(
                t => t.Key == words[0] || t.Key == "km_" + words[0]);
            if (picked == null)
            {
                context?.AddString($"Hugin knows no tip called '{words[0]}'.");
            }
            else if (!Hugin.IsActive(picked.Key))
            {
                context?.AddString(
                    $"Hugin has nothing to say about {picked.Key}: its content is missing.");
            }
            else
            {
                // Forgetting comes first so the tip counts as unseen again, and Show's result
                // decides which message is printed.
                Hugin.Forget(player, picked.Key);
                context?.AddString(Hugin.Show(picked.Key)
                    ? $"Hugin is on his way: {picked.Key}"
                    : $"Hugin cannot come right now: {picked.Key}");
            }
        }

        /// <summary>
        /// The completion options are every tip key followed by reset.
        /// </summary>
        public override List<string> CommandOptionList()
            => Hugin.Tips.Select(t => t.Key).Concat(new[] { Reset }).ToList();
    }
}
