/*
 * Two console commands handle a visitor at the nearest fire. The cheat command parses its words
 * and then does one of three things: it explains the arrival conditions, it dismisses every live
 * visitor, or it picks a wished dish and a spot and summons one. The non-cheat command runs only
 * the explanation. Both share NearestHearth, which finds the closest qualifying fireplace within
 * 20 m, and Explain, which prints every line of Guest.ArrivalReport and then names the failing
 * conditions. Summoning needs a local player, ZNetScene and Guest.Ready, while explaining needs
 * only the first two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// km_guest [away|&lt;item id&gt;] — sofort den fahrenden Skalden am nächsten Feuer rufen
    /// (ohne Argument: vom dortigen Gerichte-Pool ausgewürfelt; mit Item-ID: dieses Gericht,
    /// wenn er es wünschen könnte). Mit "away" schickt er alle Skalden, die gerade in der Welt sind, fort.
    /// </summary>
    internal sealed class GuestCommand : ConsoleCommand
    {
        public override string Name => "km_guest";
        public override string Help =>
            "Kinger's Feast: summons the wandering skald to the nearest fire – 'why' checks every condition there " +
            "(also as km_guest_why, without devcommands), 'away' sends all off, <item id> sets his wish, " +
            "'dvergr' sends a dvergr from the mist instead, 'herbalist' the herb-wife who buys wild herbs";

        private const string Away = "away";
        private const string Why = "why";
        private const string Dvergr = "dvergr";
        private const string Herbalist = "herbalist";

        public override bool IsCheat => true; // bleibt Devmode-Kommando; km_guest_why ist das devcommand-freie Pendant

        public override void Run(string[] args, Terminal context)
        {
            var local = Player.m_localPlayer;
            if (!local || !ZNetScene.instance)
            {
                context?.AddString("The skald only visits a character in the world.");
                return;
            }

            // Null args become an empty list, and blank entries are dropped while the rest are
            // trimmed, so " away " becomes the single word "away".
            var words = (args ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToList();
            // Defensiv: ein vorangestellter Befehlsname kommt bei manchen Konsolenpfaden miteinrahmt.
            if (words.Count > 0 && words[0].ToLowerInvariant() == Name) words.RemoveAt(0);

            // RemoveAll strips every case-insensitive match wherever it stands, so in "cooked_meat
            // dvergr" the item id still ends up first. Repeating a flag has the same effect as
            // giving it once.
            var dvergr = words.RemoveAll(w => string.Equals(w, Dvergr, StringComparison.OrdinalIgnoreCase)) > 0; // dvergr auf beliebige Stelle
            var herb = words.RemoveAll(w => string.Equals(w, Herbalist, StringComparison.OrdinalIgnoreCase)) > 0; // herbalist ebenso
            // Only the first remaining word counts, and any further words are ignored.
            var word = words.Count > 0 ? words[0] : string.Empty;

            // 'why': erklären, nichts rufen.
            if (word.ToLowerInvariant() == Why)
            {
                // This is checked before Guest.Ready, so the explanation still works when
                // summoning would be refused.
                Explain(NearestHearth(local.transform.position), context);
                return;
            }

            if (!Guest.Ready)
            {
                context?.AddString("The skald only visits a character in the world.");
                return;
            }

            var origin = local.transform.position;

            if (word.ToLowerInvariant() == Away)
            {
                var away = 0;
                // The loop runs over a copy of Instances. Destroyed entries fail the Unity truth
                // test, and only visitors whose Dismiss returned true are counted.
                foreach (var g in GuestVisitor.Instances.ToList())
                    if (g && g.Dismiss()) away++;
                context?.AddString($"{away} skald(s) sent on their way.");
                return;
            }

            var fire = NearestHearth(origin);
            // The tier of the player's biome is the fallback tier for an explicit dish and the
            // tier a herbalist always uses.
            var biome = Loot.TierOfBiome(Heightmap.FindBiome(origin));

            (ItemDef Dish, LootTier Tier)? wish;
            if (word.Length > 0)
            {
                var dish = Guest.Dishes.FirstOrDefault(d => string.Equals(d.Id, word, StringComparison.OrdinalIgnoreCase));
                if (dish == null) { context?.AddString($"'{word}' is no dish he could wish for."); return; }
                // The id must match a dish in Guest.Dishes, ignoring case. The dish keeps its own
                // tier when Loot.TierOf knows it, and otherwise takes the biome tier.
                wish = (dish, Loot.TierOf(dish.Id) ?? biome);
            }
            else
                wish = Guest.PickWish(local, biome, new System.Random(), fire ? fire.transform.position : origin);

            // Only PickWish can give null here, because an unknown explicit dish has already
            // returned. PickWish searches around the fire, or around the player when no fire was
            // found.
            if (wish == null)
            {
                context?.AddString("He can think of nothing to wish for – you have not found the ingredients of any dish here yet.");
                return;
            }

            // Platz am Feuer — ohne erreichbaren Stuhl/Bank steht er halt neben dem Spieler.
            if (!fire || !Guest.FindSeat(fire.transform.position, out var at, out var lookAt))
            {
                // Zeroing y keeps a camera pitched up or down from tilting the fallback spot,
                // which lies 3 m ahead of the player on the ground plane.
                var fwd = local.transform.forward; fwd.y = 0f;
                at = origin + fwd.normalized * 3f;
                // The ground height is taken only when it lies within 2 m of the player's height.
                // Otherwise the spot keeps the player's y.
                if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(at, out var gy, 3) && Mathf.Abs(gy - origin.y) < 2f) at.y = gy;
                // The visitor is turned to face back toward the player.
                lookAt = Quaternion.LookRotation(-fwd.normalized);
            }

            // A herbalist uses the biome tier instead of the dish tier. Dvergr or herbalist form
            // is forced either by the word flags or by an override of at least 1.
            var visitor = Guest.Summon(at, lookAt, wish.Value.Dish.Id, herb ? biome : wish.Value.Tier, -1, true,
                dvergr || Guest.DvergrOverride >= 1f, herb || Guest.HerbalistOverride >= 1f);
            context?.AddString(!visitor ? "He could not come."
                : visitor.Herbalist ? $"{visitor.DisplayName} buys herbs ({visitor.Purse} coins in her purse)."
                : $"{visitor.DisplayName} wishes for {Guest.ItemName(wish.Value.Dish.Id)}.");
        }

        // die Worte, die die Konsole vervollständigt
        public override List<string> CommandOptionList() => new List<string> { Why, Away, Dvergr, Herbalist };

        /// <summary>Nächster Herd (Funktions-Check greift erst bei Ankunft) in 20 m Umkreis.</summary>
        internal static Fireplace NearestHearth(Vector3 origin)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(origin, 20f, pieces);
            // Missing pieces map to null and are filtered out by Guest.IsHearth. The result is the
            // nearest remaining fireplace, or null when none is left.
            return pieces.Select(p => p ? p.GetComponent<Fireplace>() : null)
                         .Where(Guest.IsHearth)
                         .OrderBy(f => Vector3.Distance(f.transform.position, origin))
                         .FirstOrDefault();
        }

        /// <summary>Erklärt alles, was den Skalden hier heute verhindert.</summary>
        internal static void Explain(Fireplace fire, Terminal context)
        {
            // The 20 m in this message matches the search radius of NearestHearth.
            if (!fire) { context?.AddString($"No hearth within {20f:0} m – the skald sits at campfires, iron fire pits, hearths and bonfires."); return; }
            var local = Player.m_localPlayer;
            // Without a local player the distance shows as 0.
            var dist = local ? Vector3.Distance(local.transform.position, fire.transform.position) : 0f;
            context?.AddString($"The wandering skald at the {Guest.PieceName(fire)} {dist:0} m from you (day {Guest.DayOf(Guest.Now)}):");
            var lines = Guest.ArrivalReport(fire);
            foreach (var l in lines) context?.AddString(Guest.ReportLine(l));
            // Only entries whose second value is false are listed as blockers, so an empty list
            // means every condition passed.
            var blockers = lines.Where(l => l.Item2 == false).Select(l => l.Item1).ToList();
            context?.AddString(blockers.Count == 0 ? "Nothing keeps him away from this fire right now." : $"Not now – {string.Join(", ", blockers)}.");
        }
    }

    /// <summary>
    /// km_guest_why — dieselbe Erklärung, aber ohne devcommands.
    /// </summary>
    internal sealed class GuestWhyCommand : ConsoleCommand
    {
        public override string Name => "km_guest_why";
        public override string Help =>
            "Kinger's Feast: checks every condition for the wandering skald at the nearest fire and shows the chance (no devcommands needed)";
        public override bool IsCheat => false;

        public override void Run(string[] args, Terminal context)
        {
            var local = Player.m_localPlayer;
            if (!local || !ZNetScene.instance) { context?.AddString("The skald only visits a character in the world."); return; }
            // This takes the same path as km_guest why, and like it does not depend on
            // Guest.Ready.
            GuestCommand.Explain(GuestCommand.NearestHearth(local.transform.position), context);
        }
    }
}
