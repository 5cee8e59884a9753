/*
 * Measures how test items sit in the hand and how their attacks, bow draws and shield blocks
 * animate on a live player, and compares each result with a template item measured the same way.
 * Tools runs MeleeGroup once per template. MeleeGroup measures the template first through Measure,
 * then measures each listed item and collects differences through CompareHold and CompareSwing.
 * Measure equips the item, reads its grip with Held, then drives a primary and a secondary attack
 * through DoSwing, and each attack fills a Swing record and takes screenshots. DoDraw, CompareDraw
 * and DoBlock follow the same pattern for bows and shields, and all of these coroutines act on the
 * one player, so they run one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Elvatec.Dev;

/// <summary>
/// Die Animationen im Weltmodus. Die Werte der Ausstattung sagen nichts
/// darüber, ob das Modell dabei im Arm bleibt. Deshalb muss beides wie im
/// Spiel gebaut sein, und das wird hier gegen die unveränderten Vorlagen
/// geprüft: gültige Bewegung, das Modell sitzt in der Hand, und die
/// Angriffsfolge startet, wechselt in den Angriff und endet von selbst.
/// </summary>
internal static partial class WorldTestAnim
{
    // ------------------------------------------------------------ Maße

    /// <summary>Lage, Verdrehung und Ausdehnung der Ausstattung in der Hand.</summary>
    private static Hold Held(Player player, ItemDrop.ItemData item)
    {
        VisEquipment vis = player.m_visEquipment;
        // Left and Stance are filled in before any model lookup, so the early return below still
        // reports which hand holds the item and the animator's "statei" value.
        Hold a = new Hold
        {
            Left = player.GetLeftItem() == item,
            Stance = player.m_animator.GetInteger("statei"),
        };
        // The model instance and the hand transform are taken from the same side, so every
        // distance below is measured against the hand that holds the item.
        GameObject model = a.Left ? vis.m_leftItemInstance : vis.m_rightItemInstance;
        Transform hand = a.Left ? vis.m_leftHand : vis.m_rightHand;
        if (!model || !hand)
        {
            // Without a model or a hand, the result carries only Left and Stance; no position,
            // gap, reach or trail values are set here.
            return a;
        }

        // Schwebt die Ausstattung woanders, steht sie nicht in der Hand.
        a.InHand = model.transform.parent == hand && model.activeInHierarchy;
        // "-" marks a model with no parent, so the error text in CompareHold still names a joint.
        a.Joint = model.transform.parent ? model.transform.parent.name : "-";
        a.Pos = model.transform.localPosition;
        a.Euler = model.transform.localEulerAngles;
        // Gap, Reach and the trail values are only set when MeshBounds yields a box; otherwise
        // they keep their initial values.
        if (MeshBounds(model, out Bounds box))
        {
            // SqrDistance is zero for a point inside the box, so Gap is 0 when the hand lies
            // within the model's bounds.
            a.Gap = Mathf.Sqrt(box.SqrDistance(hand.position));
            float far = 0;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick the sign on each axis, so i from 0 to 7 visits all
                // eight corners; for example, i = 5 (binary 101) gives the corner at +x, -y, +z.
                Vector3 v = box.center + Vector3.Scale(box.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                far = Mathf.Max(far, Vector3.Distance(v, hand.position));
            }
            // Reach is the distance from the hand to the farthest corner, which gives the item's
            // length measured from the grip.
            a.Reach = far;

            // Die Punkte der Schlag-Spur müssen am Modell liegen, nicht daneben.
            foreach (MeleeWeaponTrail trail in model.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                // Inactive trail components are counted too, because GetComponentsInChildren is
                // called with true.
                a.Trails++;
                foreach (Transform tip in new[] { trail._base, trail._tip })
                {
                    if (tip)
                    {
                        // TrailGap keeps the largest distance of any trail base or tip from the
                        // model's box, so a single stray point is enough to fail the 0.3 m check
                        // in CompareHold.
                        a.TrailGap = Mathf.Max(a.TrailGap, Mathf.Sqrt(box.SqrDistance(tip.position)));
                    }
                }
            }
        }
        return a;
    }

    /// <summary>Stellt das Maß neben die Vorlage: muss am selben Gelenk sitzen.</summary>
    private static void CompareHold(Hold mine, Hold theirs, List<string> problems, bool sameModel)
    {
        // A model that is not in the hand makes the position, gap and reach checks meaningless, so
        // this reports one problem and stops.
        if (!mine.InHand)
        {
            problems.Add("nicht in der Hand (hängt an " + mine.Joint + ")");
            return;
        }
        if (mine.Left != theirs.Left || mine.Joint != theirs.Joint)
        {
            problems.Add("an " + mine.Joint + " statt " + theirs.Joint);
        }
        if (mine.Stance != theirs.Stance)
        {
            problems.Add($"Haltung {mine.Stance} statt {theirs.Stance}");
        }
        // The tolerances are 1 cm and 1 degree. Comparing rotations as quaternions avoids false
        // alarms when Euler angles wrap; for example, 359° against 1° counts as 2°.
        if (Vector3.Distance(mine.Pos, theirs.Pos) > 0.01f || Quaternion.Angle(Quaternion.Euler(mine.Euler), Quaternion.Euler(theirs.Euler)) > 1)
        {
            problems.Add($"im Gelenk verschoben oder verdreht ({mine.Pos} / {mine.Euler} statt {theirs.Pos} / {theirs.Euler})");
        }
        if (mine.Gap > 0.08f)
        {
            problems.Add($"das Modell beginnt {mine.Gap:0.00} m neben der Hand");
        }
        // When the template has no reach (for example, no bounds were found), the ratio falls back
        // to 1 and the reach check passes. With sameModel false, a template reach of 1.00 m and a
        // reach of 1.90 m give a ratio of 1.9, which is above 1.8 and is reported; with sameModel
        // true, only ±10 % is allowed.
        float ratio = theirs.Reach > 0.01f ? mine.Reach / theirs.Reach : 1;
        if (ratio < (sameModel ? 0.9f : 0.5f) || ratio > (sameModel ? 1.1f : 1.8f))
        {
            problems.Add($"reicht {mine.Reach:0.00} m statt {theirs.Reach:0.00} m");
        }
        if (mine.Trails > 0 && mine.TrailGap > 0.3f)
        {
            problems.Add($"Schlag-Schweif sitzt {mine.TrailGap:0.00} m neben dem Modell");
        }
    }

    // ------------------------------------------------------------ Schläge

    private static List<Projectile> OwnProjectiles(Player player)
    {
        // Searches every loaded Projectile on each call, so callers take this snapshot only when
        // they need it; destroyed entries and projectiles from other owners are filtered out.
        return UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(p => p && p.m_owner == player).ToList();
    }

    /// <summary>
    /// Schlägt einmal zu und hält Angriffs-Zustand, Ereignisse, Treffer, Klips und
    /// Geschosse fest.
    /// </summary>
    private static IEnumerator DoSwing(Player player, ItemDrop.ItemData item, bool secondary, Swing s, Shots shots, float pitchUp)
    {
        // The Attack definition comes from the item's shared data, so the primary and the
        // secondary attack are read from the same item.
        Attack attack = secondary ? item.m_shared.m_secondaryAttack : item.m_shared.m_attack;
        s.Available = secondary ? item.HaveSecondaryAttack() : item.HavePrimaryAttack();
        if (!s.Available)
        {
            // An unavailable attack leaves every other field of s untouched. CompareSwing returns
            // early for it as long as the template also lacks that attack.
            yield break;
        }
        // Mit mehr als einem Klip spielt das Spiel einen davon aus.
        s.Random = attack.m_attackRandomAnimations >= 2;
        GameObject template = item.m_dropPrefab;
        // The drop prefab's textures are taken up front so that a projectile spawned later can be
        // checked against the item's look.
        HashSet<Texture> tplColours = Textures(template);

        // Das Ende des vorigen Angriffs abwarten.
        Calm(player);
        // Stamina is topped up before each start attempt, so a previous swing cannot leave too
        // little stamina to start this one.
        player.AddStamina(500);
        Look(player, fwd, pitchUp);
        // Waits until no attack or minor action is running, then one more frame, so the trace
        // below records only this swing.
        yield return Until(() => !player.InAttack() && !player.InMinorAction(), 2);
        yield return null;

        // The Trace is created after the wait, so the clips it reports as new belong to this
        // swing.
        Trace trace = new Trace(player.m_animator);
        Vector3 origin = player.transform.position;

        // Seitlich versetzt und leicht erhöht.
        Vector3 camPos = origin + fwd * 2.8f + right * 1.4f + Vector3.up * 1.5f;
        Vector3 camAt = origin + Vector3.up * 1.15f;

        // Geschosse, die schon vor dem Hieb da waren.
        HashSet<int> known = new HashSet<int>(OwnProjectiles(player).Select(p => p.GetInstanceID()));

        // StartAttack can return false; up to six tries, 0.25 s apart, give the player about 1.5 s
        // to become ready.
        for (int attempt = 0; attempt < 6 && !s.Started; attempt++)
        {
            player.AddStamina(500);
            Look(player, fwd, pitchUp);
            s.Started = player.StartAttack(null, secondary);
            if (!s.Started)
            {
                yield return new WaitForSeconds(0.25f);
            }
        }
        if (!s.Started)
        {
            yield break;
        }
        // start is time zero for From, To, HitAt and the event times read later.
        float start = Time.time;
        int shot = 0;
        float shotAt = 0;
        // A hard limit of 5 s keeps a swing that never ends from blocking the whole run.
        while (Time.time - start < 5)
        {
            trace.Sample();
            float t = Time.time - start;
            if (player.InAttack())
            {
                // From is the first time the player was seen in the attack state, and To is the
                // last time.
                if (s.From < 0)
                {
                    s.From = t;
                }
                s.To = t;
            }
            else if ((s.From >= 0 && t - s.To > 0.3f) || (s.From < 0 && t > 1.5f))
            {
                // The loop ends 0.3 s after the attack state is left, or after 1.5 s if the state
                // was never entered; for example, with From 0.1 and To 1.0, it stops at about t =
                // 1.31.
                break;
            }
            if (s.HitAt < 0)
            {
                // A negative value means that the hit event has not been seen yet, so it is polled
                // every frame until it appears.
                s.HitAt = EventAt(player, start, "OnAttackTrigger", "Hit");
            }

            // Neue eigene Geschosse nach dem Treffer zählen.
            if (s.HitAt >= 0 && s.Projectiles == 0 && attack.m_attackType == Attack.AttackType.Projectile)
            {
                // Projectiles are recorded only once, for the first frame after the hit in which
                // new ones appear, so projectiles that appear later are not counted.
                List<Projectile> own = OwnProjectiles(player).Where(p => !known.Contains(p.GetInstanceID())).ToList();
                if (own.Count > 0)
                {
                    s.Projectiles = own.Count;
                    s.Projectile = Utils.GetPrefabName(own[0].gameObject);
                    s.ProjectileSpeed = own[0].m_vel.magnitude;
                    // The projectile counts as looking like the item only when it shares a texture
                    // with the drop prefab and SameTint finds no colour difference.
                    s.ProjectileLooksLikeItem = Textures(own[0].gameObject).Overlaps(tplColours)
                        && SameTint(own[0].gameObject, template);
                }
            }

            // Drei Bilder: kurz nach Beginn, beim Treffer und kurz danach.
            if (shots != null && s.From >= 0)
            {
                // The pictures follow a small state machine: shot 0 becomes 1 at 0.1 s after From,
                // 1 becomes 2 at the hit (or at 1.2 s without one), and 2 becomes 3 0.22 s later.
                // Together with the picture Measure takes before the swing, that gives four
                // images.
                if (shot == 0 && t - s.From >= 0.1f)
                {
                    shots.Add(camPos, camAt, 45);
                    shot = 1;
                }
                else if (shot == 1 && (s.HitAt >= 0 || t - s.From > 1.2f))
                {
                    shots.Add(camPos, camAt, 45);
                    shot = 2;
                    shotAt = t;
                }
                else if (shot == 2 && t - shotAt >= 0.22f)
                {
                    shots.Add(camPos, camAt, 45);
                    shot = 3;
                }
            }
            yield return null;
        }
        // Sampling for another 0.3 s lets the trace see the end of the swing's clips and any
        // trigger that stays set.
        yield return Sample(trace, 0.3f, null);
        // Event times are read again over the whole record, so late events found after the loop
        // are also counted.
        s.HitAt = EventAt(player, start, "OnAttackTrigger", "Hit");
        s.TrailOn = EventAt(player, start, "TrailOn");
        s.TrailOff = EventAt(player, start, "TrailOff");
        // Triggers are joined in order of first appearance, with duplicates removed, so the string
        // compares equal for the same sequence of trigger names.
        s.Trigger = string.Join("+", Triggers(player, start).Distinct());
        s.Clips = trace.NewClips;
        s.ClipText = trace.ClipText(6);
        s.Stuck = trace.Stuck();
        // Left is true only when the attack state is over once sampling has finished.
        s.Left = !player.InAttack();
        s.TPose = trace.TPose;
        s.BonePeak = trace.BonePeak;
    }

    /// Gleiche Farbe je Textur: Geschoss und Waffe gleich gefärbt.
    private static bool SameTint(GameObject a, GameObject b)
    {
        // Maps each main texture to its material colour. Particle, line and trail renderers are
        // skipped, and when several materials share a texture, the last one wins.
        Dictionary<Texture, Color> Colours(GameObject root)
        {
            Dictionary<Texture, Color> colours = new Dictionary<Texture, Color>();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
                {
                    continue;
                }
                foreach (Material m in r.sharedMaterials)
                {
                    if (m && m.HasProperty("_MainTex") && m.HasProperty("_Color") && m.mainTexture)
                    {
                        colours[m.mainTexture] = m.color;
                    }
                }
            }
            return colours;
        }
        Dictionary<Texture, Color> ca = Colours(a);
        foreach (KeyValuePair<Texture, Color> y in Colours(b))
        {
            // Only textures present on both objects are compared, so objects with no shared
            // texture count as the same tint.
            if (!ca.TryGetValue(y.Key, out Color x))
            {
                continue;
            }
            // The sum of the RGB differences may be at most 0.12; for example, 0.50 grey against
            // 0.55 grey gives 0.15, which counts as a different tint.
            if (Mathf.Abs(x.r - y.Value.r) + Mathf.Abs(x.g - y.Value.g) + Mathf.Abs(x.b - y.Value.b) > 0.12f)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks run from coarse to fine. A mismatch in availability or start returns at once, because
    /// the later timing and clip checks would only repeat it.
    /// </summary>
    private static void CompareSwing(string what, Swing mine, Swing theirs, List<string> problems)
    {
        if (mine.Available != theirs.Available)
        {
            problems.Add(what + ": " + (mine.Available ? "vorhanden" : "fehlt") + ", bei der Vorlage " + (theirs.Available ? "vorhanden" : "nicht"));
            return;
        }
        if (!mine.Available)
        {
            return;
        }
        if (!theirs.Started)
        {
            // When the template itself did not start, there is nothing to compare against, so this
            // is reported instead of judging the item.
            problems.Add(what + ": die Vorlage ließ sich im Test nicht auslösen");
            return;
        }
        if (!mine.Started)
        {
            problems.Add(what + ": startet nicht");
            return;
        }
        if (mine.From < 0)
        {
            // This does not return, so the remaining checks still add their findings to the same
            // report.
            problems.Add(what + ": Angriffs-Zustand nie erreicht (Auslöser '" + mine.Trigger + "')");
        }
        if (!mine.Left)
        {
            problems.Add(what + ": Angriffs-Zustand nicht wieder verlassen");
        }
        // Ein Auslöser, der in der Verlaufs-Aufnahme noch steht, bleibt an.
        if (mine.Stuck.Length > 0)
        {
            problems.Add(what + ": Auslöser hängt (" + mine.Stuck + ")");
        }
        if (mine.TPose > 0.05f)
        {
            problems.Add($"{what}: {mine.TPose:0.00} s in der T-Haltung");
        }
        if (mine.Trigger != theirs.Trigger)
        {
            problems.Add(what + ": Auslöser '" + mine.Trigger + "' statt '" + theirs.Trigger + "'");
        }
        if (theirs.HitAt >= 0 && mine.HitAt < 0)
        {
            problems.Add(what + ": kein Treffer-Ereignis (Vorlage nach " + Sec(theirs.HitAt) + ")");
        }
        else if (theirs.HitAt >= 0 && Mathf.Abs(mine.HitAt - theirs.HitAt) > 0.15f)
        {
            problems.Add(what + ": Treffer nach " + Sec(mine.HitAt) + " statt " + Sec(theirs.HitAt));
        }
        // Mit einer Zufallsfolge bestimmt der Zufall den Klip je Hieb, der eigene
        // Ablauf ist dann nicht an den der Vorlage gebunden.
        if (!mine.Random && !new HashSet<string>(mine.Clips).SetEquals(theirs.Clips))
        {
            problems.Add(what + ": Klips " + string.Join("/", mine.Clips) + " statt " + string.Join("/", theirs.Clips));
        }
        // The duration tolerance is the larger of 0.2 s and 20 % of the template's duration; for
        // example, a 1.5 s template allows 0.3 s.
        if (mine.Duration >= 0 && theirs.Duration >= 0 && Mathf.Abs(mine.Duration - theirs.Duration) > Mathf.Max(0.2f, theirs.Duration * 0.2f))
        {
            problems.Add(what + ": dauert " + Sec(mine.Duration) + " statt " + Sec(theirs.Duration));
        }
        // Only the presence of the trail on and off events is compared, not their timing.
        if ((theirs.TrailOn >= 0) != (mine.TrailOn >= 0) || ((theirs.TrailOff >= 0) != (mine.TrailOff >= 0)))
        {
            problems.Add(what + ": Schweif-Ereignisse " + Sec(mine.TrailOn) + "/" + Sec(mine.TrailOff) + " statt " + Sec(theirs.TrailOn) + "/" + Sec(theirs.TrailOff));
        }
        // The counts compare only the first batch of projectiles that DoSwing records after the
        // hit.
        if (theirs.Projectiles != mine.Projectiles)
        {
            problems.Add($"{what}: {mine.Projectiles} Geschosse statt {theirs.Projectiles}");
        }
    }

    /// Misst Haltung, Hieb und Zweitangriff eines Items und nimmt die Bilder dazu auf.
    private static IEnumerator Measure(Player player, string id, Melee m, string photo, float pitchUp, float pitchSecond)
    {
        m.Id = id;
        // Each measurement starts from a reset player. If Give returns null, Got stays as the
        // caller left it and no swing is done.
        Reset(player);
        yield return new WaitForSeconds(0.3f);
        ItemDrop.ItemData item = Give(player, id);
        if (item == null)
        {
            yield break;
        }
        m.Got = true;
        player.EquipItem(item, false);
        // The 0.8 s wait lets the equip settle before Held reads the grip.
        yield return new WaitForSeconds(0.8f);
        m.Hold = Held(player, item);
        Vector3 origin = player.transform.position;

        Shots first = new Shots(photo);
        // The first picture is taken before the swing, from the same camera position DoSwing uses.
        first.Add(origin + fwd * 2.8f + right * 1.4f + Vector3.up * 1.5f, origin + Vector3.up * 1.15f, 45);
        yield return DoSwing(player, item, false, m.First, first, pitchUp);
        m.First.File = first.Save();
        yield return new WaitForSeconds(0.4f);
        // Ein Ein-Hieb-Stab ist nach dem ersten Wurf verbraucht.
        if (!player.GetInventory().ContainsItem(item))
        {
            // If the item cannot be given again, item stays null and the secondary attack is
            // skipped, so m.Second is left as constructed.
            item = Give(player, id);
            if (item != null)
            {
                player.EquipItem(item, false);
                yield return new WaitForSeconds(0.8f);
            }
        }
        if (item != null)
        {
            Shots second = new Shots(photo + "_zweit");
            yield return DoSwing(player, item, true, m.Second, second, pitchSecond);
            m.Second.File = second.Save();
            yield return new WaitForSeconds(0.3f);
        }
        // Hands are emptied and the item removed, so the next Measure starts without it.
        EmptyHands(player);
        WorldTest.RemoveAll(player, id);
        yield return new WaitForSeconds(0.2f);
    }

    private static IEnumerator MeleeGroup(Player player, string templateId, string[] mods, bool sameModel, float pitchUp = 22, float pitchSecond = 22)
    {
        // The template is measured first, because every item in the group is compared against its
        // results.
        Melee template = new Melee();
        yield return Measure(player, templateId, template, "vorlage_" + templateId.ToLowerInvariant(), pitchUp, pitchSecond);
        if (!template.Got || !template.First.Started)
        {
            // If the template was not given or its primary attack did not start, every item in the
            // group is reported as unchecked and none is measured.
            Soft(P + ": Vorlage " + templateId + " ließ sich nicht schlagen (im Gepäck " + template.Got + ", Hieb gestartet " + template.First.Started + ") – " + string.Join(", ", mods.Select(Label)) + " ungeprüft");
            yield break;
        }
        // Picks the first of the template's attacks that recorded a projectile look, for the info
        // line.
        Swing c = new[] { template.First, template.Second }.FirstOrDefault(s => s.ProjectileLooksLikeItem != null);
        WorldTest.Info(P + ", Vorlage " + templateId + ": " + template.Hold.Text + "; Hieb " + template.First.Text + "; Zweitangriff " + template.Second.Text + (c == null ? string.Empty : $"; Geschoss in der Farbe des Items: {c.ProjectileLooksLikeItem}"));
        foreach (string mod in mods)
        {
            Melee m = new Melee();
            yield return Measure(player, mod, m, FileOf(mod), pitchUp, pitchSecond);
            List<string> problems = new List<string>();
            if (!m.Got)
            {
                problems.Add("Item fehlt");
            }
            else
            {
                CompareHold(m.Hold, template.Hold, problems, sameModel);
                CompareSwing("Hieb", m.First, template.First, problems);
                CompareSwing("Zweitangriff", m.Second, template.Second, problems);
            }
            Swing geschoss = new[] { m.First, m.Second }.FirstOrDefault(s => s.ProjectileLooksLikeItem != null);
            string ton = geschoss == null ? string.Empty : geschoss.ProjectileLooksLikeItem.Value ? "; das Geschoss trägt die Farbe des Items" : "; das Geschoss sieht aus wie die Vorlage, nicht wie das Item";
            // Only non-empty picture file names are listed in the report.
            string bild = string.Join(", ", new[] { m.First.File, m.Second.File }.Where(f => f.Length > 0));
            if (problems.Count == 0)
            {
                // A clean result also reports the template's reach, hit time and duration next to
                // the item's values, so drift stays visible even within the tolerances.
                WorldTest.Ok($"{P}, {Label(mod)} (wie {templateId}): {m.Hold.Text} (Vorlage {template.Hold.Reach:0.00} m); Hieb {m.First.Text} "
                    + "(Vorlage Treffer " + Sec(template.First.HitAt) + ", " + Sec(template.First.Duration) + "); Zweitangriff " + m.Second.Text
                    + (template.Second.Available ? " (Vorlage Treffer " + Sec(template.Second.HitAt) + ", " + Sec(template.Second.Duration) + ")" : string.Empty)
                    + "; Zustand erreicht und verlassen, kein Auslöser hängt" + ton + " – " + bild);
            }
            else
            {
                Soft("Bewegung, " + Label(mod) + " (wie " + templateId + "): " + string.Join("; ", problems) + " – gemessen: " + m.Hold.Text + "; Hieb " + m.First.Text + "; Zweitangriff " + m.Second.Text + ton + " – " + bild);
            }
        }
        // Called once after every item of the group has been measured.
        RemoveDrops(stage, 70f);
    }

    private static IEnumerator Tools(Player player)
    {
        // Axes are compared with sameModel false, so their reach may be 0.5 to 1.8 times the
        // template's; pickaxes use true, which keeps reach within ±10 %.
        yield return MeleeGroup(player, "AxeIron", new[] { "KM_Fellir", "KM_AxeFlametal", "KM_AxeBloodgold" }, false);
        yield return MeleeGroup(player, "PickaxeBlackMetal", new[] { "KM_PickaxeFlametal", "KM_PickaxeBloodgold" }, true);
    }

    /// <summary>
    /// Spannt den Bogen und schießt.
    /// </summary>
    private static IEnumerator DoDraw(Player player, string bowId, string ammoId, BowShot b, Shots shots, float pitchUp, bool keepEquipped = false)
    {
        Reset(player);
        yield return new WaitForSeconds(0.3f);
        ItemDrop.ItemData bow = Give(player, bowId);
        // Twenty pieces of ammunition are given, and the shot is skipped if either the bow or the
        // ammunition is missing.
        ItemDrop.ItemData ammo = Give(player, ammoId, 20);
        if (bow == null || ammo == null)
        {
            yield break;
        }
        b.Got = true;
        player.EquipItem(bow, false);
        yield return new WaitForSeconds(0.9f);
        b.Hold = Held(player, bow);
        Attack attack = bow.m_shared.m_attack;
        b.DrawParam = attack.m_drawAnimationState;
        Animator animator = player.m_animator;
        Look(player, fwd, pitchUp);
        // Hold and draw time are cleared, then two physics steps and a frame pass, so the draw
        // measured below starts from zero.
        player.m_attackHold = false;
        player.m_attackDrawTime = 0;
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();
        yield return null;
        Vector3 origin = player.transform.position;
        b.Origin = origin;
        Vector3 camPos = origin + fwd * 2.6f + right * 1.7f + Vector3.up * 1.5f;
        Vector3 camAt = origin + Vector3.up * 1.25f;
        Trace trace = new Trace(animator);
        HashSet<int> known = new HashSet<int>(OwnProjectiles(player).Select(p => p.GetInstanceID()));
        float start = Time.time;
        int shot = 0;
        // While m_attackHold is true the draw keeps going; the loop runs for at most 6 s.
        player.m_attackHold = true;
        while (Time.time - start < 6)
        {
            trace.Sample();
            player.AddStamina(50);
            Look(player, fwd, pitchUp);
            float t = Time.time - start;
            float draw = player.GetAttackDrawPercentage();
            b.MaxDraw = Mathf.Max(b.MaxDraw, draw);
            // ParamSeen records whether the animator bool named by the draw state was ever set
            // during the draw.
            if (b.DrawParam.Length > 0 && animator.GetBool(b.DrawParam))
            {
                b.ParamSeen = true;
            }
            if (draw >= 1 && b.FullAfter < 0)
            {
                b.FullAfter = t;
            }
            if (shots != null)
            {
                // The first picture is taken at 45 % draw and the second 0.15 s after full draw;
                // the loop ends 0.35 s after full draw.
                if (shot == 0 && draw >= 0.45f)
                {
                    shots.Add(camPos, camAt, 45);
                    shot = 1;
                }
                else if (shot == 1 && b.FullAfter >= 0 && t - b.FullAfter >= 0.15f)
                {
                    shots.Add(camPos, camAt, 45);
                    shot = 2;
                }
            }
            if (b.FullAfter >= 0 && t - b.FullAfter >= 0.35f)
            {
                break;
            }
            yield return null;
        }
        player.m_attackHold = false;
        // Times after the release are measured from release, not from the start of the draw.
        float release = Time.time;
        float from = -1, to = -1;
        while (Time.time - release < 2.5f)
        {
            trace.Sample();
            float t = Time.time - release;
            if (player.InAttack())
            {
                if (from < 0)
                {
                    from = t;
                }
                to = t;
            }
            else if ((from >= 0 && t - to > 0.3f) || (from < 0 && t > 1.2f))
            {
                // Same end rule as in DoSwing, but the limit without any attack state is 1.2 s.
                break;
            }
            if (b.HitAt < 0)
            {
                b.HitAt = EventAt(player, release, "OnAttackTrigger", "Hit");
            }
            if (b.HitAt >= 0 && b.Arrows == 0)
            {
                List<Projectile> fresh = OwnProjectiles(player).Where(p => !known.Contains(p.GetInstanceID())).ToList();
                if (fresh.Count > 0)
                {
                    // Arrows are recorded once, for the first frame after the hit in which new
                    // projectiles appear, and that frame also takes the release picture.
                    b.Arrows = fresh.Count;
                    b.Arrow = Utils.GetPrefabName(fresh[0].gameObject);
                    b.ArrowSpeed = fresh[0].m_vel.magnitude;
                    if (shots != null && shot < 3)
                    {
                        shots.Add(camPos, camAt, 45);
                        shot = 3;
                    }
                }
            }
            yield return null;
        }
        yield return Sample(trace, 0.3f, null);
        b.Fired = from >= 0;
        b.Left = !player.InAttack();
        b.Trigger = string.Join("+", Triggers(player, release).Distinct());
        b.Clips = trace.NewClips;
        b.Stuck = trace.Stuck();
        b.TPose = trace.TPose;
        if (b.DrawParam.Length > 0 && animator.GetBool(b.DrawParam))
        {
            // A draw bool that is still set after sampling is reported as stuck, alongside any
            // trigger the trace found.
            b.Stuck = (b.Stuck.Length > 0 ? b.Stuck + ", " : string.Empty) + b.DrawParam + " bleibt gesetzt";
        }
        // With keepEquipped, the bow and ammunition stay with the player for the caller to use.
        if (!keepEquipped)
        {
            EmptyHands(player);
            WorldTest.RemoveAll(player, bowId);
            WorldTest.RemoveAll(player, ammoId);
        }
    }

    private static void CompareDraw(BowShot mine, BowShot theirs, List<string> problems, bool sameModel)
    {
        if (!mine.Got)
        {
            problems.Add("Item fehlt");
            return;
        }
        CompareHold(mine.Hold, theirs.Hold, problems, sameModel);
        // Full draw is required, and 0.99 allows for rounding in the draw percentage.
        if (mine.MaxDraw < 0.99f || mine.FullAfter < 0)
        {
            problems.Add($"spannt nur bis {mine.MaxDraw:P0}");
        }
        if (mine.DrawParam != theirs.DrawParam || mine.ParamSeen != theirs.ParamSeen)
        {
            problems.Add($"Spann-Zustand '{mine.DrawParam}' gesetzt {mine.ParamSeen} (Vorlage '{theirs.DrawParam}' {theirs.ParamSeen})");
        }
        if (!mine.Fired || !mine.Left)
        {
            problems.Add($"Schuss gestartet {mine.Fired}, Zustand verlassen {mine.Left}");
        }
        if (mine.Trigger != theirs.Trigger)
        {
            problems.Add("Auslöser '" + mine.Trigger + "' statt '" + theirs.Trigger + "'");
        }
        if (!new HashSet<string>(mine.Clips).SetEquals(theirs.Clips))
        {
            problems.Add("Klips " + string.Join("/", mine.Clips) + " statt " + string.Join("/", theirs.Clips));
        }
        // Zero arrows is reported even when the template also shot none, because a bow that fires
        // nothing fails.
        if (mine.Arrows != theirs.Arrows || mine.Arrows == 0)
        {
            problems.Add($"{mine.Arrows} Geschosse statt {theirs.Arrows}");
        }
        // The release time is only compared when the template produced a hit event, with a
        // tolerance of 0.15 s.
        if (theirs.HitAt >= 0)
        {
            if (mine.HitAt < 0 || Mathf.Abs(mine.HitAt - theirs.HitAt) > 0.15f)
            {
                problems.Add("löst nach " + Sec(mine.HitAt) + " statt " + Sec(theirs.HitAt));
            }
        }
        if (mine.Stuck.Length > 0)
        {
            problems.Add("hängt: " + mine.Stuck);
        }
        if (mine.TPose > 0.05f)
        {
            problems.Add($"{mine.TPose:0.00} s in der T-Haltung");
        }
    }

    /// <summary>Hebt den Schild an und senkt ihn nach einer kurzen Deckung wieder.</summary>
    private static IEnumerator DoBlock(Player player, string shieldId, Guard g, string photo)
    {
        Reset(player);
        yield return new WaitForSeconds(0.3f);
        ItemDrop.ItemData shield = Give(player, shieldId);
        if (shield == null)
        {
            yield break;
        }
        g.Got = true;
        player.EquipItem(shield, false);
        yield return new WaitForSeconds(0.9f);
        g.Hold = Held(player, shield);
        Vector3 origin = player.transform.position;
        Vector3 camPos = origin + fwd * 2.6f - right * 1.5f + Vector3.up * 1.5f;
        Vector3 camAt = origin + Vector3.up * 1.2f;
        Shots shots = new Shots(photo);
        shots.Add(camPos, camAt, 45);
        Trace trace = new Trace(player.m_animator);
        // Blocking is held for 1.0 s; the callback records whether blocking or the animator's
        // "blocking" bool was ever seen and takes the middle picture after 0.55 s.
        player.m_blocking = true;
        bool shot = false;
        yield return Sample(trace, 1.0f, t =>
        {
            g.Blocking = g.Blocking || player.IsBlocking();
            g.Param = g.Param || player.m_animator.GetBool("blocking");
            if (!shot && t > 0.55f)
            {
                shot = true;
                shots.Add(camPos, camAt, 45);
            }
            return false;
        });
        player.m_blocking = false;
        // After lowering the shield, 0.9 s of sampling lets the animation return; pictures are
        // taken before, during and after the block.
        yield return Sample(trace, 0.9f, null);
        shots.Add(camPos, camAt, 45);
        g.Clips = trace.NewClips;
        // Back needs both the trace's Back result and the "blocking" bool to be cleared at the
        // end.
        g.Back = trace.Back && !player.m_animator.GetBool("blocking");
        g.Stuck = trace.Stuck();
        g.TPose = trace.TPose;
        g.File = shots.Save();
        EmptyHands(player);
        WorldTest.RemoveAll(player, shieldId);
        yield return new WaitForSeconds(0.2f);
    }
}
