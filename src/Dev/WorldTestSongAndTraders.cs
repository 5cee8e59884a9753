/*
 * Contains two test parts that WorldTest.Run starts through Part. WorldTestSong checks the skald
 * song recordings and their playback. WorldTestTraders checks each Dvergr shop, Haldor's weight
 * belts and the felling parts of the old orchard trees. Both report through WorldTest.Ok and
 * WorldTest.Fail and place objects with WorldTest.Place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn;
using Elvatec.Content;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Elvatec.Dev;

// Guest-side checks: the skald songs load and play, every Dvergr shop stocks
// visibly and complete, Haldor sells the weight belts and they fit, and the
// Orchard's old fruit trees have their own felling trunk.

internal static class WorldTestSong
{
    // Every song exists in both voices as a short mono recording that is not
    // silent in the middle; a known song plays spatially, an unknown one stays silent.
    public static IEnumerator Run(Player player)
    {
        // Problems from all clips are gathered here into one report line. lengths feeds the range
        // in the Ok line.
        var issues = new List<string>();
        var lengths = new List<float>();
        for (var song = 0; song < Guest.Songs.Length; song++)
        {
            // Voice 0 is labelled as the male voice and voice 1 as the female voice. Clip names
            // must agree through the "_f" suffix.
            for (var voice = 0; voice <= 1; voice++)
            {
                var clip = GuestSong.Clip(song, voice);
                var label = Guest.Songs[song] + " " + (voice == 1 ? "Frau" : "Mann");
                if (!clip)
                {
                    issues.Add(label + " fehlt");
                    continue;
                }

                lengths.Add(clip.length);
                // Reads up to 24000 samples starting at the middle of the clip, one second at 24
                // kHz. GetData is found by reflection for the (float[], int) overload. If it is
                // not found, the buffer stays all zero and the clip counts as silent.
                var middle = new float[Mathf.Min(clip.samples, 24000)];
                typeof(AudioClip).GetMethod("GetData", new[] {typeof(float[]), typeof(int)})
                    ?.Invoke(clip, new object[] {middle, clip.samples / 2});
                var silent = middle.All(s => Mathf.Abs(s) < 0.001f);
                // A clip must be mono, 24000 Hz and between 5 and 12 seconds long, with sound in
                // its middle.
                if (clip.channels != 1 || clip.frequency != 24000 || clip.length < 5f || clip.length > 12f || silent)
                    issues.Add(string.Format("{0}: {1} Kanäle, {2} Hz, {3:0.0} s, Mitte stumm {4}",
                        label, clip.channels, clip.frequency, clip.length, silent));
                if (clip.name.EndsWith("_f") != (voice == 1))
                    issues.Add(label + ": falsche Stimme (" + clip.name + ")");
            }
        }

        if (issues.Count == 0)
            WorldTest.Ok(string.Format(
                "Skalden-Gesang: 12 Aufnahmen geladen (6 Lieder × Mann/Frau), {0:0.0}–{1:0.0} s, Mono 24 kHz",
                lengths.Min(), lengths.Max()));
        else
            WorldTest.Fail("Skalden-Gesang: " + string.Join("; ", issues));

        var singer = new GameObject("km_test_singer");
        singer.transform.position = player.transform.position + player.transform.forward * 3f;
        // Song 5 in the female voice is played from an object 3 m in front of the player. Half a
        // second later it must be playing, fully spatial and audible up to 28 m.
        var source = GuestSong.Play(singer, Guest.Songs[5], 1);
        yield return new WaitForSeconds(0.5f);
        var playing = source && source.isPlaying && source.clip && source.clip.name.EndsWith("vaggvisa_f");
        var spatial = source && source.spatialBlend >= 0.99f && Mathf.Approximately(source.maxDistance, 28f);
        // An unknown song name must return no source.
        var unknown = GuestSong.Play(singer, "KM_SE_NoSuchSong", 0);
        // Object.Destroy takes effect at the end of the frame, so source.volume can still be read
        // for the report below.
        Object.Destroy(singer);

        if (playing && spatial && !unknown)
            WorldTest.Ok(string.Format(
                "Skalden-Gesang: Wiegenlied mit Frauenstimme spielt räumlich (bis {0:0} m, Lautstärke {1:0.00}); unbekanntes Lied bleibt stumm",
                GuestSong.HearRange, source.volume));
        else
            WorldTest.Fail(string.Format(
                "Skalden-Gesang abspielen: spielt {0}, räumlich {1}, unbekanntes Lied spielt {2}",
                playing, spatial, (bool)unknown));
    }
}

internal static class WorldTestTraders
{
    /// <summary>
    /// Gives direct access to StoreGui's private row list, so the shop window's rows can be
    /// counted.
    /// </summary>
    private static readonly AccessTools.FieldRef<StoreGui, List<GameObject>> ItemList =
        AccessTools.FieldRefAccess<StoreGui, List<GameObject>>("m_itemList");

    // A Dvergr shop offers all visible goods complete, its rare part the same
    // on every lookup; Trader.Update passes without error and the shop shows
    // every offer with its price.
    public static IEnumerator Run(Player player)
    {
        // Expects all visible main goods and at most four visible rare goods. Example: six visible
        // rare goods give an expected rare count of 4.
        foreach (var kv in Guest.DvergrShops)
        {
            yield return Dvergr(player, kv.Key,
                kv.Value.Item1.Count(d => Content.Patches.OfferVisible(d, player)),
                Mathf.Min(4, kv.Value.Item2.Count(d => Content.Patches.OfferVisible(d, player))));
        }

        yield return Belts(player);
        OldTreeFelling();
    }

    /// <summary>
    /// Places the shop 6 m to the player's right and waits half a second. The offer count must
    /// equal main plus rare, and every offer must have a prefab, tooltip, buy effects and a
    /// positive price. Two lookups must give the same sequence of names and stacks. Trader.Update
    /// must not throw, and the store window must show one row per offer with no row priced "12345".
    /// </summary>
    private static IEnumerator Dvergr(Player player, string prefabName, int main, int rare)
    {
        var go = WorldTest.Place(prefabName, player.transform.position + player.transform.right * 6f,
            Quaternion.identity);
        yield return new WaitForSeconds(0.5f);
        var trader = go ? go.GetComponent<Trader>() : null;
        if (!trader)
        {
            WorldTest.Fail("Dvergr-Laden " + prefabName + ": kein Händler");
            yield break;
        }

        var issues = new List<string>();
        var first = trader.GetAvailableItems();
        var second = trader.GetAvailableItems();
        var expected = main + rare;
        if (first.Count != expected)
            issues.Add(string.Format("{0} Angebote statt {1}", first.Count, expected));
        var incomplete = first.Where(t => !t.m_prefab || t.m_tooltip == null ||
                                          t.m_buyPlayerEffects == null || t.m_price <= 0).ToList();
        if (incomplete.Count > 0)
            issues.Add("unvollständig: " + string.Join(", ", incomplete.Select(t =>
                t.m_prefab ? t.m_prefab.name : "?")));
        if (!first.Select(t => t.m_prefab ? t.m_prefab.name + t.m_stack : "?")
                .SequenceEqual(second.Select(t => t.m_prefab ? t.m_prefab.name + t.m_stack : "?")))
            issues.Add("seltene Ware wechselt zwischen zwei Abfragen");

        try
        {
            // Update is private, so it is called by reflection. An exception from it arrives
            // wrapped, which is why the inner exception's type is reported.
            AccessTools.Method(typeof(Trader), "Update").Invoke(trader, null);
        }
        catch (Exception e)
        {
            issues.Add("Trader.Update wirft: " +
                       (e.InnerException ?? e).GetType().Name);
        }

        // shown stays -1 if opening the store throws, so the row comparison below also fails.
        var shown = -1;
        var havePrice = false;
        try
        {
            StoreGui.instance.Show(trader);
            var rows = ItemList(StoreGui.instance);
            shown = rows.Count;
            havePrice = rows.Any(r =>
                Utils.FindChild(r.transform, "price", Utils.IterativeSearchType.DepthFirst)
                    ?.GetComponent<TMP_Text>()?.text == "12345");
        }
        catch (Exception e)
        {
            issues.Add("Laden wirft: " + e.GetType().Name);
        }
        finally
        {
            // The store window is hidden even when reading it throws.
            StoreGui.instance.Hide();
        }

        if (shown != first.Count || havePrice)
            issues.Add(string.Format("Laden zeigt {0} von {1} Zeilen, Platzhalterpreis {2}",
                shown, first.Count, havePrice));
        ZNetScene.instance.Destroy(go);

        if (issues.Count == 0)
            WorldTest.Ok(string.Format(
                             "Dvergr-Laden {0}: {1} Grundwaren + {2} seltene, alle vollständig, Laden zeigt {3} Zeilen mit Preis, ",
                             prefabName, main, rare, shown) +
                         "gleiche Ware bei jeder Abfrage, kein Fehler im Update – z. B. " +
                         string.Join(", ", first.Skip(main).Select(t =>
                             string.Format("{0} x{1} {2}", t.m_prefab.name, t.m_stack, t.m_price))));
        else
            WorldTest.Fail("Dvergr-Laden " + prefabName + ": " + string.Join("; ", issues));
    }

    // The belt hangs at Haldor and fits: offered only once its tier's global key
    // is set, at its price, and equipping raises the carry weight by exactly its bonus.
    private static IEnumerator Belts(Player player)
    {
        // Haldor is placed 8 m to the player's right. The base carry weight is read once, before
        // any belt is equipped.
        var haldor = WorldTest.Place("Haldor",
            player.transform.position + player.transform.right * 8f, Quaternion.identity);
        yield return new WaitForSeconds(0.5f);
        var trader = haldor ? haldor.GetComponent<Trader>() : null;
        if (!trader)
        {
            WorldTest.Fail("Gürtel: Haldor ließ sich nicht aufstellen");
            yield break;
        }

        var issues = new List<string>();
        var zone = ZoneSystem.instance;
        var inv = player.GetInventory();
        var basic = player.GetMaxCarryWeight();
        foreach (var tier in global::Elvatec.Content.Belts.Tiers)
        {
            // For each tier, its global key is removed and the belt must not be offered. The key
            // is then set and the offer must appear at the tier's price. The key is removed again
            // only if it was not set before.
            var had = zone.GetGlobalKey(tier.Item1);
            zone.RemoveGlobalKey(tier.Item1);
            var offeredBefore = WorldTest.Sells(trader, tier.Item2);
            zone.SetGlobalKey(tier.Item1);
            var offer = trader.GetAvailableItems().FirstOrDefault(t =>
                t.m_prefab && t.m_prefab.name == tier.Item2);
            if (!had) zone.RemoveGlobalKey(tier.Item1);

            if (offeredBefore || offer == null || offer.m_price != tier.Item4)
                issues.Add(string.Format("{0}: vor {1} da {2}, danach da {3}, Preis {4}",
                    tier.Item2, tier.Item1, offeredBefore, offer != null, offer?.m_price));

            var item = inv.AddItem(tier.Item2, 1, 1, 0, 0L, string.Empty, false, false);
            // A belt that cannot be added or equipped is recorded, and the next tier is tried.
            if (item == null || !player.EquipItem(item, false))
            {
                if (item != null) inv.RemoveItem(item);
                issues.Add(tier.Item2 + ": lässt sich nicht anlegen");
                continue;
            }

            // One frame passes after equipping before the carry weight is read. The gain must
            // match the tier's bonus within 0.5.
            yield return null;
            var gained = player.GetMaxCarryWeight() - basic;
            // Each belt is unequipped and removed before the next tier, so every gain is measured
            // against the same base.
            player.UnequipItem(item, false);
            inv.RemoveItem(item);
            if (Mathf.Abs(gained - tier.Item3) > 0.5f)
                issues.Add(string.Format("{0}: +{1:0} Tragkraft statt +{2:0}", tier.Item2, gained, tier.Item3));
        }

        ZNetScene.instance.Destroy(haldor);

        if (issues.Count == 0)
            WorldTest.Ok("Gürtel bei Haldor: " + string.Join(", ", global::Elvatec.Content.Belts.Tiers.Select(t =>
                             string.Format("{0} +{1:0} für {2} ab {3}", t.Item6, t.Item3, t.Item4, t.Item1))) +
                         " – vorher nicht im Angebot, angelegt genau ihre Tragkraft");
        else
            WorldTest.Fail("Gürtel: " + string.Join("; ", issues));
    }

    // Every old fruit tree has its own felling trunk: a trunk the game knows,
    // felling halves, a stump other than the birch's – and every textured
    // material in them is a repainted felling material.
    private static void OldTreeFelling()
    {
        var issues = new List<string>();
        // The birch's stump is the shared stump that every old fruit tree must differ from.
        var shared = ZNetScene.instance.GetPrefab("Birch1")?.GetComponent<TreeBase>()?.m_stubPrefab;
        foreach (var wood in Orchard.Woods)
        {
            var prefabName = OrchardGiants.Id(wood);
            var tree = ZNetScene.instance.GetPrefab(prefabName)?.GetComponent<TreeBase>();
            var log = tree ? tree.m_logPrefab : null;
            var halves = log ? log.GetComponent<TreeLog>()?.m_subLogPrefab : null;
            var stump = tree ? tree.m_stubPrefab : null;
            // Each tree needs a log, a log that splits into halves, and a stump of its own that is
            // also registered as a scene prefab under its name.
            if (!tree || !log || !halves || !stump || stump == shared ||
                !ZNetScene.instance.GetPrefab(stump.name))
            {
                issues.Add(string.Format("{0}: Stamm {1}, Hälfte {2}, eigener Stumpf {3}",
                    prefabName, (bool)log, (bool)halves, stump && stump != shared));
                continue;
            }

            foreach (var part in new[] {log, halves, stump})
            {
                // Every textured material on the log, the halves or the stump must have "_felling"
                // in its name. Any other material is listed by name.
                var carried = part.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(r => r.sharedMaterials)
                    .Where(m => m && m.mainTexture && m.name.IndexOf("_felling", StringComparison.Ordinal) < 0)
                    .Select(m => m.name).Distinct().ToList();
                if (carried.Count > 0)
                    issues.Add(part.name + ": nicht umgemalt " + string.Join(", ", carried));
            }
        }

        // The Ok line reports how many woods were checked.
        if (issues.Count == 0)
            WorldTest.Ok(string.Format(
                "Alte Obstbäume fällen: {0} Arten mit eigenem Stumpf, Stamm, Hälften und Stumpf in allen Materialien in Holzfarbe",
                Orchard.Woods.Length));
        else
            WorldTest.Fail("Alte Obstbäume fällen: " + string.Join("; ", issues));
    }
}
