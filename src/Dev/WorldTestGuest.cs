/*
 * Runs in-world checks of the visiting skald and the herb trader, each reporting through
 * WorldTest.Ok or WorldTest.Fail with a German message. CheckPrefab looks up prefabs in ZNetScene
 * and ObjectDB, CheckTexts resolves localization tokens, and CheckClock and CheckChance call
 * Guest's time and chance functions at chosen points and compare the results with fixed
 * expectations. Needs and Leaves walk ContentLoader.Items recursively through stations,
 * ingredients and conversions. Teach and TeachAllLeaves add material names to the player, and
 * Restore rebuilds the player's recipes, materials and read scrolls from lists the caller saved
 * beforehand.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Elvatec.Content;
using Elvatec.Content.Biomes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Elvatec.Dev
{
    /// <summary>
    /// The guest's contracts, as far as one can test without a visit: the prefab, the outfits,
    /// the effects, the texts, the clock and the odds.
    /// </summary>
    internal static partial class WorldTestGuest
    {
        const string Fire = "fire_pit", Bench = "piece_workbench", BedPiece = "bed";
        const string WrongDish = "CookedMeat", NoDish = "Wood";

        /// <summary>Puts the player's learnings and read scrolls back as they were.</summary>
        static void Restore(Player player, List<string> recipes, List<string> materials,
                            List<ScrollDef> readScrolls)
        {
            // Every scroll is forgotten first, and only then are both sets cleared and refilled
            // from the saved lists, so whatever Forget leaves behind is wiped as well. Read
            // scrolls are marked again by their unique key.
            foreach (ScrollDef scroll in Secrets.Scrolls) SecretRecipes.Forget(player, scroll);
            player.m_knownRecipes.Clear(); player.m_knownMaterial.Clear();
            foreach (string id in recipes) player.m_knownRecipes.Add(id);
            foreach (string id in materials) player.m_knownMaterial.Add(id);
            foreach (ScrollDef scroll in readScrolls) player.AddUniqueKey(scroll.UniqueKey);
        }

        /// <summary>
        /// Resolves $tokens in the current language. Broken then inspects the result for leftover
        /// tokens or inserts.
        /// </summary>
        static string Localized(string text) => Localization.instance.Localize(text);

        /// <summary>Her prefab, her outfits, the outfits' parts, the effects and her singing.</summary>
        static void CheckPrefab()
        {
            // her prefab: like the player, but neither character, nor body, nor prey
            GameObject prefab = ZNetScene.instance.GetPrefab("KM_Skald");
            // A missing prefab (Unity's overloaded bool) or a guest not yet set up makes every
            // later check meaningless, so the method fails once and returns.
            if (!prefab || !Guest.Ready)
            {
                WorldTest.Fail($"Skalde: Prefab {"KM_Skald"} fehlt (bereit: {Guest.Ready})");
                return;
            }
            // Problems are collected, not reported one by one, so a single Ok or Fail line sums up
            // the whole prefab.
            List<string> bad = new List<string>();
            ZNetView net = prefab.GetComponent<ZNetView>();
            // The network view must exist and be persistent.
            if (!net || !net.m_persistent) bad.Add("kein dauerhaftes Netz-Objekt");
            if (!prefab.GetComponent<GuestVisitor>() || !prefab.GetComponent<VisEquipment>()
                || !prefab.GetComponent<CapsuleCollider>()
                || !prefab.GetComponentInChildren<Animator>(true)
                || !prefab.GetComponentInChildren<GuestPose>(true)) bad.Add("Gast, Kleider, Kollider, Animator oder Haltung fehlt");
            (string name, Component c)[] taken =
            {
                ("Character", prefab.GetComponentInChildren<Character>(true)),
                ("BaseAI", prefab.GetComponentInChildren<BaseAI>(true)),
                ("Rigidbody", prefab.GetComponentInChildren<Rigidbody>(true)),
                ("PlayerController", prefab.GetComponentInChildren<PlayerController>(true)),
                ("Skills", prefab.GetComponentInChildren<Skills>(true)),
                ("Talker", prefab.GetComponentInChildren<Talker>(true)),
                ("ZSyncTransform", prefab.GetComponentInChildren<ZSyncTransform>(true)),
                ("ZSyncAnimation", prefab.GetComponentInChildren<ZSyncAnimation>(true)),
                ("CharacterAnimEvent", prefab.GetComponentInChildren<CharacterAnimEvent>(true)),
                ("FootStep", prefab.GetComponentInChildren<FootStep>(true)),
                ("CharacterDrop", prefab.GetComponentInChildren<CharacterDrop>(true)),
                ("Trader", prefab.GetComponentInChildren<Trader>(true))
            };
            // A found component converts to true, so each entry that found one, including one on
            // an inactive child because of the true argument, adds "hat noch" plus its name.
            bad.AddRange(taken.Where(c => c.c).Select(c => "hat noch " + c.name));
            if (bad.Count == 0) WorldTest.Ok("Skalde: Prefab KM_Skald ist harmlos – kein Character, keine KI, kein Körper, keine Beute; dauerhaft im Netz");
            else WorldTest.Fail("Skalde, Prefab: " + string.Join("; ", bad));
            // The shared Player prefab must still have its Player, body, animation sync and
            // animation-event parts and must not carry a GuestVisitor. Together with the check
            // above, this shows the guest setup left the vanilla player untouched.
            GameObject vanilla = ZNetScene.instance.GetPrefab("Player");
            if (vanilla && vanilla.GetComponent<Player>() && vanilla.GetComponent<Rigidbody>()
                && vanilla.GetComponent<ZSyncAnimation>() && vanilla.GetComponentInChildren<CharacterAnimEvent>(true)
                && !vanilla.GetComponent<GuestVisitor>()) WorldTest.Ok("Skalde: das Spieler-Prefab ist unverändert (Player, Körper, Animations-Empfänger)");
            else WorldTest.Fail("Skalde: das Spieler-Prefab hat Teile verloren oder trägt den Gast");

            // her outfits and the herb traders': every part of them is there
            List<string> gone = Guest.Looks.Concat(HerbTrade.Looks).SelectMany(l => new[] { l.Hair, l.Beard, l.Helmet, l.Chest, l.Legs, l.Cape, l.Hand }).Where(id => id != null && !ObjectDB.instance.GetItemPrefab(id)).Distinct().ToList();
            // The list above takes every outfit slot of both guests' looks. A null slot means that
            // slot stays empty and is skipped, and any other id that ObjectDB can't find is listed
            // once. The smoke puff must also exist and hold effects.
            if (gone.Count == 0 && Guest.Puff != null && Guest.Puff.HasEffects())
                WorldTest.Ok($"Skalde: {Guest.Looks.Length} Gestalten (dazu {HerbTrade.Looks.Length} Kräuterhändlerinnen), alle Kleider gibt es; " +
                    "Rauchwolke vorhanden");
            else WorldTest.Fail($"Skalde: fehlende Kleider {string.Join(", ", gone)}, Rauchwolke {Guest.Puff != null && Guest.Puff.HasEffects()}");

            // the herb trader: the same body, her own role
            GameObject herbalistPrefab = ZNetScene.instance.GetPrefab("KM_HerbalistGuest");
            // The ternary keeps GetComponent from being called on a missing prefab. A null
            // herbalist then fails the check below.
            GuestVisitor herbalist = herbalistPrefab ? herbalistPrefab.GetComponent<GuestVisitor>() : null;
            // The herb trader must carry the herbalist role and not the Dvergr role, and, like the
            // skald, must have no Character or Rigidbody but have outfits and a pose.
            if (Guest.HerbalistReady && herbalist && herbalist.Herbalist && !herbalist.Dvergr
                && !herbalistPrefab.GetComponentInChildren<Character>(true)
                && !herbalistPrefab.GetComponentInChildren<Rigidbody>(true)
                && herbalistPrefab.GetComponent<VisEquipment>() && herbalistPrefab.GetComponentInChildren<GuestPose>(true))
                WorldTest.Ok("Kräuterhändlerin: Prefab KM_HerbalistGuest wie der Skalde – kein Character, kein Körper, mit Kleidern und Haltung");
            else WorldTest.Fail($"Kräuterhändlerin: Prefab da {(bool)herbalistPrefab}, bereit {Guest.HerbalistReady}, Rolle {herbalist && herbalist.Herbalist}, " +
                $"Character {herbalistPrefab && herbalistPrefab.GetComponentInChildren<Character>(true)}");

            // Each song name is hashed with GetStableHashCode to find its status effect. The
            // effect must last between 600 and 1200 seconds and have an icon, and its name and
            // tooltip must localize without leftovers.
            List<string> broken = new List<string>();
            foreach (string song in Guest.Songs)
            {
                StatusEffect effect = ObjectDB.instance.GetStatusEffect(song.GetStableHashCode());
                bool ok = effect && effect.m_ttl >= 10 * 60 && effect.m_ttl <= 20 * 60 && effect.m_icon
                    && !Broken(Localized(effect.m_name)) && !Broken(Localized(effect.m_tooltip));
                if (!ok) broken.Add(song);
            }
            if (broken.Count == 0) WorldTest.Ok($"Skalde: {Guest.Songs.Length} Lieder als Effekte mit Icon, Name und Text, je 10–20 Minuten");
            else WorldTest.Fail("Skalde, Lieder unvollständig: " + string.Join(", ", broken));
        }

        /// <summary>Does a text still say something broken: a missing token or an unfilled insert?</summary>
        static bool Broken(string text) => string.IsNullOrWhiteSpace(text)
            || text.Contains("[km_") || text.Contains("$");

        /// <summary>Her and the herb trader's names, every line with its inserts and the interaction texts are translated;
        /// no pool of lines is empty.</summary>
        static void CheckTexts()
        {
            // The method counts every spoken line so the Ok message can report how many lines were
            // translated.
            List<string> broken = new List<string>();
            int lines = 0;
            for (int i = 0; i < Guest.Looks.Length; i++)
                if (Broken(Localized("$" + Guest.NameToken(i)))) broken.Add("Name " + i);
            for (int i = 0; i < HerbTrade.Looks.Length; i++)
                if (Broken(Localized("$" + HerbTrade.NameToken(i)))) broken.Add("Kräuterhändlerin, Name " + i);
            // These are sample values for the $1, $2 and $3 inserts. Their exact words don't
            // matter, only that each one shows up where its placeholder stood.
            string[] inserts = { "Tryffelsoppa", "2 Sommartryffel", "Lerugn" };
            foreach (KeyValuePair<string, string[]> pool in Guest.Lines)
            {
                for (int i = 0; i < pool.Value.Length; i++)
                {
                    lines++;
                    // Localize with an argument array fills $1 to $3 from the inserts. A line
                    // whose untranslated template contains "$2" must then contain "2
                    // Sommartryffel", and so on for the others.
                    string spoken = Localization.instance.Localize("$" + Guest.LineToken(pool.Key, i), inserts);
                    // The check reads the raw template in pool.Value[i], not the translation, to
                    // decide which inserts are required.
                    if (Broken(spoken) || Enumerable.Range(0, inserts.Length).Any(n =>
                        pool.Value[i].Contains("$" + (n + 1)) && !spoken.Contains(inserts[n])))
                        broken.Add($"{pool.Key} {i}");
                }
            }
            // the lines when spoken to again name the ingredients and the station as well
            broken.AddRange(new[] { "again", "dvergr_again" }.SelectMany(pool => Guest.Lines[pool]
                .Where(line => !line.Contains("$2") || !line.Contains("$3"))
                .Select(line => $"{pool} ohne Zutaten oder Station: '{line}'")));
            // Each interaction token must translate to something non-blank that has no leftover
            // [km_ or $.
            foreach (string token in new[] { "$km_guest_talk", "$km_guest_give", "$km_guest_gone",
                                             "$km_guest_arrived", "$km_guest_herbalist_arrived", "$km_guest_shop", "$km_guest_sell" })
                if (Broken(Localized(token))) broken.Add(token);
            // none of her or the herb trader's pools is empty
            string[] every = { "arrive", "wish", "again", "wrong", "full", "gift", "scroll", "song", "leave", "ouch", "idle",
                "herb_arrive", "herb_wish", "herb_again", "herb_wrong", "herb_sold", "herb_broke", "herb_full", "herb_gift", "herb_leave", "herb_ouch", "herb_idle" };
            // A pool counts as empty both when its key is missing and when its array has length
            // zero.
            broken.AddRange(every.Where(n => !Guest.Lines.ContainsKey(n) || Guest.Lines[n].Length == 0).Select(n => "Topf " + n + " leer"));
            if (broken.Count == 0) WorldTest.Ok($"Skalde: {Guest.Looks.Length} Namen und {lines} Sätze in {Guest.Lines.Count} Töpfen übersetzt, das Gericht wird " +
                "eingesetzt, auf Ansprache auch Zutaten und Station");
            else WorldTest.Fail("Skalde, Texte: " + string.Join("; ", broken));
        }

        /// <summary>Noon at half a day, sunrise a quarter in, evening from 0.65 to 0.95 of the day, leaving 90 s after the
        /// next sunrise, then the next evening window.</summary>
        static void CheckClock()
        {
            // The start must fall on the given day and at the evening's opening fraction, within
            // 0.001.
            bool Opens(double start, int on) =>
                Guest.DayOf(start) == on && Mathf.Abs(Guest.DayFraction(start) - Guest.EveningFrom) < 0.001f;
            double length = Guest.DayLength;
            // Seconds for a raw fraction of a day: At(7, 0.5) is 7.5 × DayLength. DayFraction is
            // not the identity, because raw 0.15 is expected to read as 0.25 (sunrise).
            double At(int day, double raw) => day * length + raw * length;
            float noon = Guest.DayFraction(At(7, 0.50));
            float dawn = Guest.DayFraction(At(7, 0.15));
            double eveningNow = At(7, 0.80);
            // An arrival at 7.80 and one just after midnight at 8.05 must both leave at day 8's
            // sunrise (raw 0.15) plus StayAfterSunrise, cut to whole seconds by the long cast.
            long leaves = Guest.LeaveTime(eveningNow);
            long lateLeaves = Guest.LeaveTime(At(8, 0.05));
            long sunrise = (long)(At(8, 0.15) + Guest.StayAfterSunrise);
            if (Mathf.Abs(noon - 0.5f) < 0.001f && Mathf.Abs(dawn - 0.25f) < 0.001f
                && Guest.IsEvening(eveningNow) && !Guest.IsEvening(At(7, 0.50)) && !Guest.IsEvening(At(7, 0.995))
                && !Guest.IsEvening(At(7, 0.10)) && leaves == sunrise && lateLeaves == sunrise
                && Guest.LeaveTime(At(8, 0.3)) == (long)(At(9, 0.15) + Guest.StayAfterSunrise))
                WorldTest.Ok($"Skalde, Uhr: Abend von {Guest.EveningFrom:0.00} bis {Guest.EveningTo:0.00} des Tages, Abschied " +
                    $"{Guest.StayAfterSunrise:0} s nach dem nächsten Sonnenaufgang (auch für Ankunft nach Mitternacht)");
            else WorldTest.Fail($"Skalde, Uhr: Mittag {noon:0.000}, Sonnenaufgang {dawn:0.000}, Abend {Guest.IsEvening(eveningNow)}, " +
                $"Abschied {leaves}/{lateLeaves} statt {sunrise}");
            // From noon the next window opens on day 7. At 7.99, after the window has closed, it
            // opens on day 8.
            double next = Guest.NextEvening(At(7, 0.50));
            double lateNext = Guest.NextEvening(At(7, 0.99));
            double nextNext = Guest.NextEvening(eveningNow);
            // During the window (7.80) NextEvening must give the start of the current window, on
            // day 7 and not later than now, rather than the next day's.
            if (Opens(next, 7) && Opens(lateNext, 8) && Opens(nextNext, 7) && nextNext <= eveningNow)
                WorldTest.Ok($"Skalde, Uhr: das nächste Abendfenster geht mittags in {(next - At(7, 0.50)) / 60:0.0} min auf, " +
                    "nach dem Fenster erst am nächsten Tag");
            else WorldTest.Fail($"Skalde, Uhr: nächstes Abendfenster (Sekunden ab Tag 7) mittags {next - At(7, 0):0}, nach dem Fenster " +
                $"{lateNext - At(7, 0):0}, während des Fensters {nextNext - At(7, 0):0} (Abend bei {eveningNow - At(7, 0):0})");
        }

        /// <summary>Evening k without a guest makes the day's chance 30 %, 50 %, 70 % and 90 % per try, then always one.</summary>
        static void CheckChance()
        {
            // These are the expected chances after 0 to 5 evenings without a guest. From the
            // fourth evening on the chance is 1.
            float[] expected = { 0.30f, 0.50f, 0.70f, 0.90f, 1f, 1f };
            List<float> chances = Enumerable.Range(0, expected.Length).Select(Guest.ArrivalChance).ToList();
            float noneYet = 1f; List<string> noneYetShares = new List<string>();
            // The running product is the share of tries with still no guest after 1 to 5 evenings:
            // 0.7, 0.35, 0.105, 0.0105, then 0.
            foreach (float c in chances.Take(5)) { noneYet *= 1f - c; noneYetShares.Add($"{noneYet:P1}"); }
            // A set ChanceOverride fails the check even when the curve matches, because a fixed
            // chance would replace the curve. Zip pairs each chance with its expected value.
            if (Guest.ChanceOverride == null && Enumerable.Zip(chances, expected, (got, want) => Mathf.Abs(got - want) < 0.001f).All(equal => equal))
                WorldTest.Ok("Skalde, Chance: nach 0–5 Abenden ohne Gast " + string.Join(" / ", chances.Select(c => $"{c:P0}"))
                    + "; nach 1–5 Würfen ist noch keiner gekommen: " + string.Join(" / ", noneYetShares));
            else WorldTest.Fail($"Skalde, Chance nach 0–5 Abenden ohne Gast: " + string.Join(" / ", chances.Select(c => $"{c:0.00}"))
                + $" statt 0,30 / 0,50 / 0,70 / 0,90 / 1 / 1 (feste Chance: {Guest.ChanceOverride?.ToString() ?? "keine"})");
        }

        /// <summary>Whether reaching <paramref name="id"/> takes any of <paramref name="gates"/>: itself, a station, or an ingredient.</summary>
        static bool Needs(string id, IEnumerable<string> gates, HashSet<string> seen = null)
        {
            // The seen set stops the recursion from revisiting an item, so a cyclic recipe ends
            // with false there.
            seen = seen ?? new HashSet<string>();
            // The gates are turned into a collection once, so each recursive Contains call doesn't
            // enumerate the source again.
            ICollection<string> wanted = gates as ICollection<string> ?? gates.ToList();
            if (wanted.Contains(id)) return true;
            // An id that isn't among the content items (a game item, for instance) counts only if
            // it is itself a gate.
            ItemDef def = ContentLoader.Items.FirstOrDefault(d => d.Id == id);
            if (def == null || !seen.Add(id)) return false;
            List<string> into = new List<string>();
            // Ingredients count only when the item has a station. Each conversion adds its station
            // (the cook station, the fermenter or the windmill) and its source, so asking about
            // "fermenter" is true for any dish with a fermented step anywhere below it.
            if (def.Station != null) into.AddRange(new[] { def.Station }.Concat(def.Ingredients.Select(i => i.Item)));
            if (def.CookFrom != null) into.AddRange(new[] { def.CookStation, def.CookFrom });
            if (def.FermentFrom != null) into.AddRange(new[] { "fermenter", def.FermentFrom });
            if (def.MillFrom != null) into.AddRange(new[] { "windmill", def.MillFrom });
            return into.Any(step => Needs(step, wanted, seen));
        }

        /// <summary>The raw materials under <paramref name="id"/>: whatever neither a station nor a conversion makes.</summary>
        static HashSet<string> Leaves(string id, HashSet<string> into = null, HashSet<string> seen = null)
        {
            into = into ?? new HashSet<string>();
            seen = seen ?? new HashSet<string>();
            // An id already visited adds nothing, which keeps shared ingredients and cycles from
            // recursing twice.
            if (!seen.Add(id)) return into;
            ItemDef def = ContentLoader.Items.FirstOrDefault(d => d.Id == id);
            List<string> below = new List<string>();
            if (def != null)
            {
                if (def.Station != null) below.AddRange(def.Ingredients.Select(i => i.Item));
                below.AddRange(new[] { def.CookFrom, def.FermentFrom, def.MillFrom }.Where(i => i != null));
            }
            // An item with nothing below it, including any id not in ContentLoader.Items, is a
            // leaf. For a dish made at a station from A and B, where A is cooked from C, the
            // result is {C, B}.
            if (below.Count == 0) into.Add(id);
            foreach (string step in below) Leaves(step, into, seen);
            return into;
        }

        /// <summary>
        /// Gives the item's shared name, the form that m_knownMaterial holds, or null when there is
        /// no prefab or no ItemDrop.
        /// </summary>
        static string MaterialName(string id) => ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;

        /// <summary>Gives <paramref name="player"/> the materials <paramref name="ids"/> are, so a test can cook them.</summary>
        static void Teach(Player player, IEnumerable<string> ids)
        {
            // Ids with no name are skipped, so unknown items are quietly not taught.
            foreach (string name in ids.Select(MaterialName).Where(n => n != null)) player.m_knownMaterial.Add(name);
        }

        /// <summary>Every material of every dish she teaches, as the player materials they are.</summary>
        static void TeachAllLeaves(Player player)
            => Teach(player, Guest.Dishes.SelectMany(d => Leaves(d.Id)).Distinct().ToList());
    }
}
