/*
 * Checks a stove prefab and a "Warm" status effect in three steps run in order: the piece's
 * registration, cost, category, fuel, smoke and texts; the status effect's duration, regen
 * multipliers and texts; then a live check that places a stove and drives the sauna logic by hand.
 * The last step changes the player's cover and roof flags and the stove's fuel and position, then
 * restores the player fields. Each check reports its outcome through WorldTest.Ok or
 * WorldTest.Fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Elvatec.Dev;

// <summary>Test der Bastu: der Ofen als Bauteil, der Status „Warm“ und die Mechanik selbst – wer geschützt am brennenden Ofen sitzt, wird nach einer Weile warm.</summary>
internal static class WorldTestBastu
{
    /// <summary>der Beitrag des Tests in der Zusammenfassung.</summary>
    private const string Prefix = "Bastu";

    // <summary>Der ganze Test; der Ofen wird neben dem Spieler aufgestellt.</summary>
    public static IEnumerator Run(Player player)
    {
        CheckPiece();
        CheckWarm();
        yield return CheckSweat(player);
    }

    // <summary>Ein Text fehlt oder ist nicht übersetzt.</summary>
    private static bool Broken(string text) => string.IsNullOrWhiteSpace(text) || text.Contains("[") || text.Contains("$");

    // <summary>Der Ofen: registriert, im Hammer gelistet, Kosten, Reiter und Werkbank richtig, brennt Holz, ohne Rauch, mit Steinhaufen, Texte übersetzt.</summary>
    private static void CheckPiece()
    {
        GameObject stove = ZNetScene.instance.GetPrefab("KM_piece_BastuStove");
        Piece piece = stove ? stove.GetComponent<Piece>() : null;
        Fireplace fire = stove ? stove.GetComponent<Fireplace>() : null;
        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
        bool listed = hammer && stove && hammer.m_pieces.Contains(stove);
        // −1 marks a missing prefab, apart from the 0 smoke spawners a passing stove must have.
        int smoke = stove ? stove.GetComponentsInChildren<SmokeSpawner>(true).Length : -1;
        Transform pile = stove ? stove.transform.Find("km_stone_pile") : null;
        // Formats the expected cost as "amount item" in Bastu.Cost's order, the same format as the
        // next line. The two strings are compared exactly, so order and names must match.
        string wanted = string.Join(", ", Elvatec.Content.Bastu.Cost
            .Select(c => $"{c.Item2} {c.Item1}"));
        string cost = piece ? string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem?.name}")) : string.Empty;
        string name = piece ? Localization.instance.Localize(piece.m_name) : null;
        string text = piece ? Localization.instance.Localize(piece.m_description) : null;
        if (piece && fire && stove.GetComponent<Elvatec.Content.BastuStove>() && listed && smoke == 0 && fire.m_smokeSpawner == null
            && pile && pile.GetComponentsInChildren<MeshRenderer>(true).Length > 0
            && cost == wanted && piece.m_category == Piece.PieceCategory.Misc
            && piece.m_craftingStation && piece.m_craftingStation.name == "piece_workbench"
            && !Broken(name) && !Broken(text) && fire.m_fuelItem && fire.m_fuelItem.name == "Wood")
        {
            WorldTest.Ok($"Bastu: „{name}“ im Hammer (Misc, Werkbank, {cost}), brennt Holz, ohne Rauch, mit Steinhaufen");
        }
        else
        {
            // !! turns each Unity object into true or false through its bool conversion, so the
            // report shows which part is missing.
            WorldTest.Fail($"{Prefix}: Bauteil {!!piece}, Feuer {!!fire}, im Hammer {listed}, Rauch {smoke}, Steine {!!pile}, "
                + $"Kosten {cost} (erwartet {wanted}), Reiter {piece?.m_category}, Station {piece?.m_craftingStation?.name}, "
                + $"Name „{name}“, Text „{text}“, Brennstoff {fire?.m_fuelItem?.name}");
        }
    }

    // <summary>Der Status: Dauer, Regeneration, Name, Text und Icon stimmen.</summary>
    private static void CheckWarm()
    {
        StatusEffect warm = Elvatec.Content.Bastu.Warm;
        if (!warm)
        {
            WorldTest.Fail($"{Prefix}: kein Status „Warm“");
            return;
        }

        SE_Stats stats = warm as SE_Stats;
        string name = Localization.instance.Localize(warm.m_name);
        string text = Localization.instance.Localize(warm.m_tooltip);
        // A status effect that is not SE_Stats falls back to 1 for both multipliers and so fails
        // the check that one of them exceeds 1.
        float stamina = stats ? stats.m_staminaRegenMultiplier : 1f;
        float eitr = stats ? stats.m_eitrRegenMultiplier : 1f;
        // Requires a duration of 600 s (10 minutes).
        if (Mathf.Approximately(warm.m_ttl, 600f)
            && !Broken(name) && !Broken(text) && warm.m_icon
            && (stamina > 1f || eitr > 1f))
        {
            WorldTest.Ok($"Bastu: Status „{name}“ ({warm.name}{(warm.name == "KM_SE_BastuWarm" ? ", nachgebaut" : ", aus Vanilla")}) – "
                + $"{warm.m_ttl / 60f:0} min, Ausdauer-Regeneration ×{stamina:0.##}, Eitr ×{eitr:0.##}, „{text}“");
        }
        else
        {
            WorldTest.Fail($"{Prefix}: Status {warm.name} – Dauer {warm.m_ttl} s, Name „{name}“, Text „{text}“, Icon {!!warm.m_icon}, "
                + $"Ausdauer ×{stamina}, Eitr ×{eitr}");
        }
    }

    // <summary>Die Mechanik: ein echter Ofen mit vollem Brennstoff in der Welt, ein Spieler unter Dach daneben – nach der halben Zeit noch nicht warm, nach 20 s „Warm“; ohne Dach, aus 9 m oder mit kaltem Feuer nicht.</summary>
    private static IEnumerator CheckSweat(Player player)
    {
        StatusEffect warm = Elvatec.Content.Bastu.Warm;
        List<string> problems = new();

        // Collects failures instead of stopping, so every expectation runs and all failures are
        // reported together.
        void Expect(bool condition, string what) { if (!condition) problems.Add(what); }
        Vector3 spot = player.transform.position + player.transform.forward * 3f;
        WorldTest.Clear(spot, 2.5f);
        GameObject go = WorldTest.Place("KM_piece_BastuStove", spot, Quaternion.identity);
        yield return new WaitForSeconds(1.5f);
        Elvatec.Content.BastuStove stove = go ? go.GetComponent<Elvatec.Content.BastuStove>() : null;
        Fireplace fire = go ? go.GetComponent<Fireplace>() : null;
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        // If the stove cannot be placed, any half-created object is destroyed and the test ends
        // early.
        if (!stove || !fire || !view || !view.IsValid() || !warm)
        {
            WorldTest.Fail($"{Prefix}: Ofen ließ sich nicht aufstellen (Ofen {!!stove}, Feuer {!!fire}, ZDO {view && view.IsValid()}) oder kein Status");
            if (go) ZNetScene.instance.Destroy(go);
            yield break;
        }

        // Fills the fuel in the ZDO so the stove burns; the 2 s wait lets that take effect before
        // checking.
        view.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
        yield return new WaitForSeconds(2f);
        Vector3 mouth = go.transform.position;
        // Von schräg oben auf Ofen und Steinhaufen.
        WorldTest.Photo("bastu", mouth + new Vector3(1.6f, 1.3f, 1.6f), mouth + Vector3.up * 0.4f, 55f);
        SEMan man = player.GetSEMan();
        int code = warm.NameHash();
        // Starts from a player without the status, so a status found later comes from this run.
        man.RemoveStatusEffect(code, true);
        // Saves the cover and roof flags before forcing full shelter; they are put back further
        // down.
        float cover = player.m_coverPercentage;
        bool roof = player.m_underRoof;
        player.m_coverPercentage = 1f;
        player.m_underRoof = true;
        Expect(stove.Burning, "Ofen brennt nicht");
        Expect(Elvatec.Content.Bastu.InSauna(player), "geschützt am Ofen nicht in der Bastu");
        // Advancing the sauna by 10 s and then 11 s (21 s in all) checks that half the time is not
        // enough and the full 20 s is.
        Elvatec.Content.Bastu.Step(player, 10f);
        Expect(!man.HaveStatusEffect(code), "nach der halben Zeit schon warm");
        Elvatec.Content.Bastu.Step(player, 11f);
        StatusEffect got = man.GetStatusEffect(code);
        Expect(got, "nach der ganzen Zeit nicht warm");
        float time = got ? got.GetRemaningTime() : 0f;
        // More than 595 s remaining shows the status was freshly applied at its full 600 s.
        Expect(time > 595f, $"warm nur noch {time:0} s");
        player.m_underRoof = false;
        Expect(!Elvatec.Content.Bastu.InSauna(player), "ohne Dach in der Bastu");
        Elvatec.Content.Bastu.Step(player, 1f);
        // One step without a roof must reset the accumulated sweat to zero.
        Expect(Elvatec.Content.Bastu.Sweat == 0f, "ohne Dach weiter geschwitzt");
        player.m_underRoof = true;
        // The stove started 3 m ahead; moving it 6 m further along the same direction puts it
        // about 9 m away.
        go.transform.position = mouth + player.transform.forward * 6f;
        Expect(!Elvatec.Content.Bastu.InSauna(player), "9 m entfernt in der Bastu");
        go.transform.position = mouth;
        // Emptying the fuel must both stop the burning and end the sauna condition.
        view.GetZDO().Set(ZDOVars.s_fuel, 0f);
        Expect(!stove.Burning && !Elvatec.Content.Bastu.InSauna(player), "kaltes Feuer zählt");
        player.m_coverPercentage = cover;
        player.m_underRoof = roof;
        // Removes the status again so later tests do not inherit it.
        man.RemoveStatusEffect(code, true);
        if (problems.Count == 0)
        {
            WorldTest.Ok($"{Prefix}: geschützt am brennenden Ofen nach 20 s warm ({time / 60f:0} min), nicht schon nach der "
                + "Hälfte; ohne Dach, aus 9 m oder mit kaltem Feuer nicht; Foto bastu");
        }
        else
        {
            WorldTest.Fail($"Bastu: {string.Join("; ", problems)}");
        }

        ZNetScene.instance.Destroy(go);
        yield return new WaitForSeconds(0.3f);
    }
}
