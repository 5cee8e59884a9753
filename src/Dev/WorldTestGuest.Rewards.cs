/*
 * Tests the guest's reward logic against a live player and supplies helpers for preparing a fire
 * site in the world. CheckRewards runs four checks in order: the shares of reward kinds, scroll
 * picks per loot tier, gift contents and coin bounds per tier, and the forced hand-over of each
 * kind. One seeded random source is shared by the first three checks, and every check reports
 * through WorldTest.Ok or WorldTest.Fail. Scrolls learned, items added and song effects applied
 * during the checks are removed again before the method returns. The other helpers find a dry,
 * open spot near the player, clear ground, place and sign pieces, remove monsters, move the player
 * and validate the guest's condition report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Biomes = Elvatec.Content.Biomes;

namespace Elvatec.Dev;

internal static partial class WorldTestGuest
{
    /// <summary>Die Würfe von Lohn und Gaben: die Anteile, der Topf und der
    /// Griff in die Kiste, der Met auf der Stufe, die Übergabe.</summary>
    private static void CheckRewards(Player player)
    {
        // Der Lohn: etwa 15 % Rolle, 34 % Lied, der Rest Geschenk – und ohne
        // offene Rolle nie eine Rolle.
        var rng = new System.Random(5);
        // Seed 5 makes these 4000 rolls repeatable, so the tolerances below hold or fail the same
        // way on every run. The same rng feeds all later picks, so changing a count here shifts
        // every result that follows.
        var kinds = Enumerable.Range(0, 4000).Select(_ => Guest.RollKind(rng, true)).ToList();
        var noOpenScroll = Enumerable.Range(0, 2000).Select(_ => Guest.RollKind(rng, false)).ToList();
        // Share divides the matching count by the list length: for example, 600 scrolls out of
        // 4000 rolls give 0.15.
        float Share(List<GuestReward> rolls, GuestReward kind) => (float)rolls.Count(k => k == kind) / rolls.Count;
        var scrollShare = Share(kinds, GuestReward.Scroll);
        var songShare = Share(kinds, GuestReward.Song);
        // The song share must lie within 0.04 of 0.34: 0.37 passes, 0.385 fails. The scroll share
        // is compared with Guest.ScrollChance rather than a literal, so it follows that constant.
        if (Mathf.Abs(scrollShare - Guest.ScrollChance) < 0.03f && Mathf.Abs(songShare - 0.34f) < 0.04f
            && noOpenScroll.All(k => k != GuestReward.Scroll))
        {
            WorldTest.Ok($"Skalde, Lohn: {scrollShare:P0} Rolle, {songShare:P0} Lied, {Share(kinds, GuestReward.Gift):P0} Geschenk " +
                         "(ohne offene Rolle nur Lied oder Geschenk)");
        }
        else
        {
            WorldTest.Fail($"Skalde, Lohn-Anteile: Rolle {scrollShare:P1}, Lied {songShare:P1}, Rolle ohne offene Rolle " +
                           $"{noOpenScroll.Count(k => k == GuestReward.Scroll)}");
        }
        // Der Topf: für jede Stufe nur Rollen aus ihrem Truhen-Topf; bleibt eine
        // unbekannte, kommt genau die, keine doppelt zur mitgeführten, keine,
        // wenn alle bekannt sind.
        var tiers = ((LootTier[])System.Enum.GetValues(typeof(LootTier))).ToList();
        var scrollProblems = new List<string>();
        foreach (var tier in tiers)
        {
            // Item1 of each pool entry is the scroll id, so open holds exactly the ids this tier's
            // chest may yield.
            var open = new HashSet<string>(Biomes.Secrets.PoolFor(tier).Select(p => p.Item1));
            // Up to 40 picks per tier. The first null or out-of-pool pick is recorded and ends
            // that tier, so each tier adds at most one problem.
            for (var i = 0; i < 40; i++)
            {
                var picked = Guest.PickScroll(player, tier, rng);
                if (picked == null || !open.Contains(picked)) { scrollProblems.Add($"{tier}: {picked ?? "keine"}"); break; }
            }
        }
        // Resolves each BlackForest pool id to its scroll definition. First throws if a pool id
        // has no matching scroll.
        var blackForest = Biomes.Secrets.PoolFor(LootTier.BlackForest).Select(p =>
            Biomes.Secrets.Scrolls.First(s => s.Id == p.Item1)).ToList();
        // Learning all but the first scroll leaves blackForest[0] as the only unknown one, so the
        // 30 picks requested for Meadows are expected to collapse to that single id.
        foreach (var scroll in blackForest.Skip(1)) Content.SecretRecipes.Learn(player, scroll);
        var lastOpen = Enumerable.Range(0, 30)
            .Select(_ => Guest.PickScroll(player, LootTier.Meadows, rng)).Distinct().ToList();
        // While the last unknown scroll is carried, the pick must return null. The item is removed
        // again before the scroll is learned.
        player.GetInventory().AddItem(blackForest[0].Id, 1, 1, 0, 0L, string.Empty, false, false);
        var carried = Guest.PickScroll(player, LootTier.Meadows, rng);
        WorldTest.RemoveAll(player, blackForest[0].Id);
        Content.SecretRecipes.Learn(player, blackForest[0]);
        // With every BlackForest scroll learned, a pick for that tier is expected to return null.
        var none = Guest.PickScroll(player, LootTier.BlackForest, rng);
        // Forgets every BlackForest scroll so later checks do not see the player holding them.
        foreach (var scroll in blackForest) Content.SecretRecipes.Forget(player, scroll);
        if (scrollProblems.Count == 0
            && lastOpen.Count == 1 && lastOpen[0] == blackForest[0].Id && carried == null && none == null)
        {
            WorldTest.Ok("Skalde, Rolle: je Stufe nur aus dem Truhen-Topf; bleibt eine unbekannte, ist es " +
                         $"genau die ({blackForest[0].Key}), keine doppelt zur mitgeführten, keine, wenn alle bekannt sind");
        }
        else
        {
            WorldTest.Fail($"Skalde, Rolle: {string.Join("; ", scrollProblems)} – letzte offene {string.Join(",", lastOpen)}, " +
                           $"trotz mitgeführter {carried ?? "keine"}, trotz bekannter {none ?? "keine"}");
        }

        // Die Geschenke: nur Vorhandenes, nichts Verbotenes, nichts über der
        // Stufe (Met eine Stufe voraus) und Münzen im Rahmen der Stufe.
        var metProblems = new List<string>();
        var metSummary = new List<string>();
        foreach (var tier in tiers)
        {
            // Coin stack bounds grow with the tier: Meadows allows 30 to 45, Swamp 100 to 150
            // (integer division on the upper bound).
            var coins = Guest.CoinsLeast(tier);
            // Collects the distinct item ids seen over 150 gifts for this tier. The summary line
            // reports this count minus one.
            var stocked = new HashSet<string>();
            for (var i = 0; i < 150; i++)
            {
                foreach (var (item, amount) in Guest.RollGift(tier, rng))
                {
                    stocked.Add(item);
                    // Met darf eine Stufe höher liegen
                    var metTier = Loot.TierOf(item);
                    // An item counts as fermented only if it is a drink with a FermentFrom source.
                    var fermented = Content.ContentLoader.Items.Any(d => d.Id == item && d.Drink && d.FermentFrom != null);
                    // A fermented drink may sit one tier above the current one, and the cap keeps
                    // that from exceeding 9. A non-fermented item must stay at or below the
                    // current tier.
                    var metCap = (LootTier)Mathf.Min((int)tier + (fermented ? 1 : 0), 9);
                    // An item passes only if its prefab exists, its amount is at least 1, it is
                    // not forbidden, and its tier is known and within the cap. Coins must also
                    // fall between coins and coins*3/2; for example, a bound of 31 allows up to
                    // 46.
                    if (ObjectDB.instance.GetItemPrefab(item) && amount >= 1 && !Loot.IsForbidden(item)
                        && metTier != null && (int)metTier <= (int)metCap
                        && (item != "Coins" || (amount >= coins && amount <= coins * 3 / 2)))
                    {
                        // Skips only this item's problem entry; the other items in the same gift
                        // are still checked.
                        continue;
                    }
                    metProblems.Add($"{tier}: {amount}× {item} (Stufe {metTier})");
                }
            }
            // A tier with no mead is recorded as a problem even when all its gifts passed.
            var mead = Guest.NextMead(tier, rng);
            metSummary.Add($"{tier}: {coins}–{coins * 3 / 2} Münzen, {stocked.Count - 1} Zutaten und Mets, " +
                           $"Met z. B. {(mead != null ? Guest.ItemName(mead) : "keiner")}");
            if (mead == null) metProblems.Add($"{tier}: kein Met");
        }
        if (metProblems.Count == 0)
        {
            WorldTest.Ok("Skalde, Geschenke: auf allen neun Stufen nur Passendes " +
                         "(Met höchstens eine Stufe voraus)");
            // The per-tier summaries are printed only when no problem was found.
            foreach (var line in metSummary) WorldTest.Info(line);
        }
        else WorldTest.Fail($"Skalde, Geschenke: {string.Join("; ", metProblems.Distinct().Take(8))}");

        // Die Übergabe: jede der drei Gaben erzwungen und im Inventar geprüft.
        var statuses = player.GetSEMan();
        // Captures the stack totals before the gift so RemoveGains can tell what the reward added.
        var before = Snapshot(player);
        // RewardOverride forces the reward kind. Each call gets a fresh Random(3), so the three
        // hand-overs do not depend on the rolls above.
        Guest.RewardOverride = GuestReward.Gift;
        (GuestReward Kind, string What) gifted = Guest.Reward(player, LootTier.Swamp, new System.Random(3), null);
        // RemoveGains both counts and removes the gifted stacks, so a positive count proves
        // delivery and leaves the inventory as it was.
        var giftsGained = RemoveGains(player, before);

        Guest.RewardOverride = GuestReward.Scroll;
        (GuestReward Kind, string What) rolled = Guest.Reward(player, LootTier.Swamp, new System.Random(3), null);
        // The scroll counts as given only if exactly one copy of the returned id is in the
        // inventory.
        var scrollGiven = rolled.Kind == GuestReward.Scroll && WorldTest.Count(player, rolled.What) == 1;
        WorldTest.RemoveAll(player, rolled.What);

        Guest.RewardOverride = GuestReward.Song;
        (GuestReward Kind, string What) played = Guest.Reward(player, LootTier.Swamp, new System.Random(3), null);
        // Applies the song after the one just played, wrapping to index 0 at the end of
        // Guest.Songs. If exactly one song is then active and it differs from the played one, the
        // new song has replaced the old.
        Guest.ApplySong(player, (Array.IndexOf(Guest.Songs, played.What) + 1) % Guest.Songs.Length);
        var songsActive = Guest.Songs.Where(status => statuses.HaveStatusEffect(status.GetStableHashCode())).ToList();

        // Clears the override before evaluating, so rewards rolled later in the run are no longer
        // forced.
        Guest.RewardOverride = null;
        if (gifted.Kind == GuestReward.Gift && giftsGained > 0
            && scrollGiven && played.Kind == GuestReward.Song && songsActive.Count == 1
            && songsActive[0] != played.What)
        {
            WorldTest.Ok($"Skalde, Übergabe: Geschenk ({gifted.What}) und Rolle ({rolled.What}) im Inventar, " +
                         "ein neues Lied löst das alte ab");
        }
        else
        {
            WorldTest.Fail($"Skalde, Übergabe: Geschenk {gifted.Kind} +{giftsGained}, Rolle {rolled.Kind} {rolled.What} im " +
                           $"Inventar {scrollGiven}, Lied {played.Kind}, aktive Lieder {string.Join(",", songsActive)}");
        }
        // Removes every song status effect so the song check leaves no buff behind.
        foreach (var status in Guest.Songs) statuses.RemoveStatusEffect(status.GetStableHashCode(), true);
    }

    /// <summary>
    /// Sums stack sizes per drop-prefab name, merging split stacks and skipping items that have no
    /// drop prefab.
    /// </summary>
    private static Dictionary<string, int> Snapshot(Player player) =>
        player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab)
            .GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

    /// <summary>
    /// Removes only what grew since the snapshot: for example, 5 Coins before and 12 now removes 7.
    /// Items that shrank or vanished are ignored, and removal goes by the shared display name.
    /// </summary>
    private static int RemoveGains(Player player, Dictionary<string, int> before)
    {
        var removed = 0;
        foreach (var now in Snapshot(player))
        {
            var gained = now.Value - (before.TryGetValue(now.Key, out var b) ? b : 0);
            var item = player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == now.Key);
            if (gained <= 0 || item == null) continue;
            player.GetInventory().RemoveItem(item.m_shared.m_name, gained, -1, true);
            removed += gained;
        }
        return removed;
    }

    /// <summary>
    /// A collider counts as clearable only if its nearest ZNetView carries one of these
    /// world-object components. Colliders without a ZNetView always count as obstacles.
    /// </summary>
    private static bool Clearable(Collider collider)
    {
        var view = collider.GetComponentInParent<ZNetView>();
        return view && (view.GetComponent<TreeBase>() || view.GetComponent<Destructible>()
                        || view.GetComponent<MineRock5>() || view.GetComponent<Pickable>()
                        || view.GetComponent<TreeLog>() || view.GetComponent<MineRock>());
    }

    /// <summary>Ein Platz fürs Feuer im Kreis um den Spieler: trocken, frei bis
    /// auf Räumbares, außerhalb jeder Basis – je ebener und näher, umso lieber.</summary>
    private static Vector3 Spot(Player player)
    {
        var zones = ZoneSystem.instance;
        // Spot tests 4 rings of 12 directions each, 48 candidates in total. If none qualifies, it
        // falls back to the point 14 units in front of the player.
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        var origin = player.transform.position;
        var best = origin + player.transform.forward * 14f;
        var bestScore = float.MaxValue;
        foreach (var distance in new[] { 14f, 18f, 23f, 29f })
        {
            for (var angle = 0; angle < 360; angle += 30)
            {
                var candidate = origin + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                // Five ground samples: the centre plus offsets on the world axes, which do not
                // rotate with the candidate's direction.
                var heights = new[] { Vector3.zero, Vector3.forward * 4f, Vector3.back * 4f, Vector3.left * 6f, Vector3.right * 6f }
                    .Select(o => zones.GetGroundHeight(candidate + o)).ToList();
                candidate.y = heights[0];
                // Rejects the spot if any sample lies less than 0.6 above the water level.
                if (heights.Min() < zones.m_waterLevel + 0.6f) continue;
                if (Physics.OverlapSphere(candidate, 8f, mask).Any(c => !Clearable(c))
                    || EffectArea.GetBaseValue(candidate, 23f) > 0) continue;
                // The score is the height spread plus a small distance term. A flat spot at 14
                // scores 0.14 and one at 29 scores 0.29, but an extra 0.2 of spread outweighs the
                // whole range difference.
                var score = heights.Max() - heights.Min() + distance * 0.01f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
        }
        // Re-grounds the result, since the fallback point never had its height set.
        best.y = zones.GetGroundHeight(best);
        return best;
    }

    /// <summary>Räumt den Boden an den Stellen mit der Hacke.</summary>
    private static void Trample(IEnumerable<Vector3> places)
    {
        // Picks the hoe terrain operation that only paints cleared ground, with no levelling,
        // raising, smoothing or spawn-on-place. Without one, Trample does nothing.
        var hoe = WorldTest.TablePieces("Hoe").Select(p => p.GetComponent<TerrainOp>()).FirstOrDefault(op =>
            op && op.m_settings.m_paintCleared && !op.m_settings.m_level
            && !op.m_settings.m_raise && !op.m_settings.m_smooth && !op.m_spawnOnPlaced);
        if (!hoe) return;
        foreach (var place in places) UnityEngine.Object.Instantiate(hoe.gameObject, place, Quaternion.identity);
    }

    /// <summary>
    /// Walks a square grid and keeps the points inside the circle, all at the centre's height.
    /// Radius 2 with step 1 yields 13 points.
    /// </summary>
    private static IEnumerable<Vector3> Disc(Vector3 center, float radius, float step)
    {
        for (var x = -radius; x <= radius; x += step)
        for (var z = -radius; z <= radius; z += step)
        {
            if (x * x + z * z <= radius * radius) yield return center + new Vector3(x, 0f, z);
        }
    }

    /// <summary>
    /// The object is recorded in spawned only when placement succeeded; otherwise null is returned
    /// and nothing is recorded.
    /// </summary>
    private static GameObject Build(string prefab, Vector3 position, List<GameObject> spawned)
    {
        var go = WorldTest.Place(prefab, position, Quaternion.identity);
        if (!go) return null;
        spawned.Add(go);
        return go;
    }

    private static void Sign(GameObject go, Player owner)
    {
        var piece = go ? go.GetComponent<Piece>() : null;
        if (!piece || !piece.m_nview || !piece.m_nview.IsValid()) return;
        // A player id of 0 is replaced by 1. The creator is also written to the ZDO so it is
        // stored with the networked object.
        piece.m_creator = owner.GetPlayerID() != 0L ? owner.GetPlayerID() : 1L;
        piece.m_nview.GetZDO().Set(ZDOVars.s_creator, piece.m_creator);
    }

    private static int Banish(Vector3 center, float range)
    {
        var removed = 0;
        // Iterates over a copy of the character list, so destroying characters does not change the
        // sequence being walked. Only untamed non-players driven by MonsterAI within range are
        // removed.
        foreach (var character in Character.GetAllCharacters().ToList())
        {
            if (!character || character.IsPlayer() || character.IsTamed()
                || character.GetBaseAI() is not MonsterAI
                || Vector3.Distance(character.transform.position, center) > range) continue;
            ZNetScene.instance.Destroy(character.gameObject);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// Counts distinct ItemDrop owners within 5 units, so a drop with several colliders counts
    /// once.
    /// </summary>
    private static int DropsNear(Vector3 center) =>
        Physics.OverlapSphere(center, 5f).Select(c => c.GetComponentInParent<ItemDrop>()).Where(d => d).Distinct().Count();

    /// <summary>
    /// Yields one frame at a time until the guest object is gone or the time runs out. The caller
    /// cannot tell which of the two ended the wait.
    /// </summary>
    private static IEnumerator WaitGone(Content.GuestVisitor guest, float seconds)
    {
        var deadline = Time.time + seconds;
        while (guest && Time.time < deadline) yield return null;
    }

    private static void Move(Player player, Vector3 position)
    {
        // Places the player 0.1 above the ground and zeroes the body's velocity. SyncTransforms
        // makes physics queries see the new position right away.
        position.y = ZoneSystem.instance.GetGroundHeight(position) + 0.1f;
        player.transform.position = position;
        player.m_body.position = position;
        player.m_body.linearVelocity = Vector3.zero;
        Physics.SyncTransforms();
    }

    /// <summary>Der Bericht des Skalden: mittags und am freien Feuer je genau
    /// eine Zeile pro Bedingung, nie leer oder unübersetzt; mittags am Feuer
    /// allein fehlen Abend und Hof, wer würfelt und die Chance sind nur
    /// Auskunft, am freien Feuer hält nichts ab, ein naher Feind steht mit
    /// Namen da.</summary>
    private static void CheckReport(List<(string Check, bool? Passes, string Text)> noon,
        List<(string Check, bool? Passes, string Text)> free, int foreign, bool namedEnemy)
    {
        // There are 16 condition labels. Each report must contain each label exactly once and no
        // other lines.
        string[] keys = ["Switched on", "Hearth", "Fire owner", "Evening", "Awake", "Burning", "Today",
            "Built by a player", "Player at the fire", "Area", "Homestead", "Raid", "Creatures", "Seat", "Wish", "Chance"];
        var broken = new List<string>();
        foreach (var (label, report) in new[] { ("mittags", noon), ("am freien Feuer", free) })
        {
            var missing = keys.Where(c => report.Count(l => l.Check == c) != 1).ToList();
            // A line is bad if either its raw text or its rendered ReportLine form is Broken.
            var bad = report.Where(l => Broken(l.Text) || Broken(Guest.ReportLine(l))).Select(l => l.Check).ToList();
            if (missing.Count > 0 || bad.Count > 0 || report.Count != keys.Length)
                broken.Add($"{label}: {report.Count} Zeilen, fehlt {string.Join(", ", missing)}, leer oder unübersetzt {string.Join(", ", bad)}");
        }
        // The test is != false, so a true result and a missing line both count as failures here.
        if (Line(noon, "Evening").Passes != false) broken.Add("mittags gilt als Abend");
        // The homestead line is checked only when the foreign count is zero.
        if (foreign == 0 && Line(noon, "Homestead").Passes != false)
            broken.Add("mittags am Feuer allein fehlt der Hof nicht – oder der Bericht hörte nach dem ersten Hindernis auf");
        // These two lines must carry null, marking them as information rather than a condition.
        if (Line(noon, "Fire owner").Passes != null || Line(noon, "Chance").Passes != null)
            broken.Add("wer würfelt und die Chance stehen als Bedingung da statt als Auskunft");
        // At the free fire, any line with false counts as a blocker.
        var blockers = free.Where(l => l.Passes == false).Select(l => $"{l.Check} ({l.Text})").ToList();
        if (blockers.Count > 0) broken.Add($"am freien Feuer hält ihn angeblich ab: {string.Join("; ", blockers)}");
        if (!namedEnemy) broken.Add("ein Greyling 9 m vom Feuer steht nicht mit Namen im Bericht");
        if (broken.Count == 0) WorldTest.Ok($"Skalde, km_guest why: {keys.Length} Zeilen, jede Bedingung für sich " +
            "(mittags am Feuer allein fehlen Abend und Hof zugleich), am freien Feuer hält nichts ab, ein Greyling in der Nähe steht mit Namen da");
        else WorldTest.Fail("Skalde, km_guest why: " + string.Join("; ", broken));
        // The free-fire report is logged whether the check passed or failed.
        WorldTest.Info("Skalde, Bericht am freien Feuer: " + string.Join(" | ", free.Select(Guest.ReportLine)));
    }

    internal static bool Listed(List<(ItemDef Def, bool Flag, LootTier Tier)> list, string id) =>
        list.Any(e => e.Def.Id == id);

    /// <summary>
    /// A missing check yields the default tuple with null Passes, which the null-expecting tests
    /// above accept and the != false tests reject.
    /// </summary>
    internal static (string Check, bool? Passes, string Text) Line(List<(string Check, bool? Passes, string Text)> report, string check) =>
        report.FirstOrDefault(l => l.Check == check);
}
