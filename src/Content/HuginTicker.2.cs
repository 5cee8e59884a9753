/*
 * Watches the local player and shows Hugin tips for this mod. A MonoBehaviour polls Hugin.Check
 * every two seconds, and another disables its GuidePoint when Hugin is silent. Harmony postfixes
 * on consuming an item and on trader interaction call Hugin.Show with a fixed key. A console
 * command lists the tips, resets them or asks for one again. Each entry point catches its
 * exceptions and passes them to Hugin.LogOnce.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>Looks at the local player every two seconds while play is on.</summary>
    internal sealed class HuginTicker : MonoBehaviour
    {
        /// <summary>
        /// InvokeRepeating looks Tick up by its string name, so renaming Tick stops the polling
        /// without a compile error.
        /// </summary>
        private void Start() => InvokeRepeating("Tick", 2f, 2f);

        private void Tick()
        {
            // m_localPlayer is handed over as it is, even when there is no player.
            try { Hugin.Check(Player.m_localPlayer); }
            catch (System.Exception ex) { Hugin.LogOnce(ex); }
        }
    }

    /// <summary>Switches off the guide point it sits on while Hugin is kept silent.</summary>
    internal sealed class HuginPerch : MonoBehaviour
    {
        private void Awake()
        {
            try
            {
                GuidePoint point = GetComponent<GuidePoint>();
                // Silent is read once, at Awake, so later changes do not re-enable or disable the
                // point.
                if (point && Hugin.Silent) point.enabled = false;
            }
            catch (System.Exception ex) { Hugin.LogOnce(ex); }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class HuginPatches
    {
        [HarmonyLib.HarmonyPatch(typeof(Player), "ConsumeItem")]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterDrink(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                // __result is ConsumeItem's return value, so only a successful drink counts, and
                // only one by this client's own player.
                if (__result && __instance && __instance == Player.m_localPlayer && Hugin.IsFamilyDrink(item))
                    Hugin.Show("km_drinks");
            }
            catch (System.Exception ex) { Hugin.LogOnce(ex); }
        }

        [HarmonyLib.HarmonyPatch(typeof(Trader), "Interact")]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterShopOpened(Trader __instance, Humanoid character, bool hold)
        {
            try
            {
                // A held interaction is ignored, and the trader is matched by a case-sensitive
                // prefix of its object name.
                if (!hold && __instance && character && character == Player.m_localPlayer
                    && __instance.name.StartsWith("Hildir", System.StringComparison.Ordinal))
                    Hugin.Show("km_hildir");
            }
            catch (System.Exception ex) { Hugin.LogOnce(ex); }
        }
    }

    /// <summary>So the tips can be told again without digging in the savegame.</summary>
    internal sealed class HuginCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "km_hugin";
        public override string Help => "Kinger's Feast: Hugin's tips – no argument lists them, reset forgets all, <key> tells one again";

        private const string Reset = "reset";

        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            // Only a missing player stops the command; the two warnings below just inform and let
            // it run on.
            if (!player)                            { context?.AddString("Hugin only talks to a character in the world."); return; }
            if (!Raven.m_tutorialsEnabled)          context?.AddString("Tutorials are switched off (Settings > Gameplay) – Hugin stays silent.");
            if (!Hugin.Enabled)                     context?.AddString("Hugin's tips are switched off in the Kinger's Feast config (Inhalte / HuginTipps).");

            // Example: {"km_hugin", " Reset "} gives ["km_hugin", "reset"], and the next line
            // leaves ["reset"].
            var words = (args ?? new string[0]).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim().ToLowerInvariant()).ToList();
            if (words.Count > 0 && words[0] == Name) words.RemoveAt(0);   // the console includes the command name itself

            if (words.Count == 0)
            {
                foreach (Hugin.Tip tip in Hugin.Tips)
                    context?.AddString(tip.Key + " [" + (!Hugin.IsActive(tip.Key) ? "no content" : player.HaveSeenTutorial(tip.Key) ? "told" : Hugin.IsQueued(tip.Key) ? "waiting" : "new") + "] " + tip.Label + " – " + tip.Trigger);
                return;
            }

            if (words[0] == Reset)
            {
                foreach (Hugin.Tip tip in Hugin.Tips)
                    Hugin.Forget(player, tip.Key);
                context?.AddString("Hugin forgot everything he told you.");
                return;
            }

            // A short name works too: "drinks" finds "km_drinks".
            Hugin.Tip chosen = Hugin.Tips.FirstOrDefault(t => t.Key == words[0] || t.Key == "km_" + words[0]);
            if (chosen == null)        { context?.AddString("Hugin knows no tip called '" + words[0] + "'."); return; }
            if (!Hugin.IsActive(chosen.Key)) { context?.AddString("Hugin has nothing to say about " + chosen.Key + ": its content is missing."); return; }

            // Forget comes before Show, and the reply depends only on Show's result.
            Hugin.Forget(player, chosen.Key);
            context?.AddString(Hugin.Show(chosen.Key) ? "Hugin is on his way: " + chosen.Key : "Hugin cannot come right now: " + chosen.Key);
        }

        /// <summary>
        /// Offered completions are every tip key plus the reset word.
        /// </summary>
        public override List<string> CommandOptionList() => Hugin.Tips.Select(t => t.Key).Concat(new[] { Reset }).ToList();
    }
}
