/*
 * Runs in-world checks of the mod's Hugin tips and reports each result through Ok, Fail and Info.
 * Run first takes the game's own tips out of the raven's static and temporary lists, turns
 * tutorials on and sets Hugin.Testing. It then works through synchronous steps and coroutines in a
 * fixed order: texts, facts, perches, real landings, and then the item, condition, drink, Hildir
 * and inventory triggers. Synchronous steps go through Step and coroutines through Guard, so a
 * crash in one is reported and the next one still runs. Spawned objects go into one shared list
 * that cleanup destroys, and the finally block restores the game's tips and the tutorial switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Elvatec.Content;
using UnityEngine;
using static Elvatec.Dev.WorldTest;

namespace Elvatec.Dev;

/// <summary>
/// World test for the mod's Hugin tips: texts, the facts they state, the landing
/// places on the stations, real landings and the triggers by item, condition,
/// drink and trader. The game's own tips are put aside meanwhile and restored after.
/// </summary>
internal static class WorldTestHugin
{
    /// <summary>
    /// Upper bound on the visible characters of topic plus text once rich-text tags are stripped;
    /// CheckTexts fails any tip above it.
    /// </summary>
    private const int MaxLength = 560;
    /// <summary>
    /// Seconds that Landing waits for Hugin to settle on one station's perch, polling every half
    /// second, before it gives up on the landing run.
    /// </summary>
    private const float LandTimeout = 15f;

    /// <summary>
    /// Saves the tutorial switch and copies of the game's own static and temporary tips before
    /// removing them, so that during the run only mod tips are left in the raven's lists.
    /// </summary>
    public static IEnumerator Run(Player player)
    {
        var tutorials = Raven.m_tutorialsEnabled;
        // The copies hold only non-mod entries, and these are what the finally block puts back;
        // mod static entries are never taken out.
        var staticTexts = Raven.m_staticTexts.Where(t => !Elvatec.Content.Hugin.IsOwnKey(t.m_key)).ToList();
        var tempTexts = Raven.m_tempTexts.Where(t => !Elvatec.Content.Hugin.IsOwnKey(t.m_key)).ToList();
        var placed = new List<GameObject>();

        // Forgets every mod tip on the player, sends Hugin away from a mod tip and destroys each
        // spawned object that still exists. The Where(g => g) uses Unity's null check, so an
        // object already destroyed during a step, such as the muted oven, is skipped.
        void CleanUp()
        {
            ForgetAll(player);
            SendAway();
            foreach (var g in placed.Where(g => g))
            {
                ZNetScene.instance!.Destroy(g);
            }

            placed.Clear();
        }

        // Mod static texts (registered perches) stay, but every temporary text goes, including
        // queued mod tips, so each check starts from an empty queue.
        Raven.m_staticTexts.RemoveAll(t => !Elvatec.Content.Hugin.IsOwnKey(t.m_key));
        Raven.m_tempTexts.Clear();
        // Forced on for the run; the saved value goes back in finally.
        Raven.m_tutorialsEnabled = true;
        // Testing lets Hugin speak in the test world. It is switched off once before
        // cleanup and again in finally, because the try block may never reach its end.
        Elvatec.Content.Hugin.Testing = true;
        try
        {
            // Starts from a player who has heard none of the mod tips, so every trigger can fire.
            ForgetAll(player);
            Step("Texte", CheckTexts);
            Step("Fakten", CheckFacts);
            Step("Landeplätze", CheckPerches);

            // Coroutines are stepped by hand here and their yields passed on, so Run waits through
            // their delays while Guard catches what they throw.
            var fall = Guard("Landung", Landing(player, placed));
            while (fall.MoveNext()) yield return fall.Current;
            Step("Item-Auslöser", () => CheckItems(player));
            Step("Bedingungen", () => CheckConditions(player));
            Step("Getränke", () => CheckDrinks(player));
            var hildir = Guard("Hildir", CheckHildir(player, placed));
            while (hildir.MoveNext()) yield return hildir.Current;
            var ticker = Guard("Inventar", CheckTicker(player));
            while (ticker.MoveNext()) yield return ticker.Current;
            Elvatec.Content.Hugin.Testing = false;

            Step("Aufräumen", CleanUp);
            // Gives the raven two seconds after cleanup before finally runs.
            yield return new WaitForSeconds(2f);
        }
        finally
        {
            Elvatec.Content.Hugin.Testing = false;
            Raven.m_tutorialsEnabled = tutorials;
            // On a normal run CleanUp runs a second time here; the list is already empty then, so
            // only the forgetting and sending away repeat.
            Step("Aufräumen", CleanUp);
            // A saved static text goes back only if its guide point still exists and it is not
            // already in the list, so no entry is doubled and texts tied to destroyed objects are
            // dropped.
            Raven.m_staticTexts.AddRange(staticTexts
                .Where(t => t.m_guidePoint && !Raven.m_staticTexts.Contains(t)).ToList());
            // Saved temporary tips go back unless the same reference is still queued.
            Raven.m_tempTexts.AddRange(tempTexts.Where(t => !Raven.m_tempTexts.Contains(t)).ToList());
        }
    }

    /// <summary>
    /// Runs one synchronous check; an exception becomes a Fail naming the step, and Run carries on
    /// with the next step.
    /// </summary>
    private static void Step(string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Fail($"Hugin, Schritt '{name}' abgestürzt: {e}");
        }
    }

    /// <summary>
    /// Wraps a coroutine so an exception from any of its steps becomes a Fail and ends only that
    /// coroutine. MoveNext and Current are read inside the try and the yield happens outside it,
    /// because C# allows no yield return inside a try block that has a catch clause.
    /// </summary>
    private static IEnumerator Guard(string name, IEnumerator routine)
    {
        while (true)
        {
            object? next;
            try
            {
                if (!routine.MoveNext())
                {
                    // A normal end of the wrapped routine ends the wrapper too.
                    yield break;
                }

                next = routine.Current;
            }
            catch (Exception e)
            {
                Fail($"Hugin, Ablauf '{name}' abgestürzt: {e}");
                yield break;
            }

            yield return next;
        }
    }

    /// <summary>
    /// Calls Forget for every tip key, so each one counts as unheard for this player again.
    /// </summary>
    private static void ForgetAll(Player player)
    {
        foreach (var tip in Elvatec.Content.Hugin.Tips)
        {
            Elvatec.Content.Hugin.Forget(player, tip.Key);
        }
    }

    /// <summary>
    /// The first Hugin in the world (not Munin).
    /// </summary>
    private static Raven? FindHugin() =>
        UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None)
            .FirstOrDefault(r => !r.m_isMunin);

    /// <summary>
    /// The same localization the game asks for when it shows the text.
    /// </summary>
    private static string Localized(string text) => Localization.instance.Localize(text);

    /// <summary>
    /// Clear his speech and send him off if he is showing one of the mod's tips.
    /// </summary>
    private static void SendAway()
    {
        // Does nothing when there is no Hugin in the world.
        var hugin = FindHugin();
        if (!hugin)
        {
            return;
        }

        // The speech bubble is cleared in every case, even for a game tip; only a mod tip is
        // dropped, and only a spawned raven is made to fly away.
        if (Chat.instance)
        {
            Chat.instance.ClearNpcText(hugin.gameObject);
        }

        if (hugin.m_currentText != null && Elvatec.Content.Hugin.IsOwnKey(hugin.m_currentText.m_key))
        {
            hugin.m_currentText = null;
            if (hugin.IsSpawned())
            {
                hugin.FlyAway(true);
            }
        }
    }

    /// <summary>
    /// Let him alight and listen to the tip. Returns why the tip does not
    /// look as if it was heard, or null.
    /// </summary>
    private static string? Tell(Player player, string key)
    {
        // Hands a queued tip straight to Hugin instead of waiting for him to land. It sets the
        // text, clears the talked and dialog flags, calls Interact and then asks Recorded what the
        // player now holds.
        var hugin = FindHugin();
        var text = Raven.m_tempTexts.FirstOrDefault(t => t.m_key == key);
        if (!hugin || text == null)
        {
            // A missing raven wins over a missing queue entry; "nicht eingereiht" means the key
            // was not in the temporary queue.
            return !hugin ? "kein Rabe" : "nicht eingereiht";
        }

        if (Chat.instance)
        {
            Chat.instance.ClearNpcText(hugin.gameObject);
        }

        hugin.m_currentText = text;
        hugin.m_hasTalked = false;
        hugin.m_dialogShown = false;
        hugin.Interact(player, false, false);
        // The bubble that Interact opened is cleared at once and the talk trigger is reset, so no
        // speech or animation carries over into the next check.
        if (Chat.instance)
        {
            Chat.instance.ClearNpcText(hugin.gameObject);
        }

        if (hugin.m_animator)
        {
            hugin.m_animator.ResetTrigger("talk");
        }

        // Only the raven's text is detached; the queue entry stays for the caller to remove.
        hugin.m_currentText = null;
        return Recorded(player, key);
    }

    /// <summary>
    /// Checks three things in order and returns the first that fails: the key is marked as seen,
    /// the compendium holds a known text under "$" plus the label token, and that text localizes
    /// fully.
    /// </summary>
    private static string? Recorded(Player player, string key)
    {
        if (!player.HaveSeenTutorial(key))
        {
            return "nicht im Charakter gemerkt";
        }

        if (!player.m_knownTexts.TryGetValue("$" + Elvatec.Content.Hugin.Token(key, "label"), out var known))
        {
            return "nicht im Kompendium";
        }

        var shown = Localized(known);
        // A shown text that still contains "[km_" counts as untranslated, and one under 80
        // characters counts as cut short; a 79-character text fails and an 80-character one
        // passes.
        return !shown.Contains("[km_") && shown.Length >= 80 ? null : "Kompendium-Text unvollständig";
    }

    // --- Texts and facts ---

    private static void CheckTexts()
    {
        // Problems are collected and reported in one Fail, while longest keeps the largest visible
        // length for the Ok line.
        var bad = new List<string>();
        var longest = 0;
        foreach (var tip in Elvatec.Content.Hugin.Tips)
        {
            // Every tip needs label, topic and text tokens; extra is checked only when the tip has
            // one.
            var parts = new List<string> { "label", "topic", "text" };
            if (tip.Extra != null)
            {
                parts.Add("extra");
            }

            foreach (var part in parts)
            {
                var shown = Localized("$" + Elvatec.Content.Hugin.Token(tip.Key, part));
                // A localized result that is blank, or that still holds "[km_" or "$", means the
                // token was not resolved.
                if (string.IsNullOrWhiteSpace(shown) || shown.Contains("[km_") || shown.Contains("$"))
                {
                    bad.Add($"{tip.Key}/{part} fehlt");
                }
            }

            // Length is measured on what the dialog shows: the topic, a newline, then the text.
            var text = Localized("$" + Elvatec.Content.Hugin.Token(tip.Key, "topic") + "\n" +
                                 Elvatec.Content.Hugin.TextOf(tip));
            // Rich-text tags are stripped before counting; "<b>Mead</b> is" counts as 7
            // characters, not 14.
            var visible = Regex.Replace(text, "<[^>]+>", string.Empty).Length;
            longest = Math.Max(longest, visible);
            if (text.Contains("[km_") || visible > MaxLength)
            {
                bad.Add($"{tip.Key}: {visible} Zeichen");
            }

            // Each tip needs a trigger description and a key that begins exactly with "km_",
            // compared ordinally.
            if (string.IsNullOrEmpty(tip.Trigger) || !tip.Key.StartsWith("km_", StringComparison.Ordinal))
            {
                bad.Add($"{tip.Key}: Schlüssel oder Auslöser-Beschreibung");
            }
        }

        // Duplicate keys show up as fewer distinct keys than tips.
        if (Elvatec.Content.Hugin.Tips.Select(t => t.Key).Distinct().Count() != Elvatec.Content.Hugin.Tips.Length)
        {
            bad.Add("doppelte Schlüssel");
        }

        if (bad.Count == 0)
        {
            Ok($"Hugin: {Elvatec.Content.Hugin.Tips.Length} Tipps mit Kompendium-Name, Überschrift und Text " +
               $"(längster {longest} Zeichen)");
        }
        else
        {
            Fail("Hugin-Texte: " + string.Join("; ", bad));
        }

        // Inactive tips are reported one by one, since they can never be shown.
        foreach (var tip in Elvatec.Content.Hugin.Tips.Where(t => !Elvatec.Content.Hugin.IsActive(t.Key)))
        {
            Fail($"Hugin {tip.Key}: ohne Inhalt, der Tipp kommt nie (Auslöser: {tip.Trigger})");
        }

        // Only reports whether the unlocalized text of the kitchen decoration tip includes the
        // extra paragraph; this line never fails.
        var extra = Elvatec.Content.Hugin.Find("km_decor");
        Info($"Hugin: {Elvatec.Content.Hugin.Tips.Count(t => Elvatec.Content.Hugin.IsActive(t.Key))} " +
             $"von {Elvatec.Content.Hugin.Tips.Length} Tipps aktiv, " +
             "Küchendeko-Tipp " +
             (Elvatec.Content.Hugin.TextOf(extra!).Contains("extra") ? "mit" : "ohne") +
             " Absatz zu den Komfort-Mets");
    }

    /// <summary>
    /// Compares numbers and names stated in tip texts with live game data: the chef hat offer and
    /// its effect, two recipes, the clay oven's fuel and burnt result, and the leviathan finds.
    /// </summary>
    private static void CheckFacts()
    {
        // The localized text of a tip, as the player would read it.
        string Said(string key) => Localized(Elvatec.Content.Hugin.TextOf(Elvatec.Content.Hugin.Find(key)!));

        var bad = new List<string>();
        if (Elvatec.Content.Hugin.IsActive("km_chefhat"))
        {
            // First throws when there is no offer for KM_ChefHat; Step then reports it as a crash
            // of this step.
            var hat = Elvatec.Content.ContentLoader.Offers.First(o => o.Item == "KM_ChefHat");
            var given = ObjectDB.instance.GetStatusEffect("KM_SE_ChefHat".GetStableHashCode()) as SE_Stats;
            var said = Said("km_chefhat");
            // The hat tip must name the trader and state the price as "N coins" as offered. The
            // status effect must raise the skill level by 20, and the text must say "by 20".
            if (!said.Contains($"{hat.Price} coins") || !said.Contains(hat.Trader) ||
                !given || !Mathf.Approximately(given!.m_skillLevelModifier, 20f) ||
                !said.Contains("by 20"))
            {
                bad.Add($"Kochmütze: {hat.Trader}, {hat.Price} Gold, " +
                        $"Kochkunst +{(given ? given!.m_skillLevelModifier : 0f):0}");
            }
        }

        if (Elvatec.Content.Hugin.IsActive("km_fellir"))
        {
            // RecipeProblem returns null when the recipe matches; those nulls are removed before
            // reporting.
            bad.Add(RecipeProblem("KM_Fellir", "forge", 2,
                ("Iron", 20), ("ElderBark", 10), ("KM_ElderHeartwood", 1), ("KM_HeartwoodKnot", 3)));
            var said = Said("km_fellir");
            // The chance 0.05 is written as odds: 1 / 0.05 = 20, so the text must contain "1 in 20
            // " with the trailing space, and also "5 times".
            var chance = $"1 in {Mathf.RoundToInt(1f / 0.05f)} ";
            if (!said.Contains(chance) || !said.Contains($"{Mathf.RoundToInt(5f)} times"))
            {
                bad.Add($"Fellir: Knollen-Chance {0.05f}, " +
                        $"Erfahrung +{Lumber.SkillGain} stehen anders im Tipp");
            }
        }

        // Njord's rod must come from a level 3 workbench with exactly these five ingredients.
        if (Elvatec.Content.Hugin.IsActive("km_njordrod"))
        {
            bad.Add(RecipeProblem("KM_NjordsRod", "piece_workbench", 3,
                ("FishingRod", 1), ("KM_NjordsLine", 1), ("KM_LeviathanPearl", 2), ("TrophySerpent", 1),
                ("SerpentScale", 6)));
        }

        // Skipped when the oven prefab or its CookingStation is missing.
        var oven = ZNetScene.instance.GetPrefab("KM_piece_ClayOven")?.GetComponent<CookingStation>();
        if (oven)
        {
            if (oven.m_fuelItem?.name != "Wood" || oven.m_overCookedItem?.name != "Coal")
            {
                bad.Add($"Lehmofen: Brennstoff {oven.m_fuelItem?.name ?? "-"}, " +
                        $"verkohlt zu {oven.m_overCookedItem?.name ?? "-"}");
            }
        }

        // Sorted ordinally so the comparison does not depend on the order ItemsFor returns; the
        // expected array is already in that order.
        var catches = Elvatec.Content.Hugin.ItemsFor("km_leviathan").OrderBy(id => id, StringComparer.Ordinal).ToList();
        var expected = new[]
        {
            "KM_BarnacleMeat", "KM_LavaBarnacles", "KM_LeviathanPearl", "KM_SeaCucumber", "KM_SeaSalt"
        };
        if (!catches.SequenceEqual(expected))
        {
            bad.Add("Leviathan-Funde: " + string.Join(", ", catches));
        }

        bad.RemoveAll(p => p == null);
        if (bad.Count == 0)
        {
            Ok("Hugin: Angaben in den Tipps stimmen (Kochmütze, Fellir- und Angel-Rezept, Lehmofen, Leviathan-Funde)");
        }
        else
        {
            Fail("Hugin, Tipp und Spiel weichen ab: " + string.Join("; ", bad));
        }
    }

    /// <summary>
    /// Finds the first recipe whose item prefab has the given name and compares its station,
    /// minimum level and ingredients with what the tip states. Both ingredient lists become sorted
    /// "Name xN" strings, so order does not matter; for Fellir the wanted side reads "ElderBark
    /// x10, Iron x20, KM_ElderHeartwood x1, KM_HeartwoodKnot x3". Returns null on a match,
    /// otherwise one line giving both sides.
    /// </summary>
    private static string? RecipeProblem(string item, string station, int level, params (string Item, int Amount)[] cost)
    {
        var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == item);
        if (!recipe)
        {
            return "Rezept " + item + " fehlt";
        }

        // An ingredient without an item shows as "?", so it still differs from any named one.
        var got = string.Join(", ", recipe.m_resources.Select(r =>
            $"{(r.m_resItem ? r.m_resItem.name : "?")} x{r.m_amount}").OrderBy(x => x));
        var wanted = string.Join(", ", cost.Select(c => $"{c.Item} x{c.Amount}").OrderBy(x => x));
        // A recipe without a station shows as "-".
        var place = $"{(recipe.m_craftingStation ? recipe.m_craftingStation.name : "-")} Stufe {recipe.m_minStationLevel}";
        var named = $"{station} Stufe {level}";
        return got == wanted && place == named
            ? null
            : $"{item}: {place}, {got} (der Tipp sagt {named}, {wanted})";
    }

    // --- Landing places ---

    private static void CheckPerches()
    {
        // For each tip bound to a station, the prefab must carry exactly one GuidePoint, counting
        // inactive children. That GuidePoint must hold this key as a non-Munin tutorial text with
        // priority 0 that is not always spawned, and it must point at the tip's topic, label and
        // text tokens. It must also be enabled, have a HuginPerch, offer a raven prefab containing
        // a Hugin and lie within 0.001 of the tip's perch position.
        foreach (var tip in Elvatec.Content.Hugin.Tips.Where(t => t.Station != null))
        {
            var station = ZNetScene.instance.GetPrefab(tip.Station!);
            var landing = station ? station.GetComponentsInChildren<GuidePoint>(true) : Array.Empty<GuidePoint>();
            // Two or more GuidePoints fail just like none, because own stays null.
            var own = landing.Length == 1 ? landing[0] : null;
            var text = own ? own.m_text : null;
            var prefab = own && own.m_ravenPrefab
                ? own.m_ravenPrefab.GetComponentsInChildren<Raven>(true).FirstOrDefault(r => !r.m_isMunin)
                : null;
            if (text == null || text.m_key != tip.Key || text.m_alwaysSpawn || !text.m_isTutorial ||
                text.m_munin || text.m_priority != 0 || text.m_topic != "$" + Elvatec.Content.Hugin.Token(tip.Key, "topic") ||
                text.m_label != "$" + Elvatec.Content.Hugin.Token(tip.Key, "label") ||
                text.m_text != "$" + Elvatec.Content.Hugin.Token(tip.Key, "text") ||
                !prefab || !own!.enabled || !own.GetComponent<HuginPerch>() ||
                Vector3.Distance(own.transform.localPosition, tip.Perch) >= 0.001f)
            {
                Fail($"Hugin: Landeplatz auf {tip.Station} stimmt nicht – {landing.Length} GuidePoints, " +
                     "Schlüssel " + string.Join("/", landing.Select(g => g.m_text?.m_key ?? "-")) +
                     ", Rabe " + (prefab ? "ja" : "nein"));
            }
            else
            {
                Ok($"Hugin: Landeplatz auf {tip.Station} bei {tip.Perch}, Rabe '{own.m_ravenPrefab!.name}', " +
                   "Tipp " + tip.Key + " nur einmal");
            }
        }
    }

    // --- Landings ---

    private static IEnumerator Landing(Player player, List<GameObject> placed)
    {
        // The view direction is flattened so the stations stand level; right is the horizontal
        // right of that direction.
        var forward = player.transform.forward;
        forward.y = 0f;
        forward.Normalize();
        var right = Vector3.Cross(Vector3.up, forward);
        // The station area lies 9 m ahead of the player and 7 m to the right.
        var spot = player.transform.position + forward * 9f + right * 7f;
        // The clay oven goes at spot and the quern 3.5 m further right, so spot + right * 1.75 is
        // the midpoint between them, where Clear is called with 7.
        Clear(spot + right * 1.75f, 7f);
        yield return null;

        // An oven placed while he is to stay silent must not register its landing place.
        if (Elvatec.Content.Hugin.IsActive("km_clayoven"))
        {
            // Testing is dropped only while this oven is placed, then set back at once even if
            // Place throws. The check is that the perch stays disabled and unregistered, because
            // it was placed while he was to stay silent.
            Elvatec.Content.Hugin.Testing = false;
            GameObject? mute;
            try
            {
                // The oven stands 5 m beyond spot and faces back toward the player.
                mute = Place("KM_piece_ClayOven", spot + forward * 5f, Quaternion.LookRotation(-forward));
            }
            finally
            {
                Elvatec.Content.Hugin.Testing = true;
            }

            if (mute)
            {
                placed.Add(mute!);
                // Two frames pass, so whatever runs when the oven is placed has happened before
                // the perch is inspected.
                yield return null;
                yield return null;
                var perch = Elvatec.Content.Hugin.FindPerch(mute, "km_clayoven");
                var registered = Raven.m_staticTexts.Any(t => t.m_guidePoint == perch);
                // Passing needs a perch that exists and is disabled, and whose GuidePoint is in no
                // static text.
                if (perch && !perch.enabled && !registered)
                {
                    Ok("Hugin: solange er schweigen soll, meldet ein neuer Lehmofen keinen Landeplatz an");
                }
                else
                {
                    Fail($"Hugin schweigt nicht: Landeplatz vorhanden {(bool)perch}, " +
                         $"abgeschaltet {perch && !perch.enabled}, " +
                         $"beim Raben angemeldet {registered}");
                }

                // Destroyed here but left in placed; the existence check in cleanup skips it.
                ZNetScene.instance!.Destroy(mute!);
                yield return null;
            }
        }

        // Each entry holds the tip, the placed station, the base name for its photos and the
        // camera distance.
        var stations = new List<(Elvatec.Content.Hugin.Tip Tip, GameObject Place, string Photo, float Distance)>();
        foreach (var (key, pos, photo, distance) in new[]
                 {
                     ("km_clayoven", spot, "hugin_lehmofen", 3.2f),
                     ("km_quern", spot + right * 3.5f, "hugin_handmuehle", 2.4f)
                 })
        {
            var tip = Elvatec.Content.Hugin.Find(key)!;
            // Only active tips get a station; an inactive one is skipped without a report.
            var prefab = Elvatec.Content.Hugin.IsActive(key)
                ? Place(tip.Station!, pos, Quaternion.LookRotation(-forward))
                : null;
            if (prefab)
            {
                placed.Add(prefab!);
                stations.Add((tip, prefab!, photo, distance));
            }
        }

        var told = 0;
        foreach (var (tip, place, photo, distance) in stations)
        {
            var guide = Elvatec.Content.Hugin.FindPerch(place, tip.Key);
            Raven? hugin = null;
            var arrived = false;
            // Polls every half second until Hugin's current text points at this perch and he is
            // spawned, or until LandTimeout runs out. Without a perch the loop never runs, and the
            // station fails at once.
            for (var until = Time.time + LandTimeout; guide && !arrived && Time.time < until;)
            {
                yield return new WaitForSeconds(0.5f);
                hugin = FindHugin();
                arrived = hugin && hugin!.m_currentText != null &&
                          hugin.m_currentText.m_guidePoint == guide && hugin.IsSpawned();
            }

            if (!arrived)
            {
                // The failure lists what may keep him away: whether he exists, his current tip and
                // visibility, how many mod perches are registered, the player's distance, monsters
                // within 4 m and a running raid.
                Fail($"Hugin landet nicht auf {tip.Station}: " +
                     $"Rabe {(hugin ? "da" : "fehlt")}, " +
                     $"sein Tipp {(hugin ? hugin!.m_currentText?.m_key ?? "-" : "-")}, " +
                     $"sichtbar {hugin && hugin!.IsSpawned()}, " +
                     $"Landeplätze angemeldet {Raven.m_staticTexts.Count(t => Elvatec.Content.Hugin.IsOwnKey(t.m_key))}, " +
                     $"Spieler {(guide ? Vector3.Distance(player.transform.position, guide.transform.position) : -1f):0.0} m entfernt, " +
                     $"Gegner am Platz {guide && LootSpawner.IsMonsterInRange(guide.transform.position, 4f)}, " +
                     $"Überfall {RandEventSystem.InEvent()}");
                // A failed landing ends the whole coroutine, so later stations and the return
                // check are skipped.
                yield break;
            }

            // Let him settle before the pictures.
            yield return new WaitForSeconds(2.5f);
            // atop is Hugin's distance from the perch; under 0.05 m counts as sitting on it.
            var atop = Vector3.Distance(hugin!.transform.position, guide.transform.position);
            // The height of the perch above the station's base, shown in the Ok line.
            var height = guide.transform.position.y - place.transform.position.y;
            var look = guide.transform.position + Vector3.up * 0.15f;
            // Both pictures aim 0.15 m above the perch, one from the front along forward and one
            // from the side along right, with the camera 0.7 m above the aim point.
            Photo(photo, look - forward * distance + Vector3.up * 0.7f, look);
            Photo(photo + "_seite", look - right * distance + Vector3.up * 0.7f, look);
            // Unlike Tell, this speaks to him where he landed, so the text he actually brought is
            // the one recorded.
            hugin.Interact(player, false, false);
            var recorded = Recorded(player, tip.Key);
            if (Chat.instance)
            {
                Chat.instance.ClearNpcText(hugin.gameObject);
            }

            if (atop < 0.05f && recorded == null)
            {
                told++;
                Ok($"Hugin landet auf {tip.Station} ({height:0.00} m über dem Boden) und erzählt: gemerkt und im " +
                   $"Kompendium als '{Localized("$" + Elvatec.Content.Hugin.Token(tip.Key, "label"))}' " +
                   $"– Fotos {photo}, {photo}_seite");
            }
            else
            {
                Fail($"Hugin auf {tip.Station}: {atop:0.00} m neben dem Landeplatz, nach dem Erzählen " +
                     (recorded ?? "gemerkt"));
            }

            hugin = null;
        }

        // The return check runs only when every placed station was told; with none or only some
        // told, the coroutine stops here.
        if (told == 0)
        {
            yield break;
        }

        if (told < stations.Count)
        {
            yield break;
        }

        // After six seconds Hugin must not be standing, unheard, on a static mod tip, and Show
        // must be false for both keys.
        yield return new WaitForSeconds(6f);
        var after = FindHugin();
        var standing = after && after.IsSpawned() && !after.m_hasTalked &&
                       after.m_currentText != null && after.m_currentText.m_static &&
                       Elvatec.Content.Hugin.IsOwnKey(after.m_currentText.m_key);
        var queued = stations.Any(s => Elvatec.Content.Hugin.Show(s.Tip.Key));
        if (!standing && !queued)
        {
            Ok("Hugin: nach dem Erzählen kommt er an Lehmofen und Handmühle nicht wieder");
        }
        else
        {
            Fail($"Hugin kommt trotz gehörtem Tipp wieder: auf der Station {standing}, neu eingereiht {queued}");
        }
    }

    // --- Items in the inventory ---

    private static List<ItemDrop.ItemData> One(string prefab)
    {
        // Wraps the prefab's item data in a one-element list, or returns an empty list when the
        // prefab or its ItemDrop is missing, so callers can check Count.
        var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        return item ? new List<ItemDrop.ItemData> { item!.m_itemData } : new List<ItemDrop.ItemData>();
    }

    /// <summary>
    /// Pending texts for a key.
    /// </summary>
    private static int Queued(string key) => Raven.m_tempTexts.Count(t => t.m_key == key);

    /// <summary>
    /// Hugin appears when an item supplied for a tip shows up in the inventory, and only then.
    /// </summary>
    private static void CheckItems(Player player)
    {
        // own is the first mod item that belongs to no tip's item list, so no tip of its own is
        // expected from it.
        var own = Elvatec.Content.ContentLoader.Items.Select(i => i.Id)
            .FirstOrDefault(id => Elvatec.Content.Hugin.Tips.All(t => !Elvatec.Content.Hugin.ItemsFor(t.Key).Contains(id)));
        ForgetAll(player);

        // The opening one is for the first Elvatec item only.
        Elvatec.Content.Hugin.CheckItems(One("Wood"));
        // Wood is a game item, so it must leave the queue without any mod tip.
        var quiet = !Raven.m_tempTexts.Any(t => Elvatec.Content.Hugin.IsOwnKey(t.m_key));
        // Fed twice: the welcome tip must be queued exactly once and be the only mod entry in the
        // queue.
        Elvatec.Content.Hugin.CheckItems(One(own));
        Elvatec.Content.Hugin.CheckItems(One(own));
        var welcomed = Queued("km_welcome") == 1 &&
                       Raven.m_tempTexts.Count(t => Elvatec.Content.Hugin.IsOwnKey(t.m_key)) == 1;
        var trouble = Tell(player, "km_welcome");
        // Tell leaves the entry queued, so it is removed here; the next call then shows whether a
        // heard tip is queued again.
        Raven.m_tempTexts.RemoveAll(t => t.m_key == "km_welcome");
        Elvatec.Content.Hugin.CheckItems(One(own));
        // Passing needs all four: silence for wood, one welcome entry, a recorded telling and no
        // new entry after hearing.
        if (quiet && welcomed && trouble == null && Queued("km_welcome") == 0)
        {
            Ok($"Hugin {"km_welcome"}: erstes Mod-Item ({own}) bringt die Begrüßung, Vanilla-Holz nicht; erzählt, " +
               "gemerkt, kein zweites Mal");
        }
        else
        {
            Fail($"Hugin {"km_welcome"}: still bei Holz {quiet}, einmal eingereiht bei {own} {welcomed}, " +
                 $"nach dem Erzählen {trouble ?? "gemerkt"}, danach wieder eingereiht {Queued("km_welcome") > 0}");
        }

        // Each active tip with a fixed item list or an item prefix gets the same round. Each of
        // its items must queue it, one telling must record it, and afterwards no item may queue it
        // again.
        foreach (var tip in Elvatec.Content.Hugin.Tips.Where(t =>
                     (t.Items.Length > 0 || t.ItemPrefix != null) && Elvatec.Content.Hugin.IsActive(t.Key)))
        {
            var ids = Elvatec.Content.Hugin.ItemsFor(tip.Key);
            var unmoved = new List<string>();
            foreach (var id in ids)
            {
                // Forgotten before each item, and after two calls the key must have exactly one
                // queue entry, so a repeat never adds a second one.
                Elvatec.Content.Hugin.Forget(player, tip.Key);
                Elvatec.Content.Hugin.CheckItems(One(id));
                Elvatec.Content.Hugin.CheckItems(One(id));
                if (Queued(tip.Key) != 1)
                {
                    unmoved.Add(id);
                }
            }

            // A tip whose item list turns out empty is reported as having no trigger item.
            var tell = ids.Count > 0 ? Tell(player, tip.Key) : "kein Auslöser-Item";
            Raven.m_tempTexts.RemoveAll(t => t.m_key == tip.Key);
            foreach (var id in ids)
            {
                Elvatec.Content.Hugin.CheckItems(One(id));
            }

            var again = Queued(tip.Key) > 0;
            // Items named in the tip but not returned by ItemsFor are listed as missing.
            var missing = tip.Items.Where(id => !ids.Contains(id)).ToList();
            if (unmoved.Count == 0 && tell == null && !again && missing.Count == 0)
            {
                Ok($"Hugin {tip.Key}: {ids.Count} Auslöser ({string.Join(", ", ids)}) – eingereiht, erzählt, " +
                   "gemerkt, kein zweites Mal");
            }
            else
            {
                Fail($"Hugin {tip.Key}: ohne Wirkung {string.Join(", ", unmoved)}; " +
                     $"fehlende Items {string.Join(", ", missing)}; " +
                     $"nach dem Erzählen {tell ?? "gemerkt"}; danach wieder eingereiht {again}");
            }

            // Reset so the tip is unheard again for later checks.
            Elvatec.Content.Hugin.Forget(player, tip.Key);
        }

        ForgetAll(player);
    }

    /// <summary>
    /// For tips bound to a condition: Kochkunst or a building being known.
    /// </summary>
    private static void CheckConditions(Player player)
    {
        // The chef hat round has three phases. Below cooking 10, with the hat unknown, the tip
        // must stay out of the queue. At 10 or more it must be queued once and not again after
        // being heard. Once the hat's token is a known material, it must not be queued.
        if (Elvatec.Content.Hugin.IsActive("km_chefhat"))
        {
            // The hat counts as owned when its "$" token is in the player's known materials; the
            // current state is saved for finally.
            var token = "$" + Elvatec.Content.ContentLoader.Token("KM_ChefHat");
            var known = player.m_knownMaterial.Contains(token);
            var skill = player.GetSkills().GetSkill(Skills.SkillType.Cooking);
            var before = skill.m_level;
            try
            {
                player.m_knownMaterial.Remove(token);
                skill.m_level = 0f;
                Elvatec.Content.Hugin.Forget(player, "km_chefhat");
                // If the reported level is still 10 or more after setting it to 0, this phase is
                // not judged, and the Ok line leaves out "darunter nicht".
                var withoutSkill = player.GetSkills().GetSkillLevel(Skills.SkillType.Cooking) < 10f;
                Elvatec.Content.Hugin.Check(player);
                var queuedWithoutSkill = withoutSkill && Elvatec.Content.Hugin.IsQueued("km_chefhat");

                // Raises the skill to at least 10; a player above 10 keeps the higher level.
                skill.m_level = Mathf.Max(before, 10f);
                Elvatec.Content.Hugin.Forget(player, "km_chefhat");
                Elvatec.Content.Hugin.Check(player);
                Elvatec.Content.Hugin.Check(player);
                var offered = Queued("km_chefhat") == 1;
                var trouble = Tell(player, "km_chefhat");
                Raven.m_tempTexts.RemoveAll(t => t.m_key == "km_chefhat");
                Elvatec.Content.Hugin.Check(player);
                var again = Elvatec.Content.Hugin.IsQueued("km_chefhat");

                // Forgotten again, so in the owned phase only ownership can keep the tip away.
                Elvatec.Content.Hugin.Forget(player, "km_chefhat");
                player.m_knownMaterial.Add(token);
                Elvatec.Content.Hugin.Check(player);
                var whenOwned = Elvatec.Content.Hugin.IsQueued("km_chefhat");
                if (!queuedWithoutSkill && offered && trouble == null && !again && !whenOwned)
                {
                    Ok($"Hugin {"km_chefhat"}: kommt, sobald Haldor die Mütze anbietet " +
                       "(Kochkunst 10" +
                       (withoutSkill ? ", darunter nicht" : string.Empty) + "), nicht für Besitzer; " +
                       "erzählt, gemerkt, kein zweites Mal");
                }
                else
                {
                    Fail($"Hugin {"km_chefhat"}: ohne Kochkunst eingereiht {queuedWithoutSkill}, mit Angebot einmal eingereiht " +
                         $"{offered}, nach dem Erzählen {trouble ?? "gemerkt"}, danach wieder {again}, " +
                         $"für Besitzer {whenOwned}");
                }
            }
            finally
            {
                // Skill level, known token and seen state go back however the round ended.
                skill.m_level = before;
                if (known)
                {
                    player.m_knownMaterial.Add(token);
                }
                else
                {
                    player.m_knownMaterial.Remove(token);
                }

                Elvatec.Content.Hugin.Forget(player, "km_chefhat");
            }
        }

        CheckPieceTip(player, "km_decor", "Küchendeko");
        CheckPieceTip(player, "km_honey", "Bienenstock");
    }

    /// <summary>
    /// Tips that appear once a building is "known": the kitchen decoration and the bee hive.
    /// Known means the piece is among the player's known recipes (it appears in the build menu).
    /// </summary>
    private static void CheckPieceTip(Player player, string key, string what)
    {
        // Inactive tips are skipped without a report.
        if (!Elvatec.Content.Hugin.IsActive(key))
        {
            return;
        }

        var pieces = Elvatec.Content.Hugin.PiecesFor(key);
        if (pieces.Count == 0)
        {
            Fail($"Hugin {key}: kein Bauteil ({what}) im Hammer-Menü gefunden");
            return;
        }

        // The pieces known beforehand are saved, so finally can restore exactly those.
        var already = pieces.Where(p => player.m_knownRecipes.Contains(p)).ToList();

        // Someone who already carries an item of the tip may hear him without the building.
        var own = Elvatec.Content.Hugin.ItemsFor(key).Any(id => Count(player, id) > 0);
        try
        {
            foreach (var piece in pieces)
            {
                player.m_knownRecipes.Remove(piece);
            }

            Elvatec.Content.Hugin.Forget(player, key);
            Elvatec.Content.Hugin.Check(player);
            var before = !own && Elvatec.Content.Hugin.IsQueued(key);

            Elvatec.Content.Hugin.Forget(player, key);
            // Only the first piece is made known, and that alone must queue the tip exactly once.
            player.m_knownRecipes.Add(pieces[0]);
            Elvatec.Content.Hugin.Check(player);
            Elvatec.Content.Hugin.Check(player);
            var offered = Queued(key) == 1;
            var trouble = Tell(player, key);
            Raven.m_tempTexts.RemoveAll(t => t.m_key == key);
            Elvatec.Content.Hugin.Check(player);
            var again = Elvatec.Content.Hugin.IsQueued(key);
            if (!before && offered && trouble == null && !again)
            {
                Ok($"Hugin {key}: kommt, sobald {what} im Baumenü steht ({pieces.Count} Bauteile, geprüft mit " +
                   Localized(pieces[0]) + "); erzählt, gemerkt, kein zweites Mal");
            }
            else
            {
                Fail($"Hugin {key}: ohne bekanntes Bauteil eingereiht {before}, mit Bauteil einmal eingereiht {offered}, " +
                     $"nach dem Erzählen {trouble ?? "gemerkt"}, danach wieder {again}");
            }
        }
        finally
        {
            // Removes every piece, then adds back only those known before, leaving the known
            // recipes as they were.
            foreach (var piece in pieces)
            {
                player.m_knownRecipes.Remove(piece);
            }

            foreach (var piece in already)
            {
                player.m_knownRecipes.Add(piece);
            }

            Elvatec.Content.Hugin.Forget(player, key);
        }
    }

    // --- Drinks ---

    private static void CheckDrinks(Player player)
    {
        // Which items count as a drink of the family and which do not.
        var mistook = new List<string>();
        // Each pair names an item and whether it must count as a family drink; a missing prefab is
        // skipped, not reported.
        foreach (var (item, family) in new[]
                 {
                     ("KM_MeadPorter", true), ("MeadStrength", true), ("KM_Surstromming", false),
                     ("Honey", false), ("MeadHealthMinor", false)
                 })
        {
            if (One(item).Count == 1 && Elvatec.Content.Hugin.IsFamilyDrink(One(item)[0]) != family)
            {
                mistook.Add(item);
            }
        }

        var inventory = player.GetInventory();
        var seman = player.GetSEMan();
        // Drinks one KM_MeadPorter from the real inventory and returns whether it was consumed.
        // Running effects in the porter's consume category are removed first, so none of them
        // stands in the way. A bottle that was not consumed is taken back out, and the porter
        // effect is removed afterwards.
        bool Drink()
        {
            // With no category, because the prefab or its effect is missing, the empty check
            // filters out every effect and nothing is removed.
            var sameFood = One("KM_MeadPorter").Count == 1 ? One("KM_MeadPorter")[0].m_shared.m_consumeStatusEffect?.m_category : null;
            foreach (var effect in seman.GetStatusEffects().Where(m => m && !string.IsNullOrEmpty(sameFood) && m.m_category == sameFood).ToList())
            {
                seman.RemoveStatusEffect(effect.NameHash(), true);
            }

            var drink = inventory.AddItem("KM_MeadPorter", 1, 1, 0, 0L, string.Empty, false, false);
            // drink is null when the inventory could not take the item, and then nothing is
            // consumed.
            var consumed = drink != null && player.ConsumeItem(inventory, drink, false);
            if (drink != null && !consumed)
            {
                inventory.RemoveItem(drink);
            }

            seman.RemoveStatusEffect("KM_SE_MeadPorter".GetStableHashCode(), true);
            return consumed;
        }

        // The first drink must queue km_drinks once. After it is told and removed, a second drink
        // must not queue it again.
        Elvatec.Content.Hugin.Forget(player, "km_drinks");
        var plain = Drink();
        var when = Queued("km_drinks") == 1;
        // Tell is tried only when the tip was queued; otherwise the reason is set directly.
        var trouble = when ? Tell(player, "km_drinks") : "nicht eingereiht";
        Raven.m_tempTexts.RemoveAll(t => t.m_key == "km_drinks");
        var again = Drink();
        var most = Elvatec.Content.Hugin.IsQueued("km_drinks");
        Elvatec.Content.Hugin.Forget(player, "km_drinks");
        if (mistook.Count == 0 && plain && again && when && trouble == null && !most)
        {
            Ok($"Hugin km_drinks: kommt beim ersten Familien-Getränk (KM_MeadPorter); erzählt, gemerkt, beim " +
               "zweiten Met kein zweites Mal");
        }
        else
        {
            Fail($"Hugin {"km_drinks"}: falsch eingeordnet {string.Join(", ", mistook)}; getrunken {plain}/{again}, " +
                 $"eingereiht {when}, nach dem Erzählen {trouble ?? "gemerkt"}, danach wieder {most}");
        }
    }

    // --- Hildir ---

    private static IEnumerator CheckHildir(Player player, List<GameObject> placed)
    {
        // An inactive Hildir tip means no check and no report.
        if (!Elvatec.Content.Hugin.IsActive("km_hildir"))
        {
            yield break;
        }

        var hildir = ZNetScene.instance!.GetPrefab("Hildir");
        if (!hildir)
        {
            Fail($"Hugin km_hildir: Prefab Hildir fehlt");
            yield break;
        }

        // Hildir is spawned 34 m to the player's left and added to placed, so cleanup removes her.
        var spot = player.transform.position - player.transform.right * 34f;
        var npc = UnityEngine.Object.Instantiate(hildir!, spot, Quaternion.identity);
        placed.Add(npc);
        yield return null;
        var trader = npc.GetComponent<Trader>();
        Elvatec.Content.Hugin.Forget(player, "km_hildir");
        // Interacts with the trader, held or plain, and closes the store window if it opened.
        void Stand(bool hold)
        {
            trader.Interact(player, hold, false);
            if (StoreGui.instance)
            {
                StoreGui.instance.Hide();
            }
        }

        // A held interaction must not queue the tip. Two plain ones must queue it exactly once,
        // and one more after the telling must not queue it again.
        Stand(true);
        var early = Elvatec.Content.Hugin.IsQueued("km_hildir");
        Stand(false);
        Stand(false);
        var when = Queued("km_hildir") == 1;
        var trouble = when ? Tell(player, "km_hildir") : "nicht eingereiht";
        Raven.m_tempTexts.RemoveAll(t => t.m_key == "km_hildir");
        Stand(false);
        var most = Elvatec.Content.Hugin.IsQueued("km_hildir");
        if (Chat.instance)
        {
            Chat.instance.ClearNpcText(npc);
        }

        Elvatec.Content.Hugin.Forget(player, "km_hildir");
        if (!early && when && trouble == null && !most)
        {
            Ok($"Hugin {"km_hildir"}: kommt, wenn Hildirs Laden aufgeht; erzählt, gemerkt, beim nächsten Besuch " +
               "kein zweites Mal");
        }
        else
        {
            Fail($"Hugin {"km_hildir"}: schon beim Halten eingereiht {early}, beim Öffnen einmal eingereiht {when}, " +
                 $"nach dem Erzählen {trouble ?? "gemerkt"}, danach wieder {most}");
        }
    }

    /// <summary>
    /// An item handed over during play finds its way into the raven's queue on its own.
    /// </summary>
    private static IEnumerator CheckTicker(Player player)
    {
        // Picks the first active tip without a condition that has trigger items, none of which the
        // player carries, so the item added below is what should queue it.
        var tip = Elvatec.Content.Hugin.Tips.FirstOrDefault(t => t.Condition == null &&
            Elvatec.Content.Hugin.IsActive(t.Key) && Elvatec.Content.Hugin.ItemsFor(t.Key).Count > 0 &&
            Elvatec.Content.Hugin.ItemsFor(t.Key).All(b => Count(player, b) == 0));
        if (tip == null)
        {
            Info($"Hugin: kein Item-Tipp frei für die Probe mit echtem Inventar (der Spieler trägt schon alle Auslöser)");
            yield break;
        }

        var id = Elvatec.Content.Hugin.ItemsFor(tip.Key)[0];
        Elvatec.Content.Hugin.Forget(player, tip.Key);
        // Waits 2.5 s with the tip forgotten; if it is queued by then, something other than the
        // new item queued it and the check fails.
        yield return new WaitForSeconds(2.5f);
        var early = Elvatec.Content.Hugin.IsQueued(tip.Key);
        var item = player.GetInventory().AddItem(id, 1, 1, 0, 0L, string.Empty, false, false);
        // The deadline is 4 s plus one second of slack, polled every quarter second, and the Ok
        // line states 4 seconds.
        var until = Time.time + 4f + 1f;
        while (item != null && !Elvatec.Content.Hugin.IsQueued(tip.Key) && Time.time < until)
        {
            yield return new WaitForSeconds(0.25f);
        }

        var queued = Elvatec.Content.Hugin.IsQueued(tip.Key);
        // The item is taken out again and the tip forgotten before the result is reported.
        if (item != null)
        {
            player.GetInventory().RemoveItem(item);
        }

        Elvatec.Content.Hugin.Forget(player, tip.Key);
        if (item != null && !early && queued)
        {
            Ok($"Hugin {tip.Key}: {id} im Inventar, nach spätestens " +
               $"{4f:0} Sekunden von selbst eingereiht");
        }
        else
        {
            Fail($"Hugin {tip.Key}: {id} im Inventar {item != null}, vorher eingereiht {early}, danach eingereiht {queued}");
        }
    }
}
