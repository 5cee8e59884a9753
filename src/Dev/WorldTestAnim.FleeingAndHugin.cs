/*
 * Runs the movement checks of the in-world animation test as coroutines. Fleeing spawns two
 * animals in front of the player and raises the player's noise for 4.2 seconds. Meanwhile it
 * samples each animal's animator trace, peak speed and last position, and takes up to three camera
 * shots; it then grades each animal and reports Ok or Soft. HuginLanding sets aside foreign raven
 * texts and the tutorial flag, then spawns each active station in turn and waits for the non-Munin
 * raven to land on its perch, talk and leave. A finally block restores the raven texts, and small
 * helpers read head height, song status, audible clips, particle counts and cooking-slot contents.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Elvatec.Content;
using Elvatec.Dev;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elvatec.Dev
{
    internal static partial class WorldTestAnim
    {

        // Auerhahn und Schneehase, wenn der Spieler Lärm macht: beide müssen wegrennen
        // und dabei in die Lauf-Animation kommen.
        private static IEnumerator Fleeing(Player player)
        {
            player.SetGhostMode(false);
            // The player starts six units behind the stage point, lifted 0.05 above the ground
            // height at that spot.
            Vector3 startSpot = stage - fwd * 6;
            startSpot.y = ZoneSystem.instance.GetGroundHeight(startSpot) + 0.05f;
            Move(player, startSpot);
            Look(player, fwd, 0);

            (string prefab, string flee)[] cases =
            {
                ("KM_Capercaillie", "tjaeder_flieht"),
                ("KM_SnowHare", "snoehare_flieht"),
            };
            var running = new List<(string name, GameObject go, Trace trace, Shots shots, Vector3 start)>();
            int i = 0;
            foreach (var (prefab, flee) in cases)
            {
                // For example, i=0 gives right*-3 and i=1 gives right*+3, so the two animals stand
                // six apart, three ahead of the stage, facing back toward the player.
                Vector3 pos = stage + right * (-3 + i++ * 6) + fwd * 3;
                GameObject go = Spawn(prefab, pos, Quaternion.LookRotation(-fwd), true);
                if (go)
                {
                    Animator animator = go.GetComponentInChildren<Animator>();
                    // AlwaysAnimate keeps the animator updating while off screen, so the trace
                    // keeps getting fresh samples.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    running.Add((prefab, go, new Trace(animator), new Shots(flee), go.transform.position));
                }
            }

            float start = Time.time;
            int shots = 0;
            var peak = new Dictionary<string, float>();
            // last starts at each spawn position, so an animal destroyed before it is ever sampled
            // reports 0 m covered.
            var last = running.ToDictionary(r => r.name, r => r.start);
            while (Time.time - start < 4.2f)
            {
                player.AddNoise(15);
                // The Where filter skips animals whose GameObject has been destroyed, relying on
                // Unity's bool conversion.
                foreach (var (name, go, trace, _, _) in running.Where(o => o.go))
                {
                    trace.Sample();
                    Vector3 at = go.transform.position;
                    float speed = go.GetComponent<Character>().GetVelocity().magnitude;
                    // A name not yet in peak starts from 0, so peak holds the highest velocity
                    // magnitude seen so far.
                    peak[name] = Mathf.Max(peak.TryGetValue(name, out float previous) ? previous : 0, speed);
                    last[name] = at;
                }

                float t = Time.time - start;
                // Each threshold fires once because shots must equal the earlier count, and at
                // most one shot is taken per frame; a frame at t=2.5 with shots==1 takes the
                // second shot.
                if (shots == 0 && t > 1.4f || shots == 1 && t > 2.3f || shots == 2 && t > 3.2f)
                {
                    shots++;
                    foreach (var (_, go, _, animalShots, _) in running.Where(o => o.go))
                    {
                        Vector3 at = go.transform.position;
                        // Cross(up, forward) is the animal's right side, so the camera sits 4
                        // units to its right and 1.4 up, aiming 0.3 above it.
                        Vector3 side_dir = Vector3.Cross(Vector3.up, go.transform.forward);
                        animalShots.Add(at + side_dir * 4 + Vector3.up * 1.4f, at + Vector3.up * 0.3f, 40);
                    }
                }
                yield return null;
            }

            var motion = new List<string>();
            var problems = new List<string>();
            foreach (var (name, go, trace, animalShots, begin) in running)
            {
                string picture = animalShots.Save();
                float reach = Vector3.Distance(last[name], begin);
                float fast = peak.TryGetValue(name, out float p) ? p : 0;
                // A destroyed animal counts 0 footsteps; otherwise events are counted from the
                // loop's start time.
                int steps = go ? EventCount(go.GetComponent<Character>(), start, "FootStep") : 0;
                string details = $"{name} {reach:0.0} m in 4,2 s, bis {fast:0.0} m/s, Klips {string.Join("/", trace.AllClips)}, Knochen {trace.BoneRate:0}°/s, {steps} Schritte – {picture}";
                // A pass needs all four: more than 5 m covered, bone rate above 5°/s, under 0.1 s
                // without a clip, and an empty Stuck string.
                if (reach > 5 && trace.BoneRate > 5 && trace.NoClip < 0.1f && trace.Stuck().Length == 0) motion.Add(details);
                else problems.Add(details + $" (ohne Klip {trace.NoClip:0.0} s, hängt '{trace.Stuck()}')");
                Remove(go);
            }
            // A prefab that failed to spawn never enters running, so motion.Count falls short of
            // cases.Length and the result is Soft.
            if (problems.Count == 0 && motion.Count == cases.Length) WorldTest.Ok($"Bewegung, Flucht vor dem Spieler (echte KI): {string.Join("; ", motion)}");
            else Soft($"Bewegung, Flucht: {string.Join("; ", problems)}{(motion.Count > 0 ? " – in Ordnung: " + string.Join("; ", motion) : "")}");
            Reset(player);
        }

        // Höhe des Kopfknochens über dem Fußpunkt des Besuchers (0, wenn es keinen gibt).
        private static float HeadHeight(GuestVisitor guest, Animator animator)
        {
            // GetBoneTransform gives null for non-humanoid avatars, which makes the result 0.
            Transform head = animator ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (!head || !guest) return 0;
            return head.position.y - guest.transform.position.y;
        }

        // Gibt dem Besucher etwas über die echten Wege: erst anvisieren (hovering), dann benutzen.
        private static void Offer(Player player, GuestVisitor guest, ItemDrop.ItemData item)
        {
            // The hovered object is set before UseItem, so the item is used with the guest as the
            // hover target.
            player.m_hovering = guest.gameObject;
            player.UseItem(player.GetInventory(), item, false);
        }

        // Welches der Hausmusik-"Lieder" gerade hängt (-1 = keines).
        private static int SongOf(Player player)
        {
            // Returns the first index whose status effect, looked up by the stable hash of its
            // name, the player has; earlier songs win when several are active.
            for (int song = 0; song < Guest.Songs.Length; song++)
                if (player.GetSEMan().HaveStatusEffect((Guest.Songs[song]).GetStableHashCode()))
                    return song;
            return -1;
        }

        // Spielt irgendwo noch eine km_-Aufnahme?
        private static bool SongAudible()
        {
            // Scans every AudioSource in the scene, unsorted, for one playing a clip whose name
            // starts with km_ (ordinal comparison).
            return Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .Any(a => a && a.isPlaying && a.clip && a.clip.name.StartsWith("km_", StringComparison.Ordinal));
        }

        // Der Rabe, der Tipps gibt (nicht sein Bruder Munin).
        private static Raven FindHugin()
        {
            // With several non-Munin ravens, any one of them may be returned, since the search is
            // unsorted.
            return Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).FirstOrDefault(r => r && !r.m_isMunin);
        }

        // Hugin an den eigenen Stationen: er muss anfliegen, genau auf dem Landeplatz
        // sitzen, beim Gespräch erzählen, den Tipp als gesehen merken und wieder davonfliegen.
        // Fremde Landeplätze und Texte werden für die Probe beiseitegelegt und danach zurückgegeben.
        private static IEnumerator HuginLanding(Player player)
        {
            // These values are captured before anything changes so that the finally block can
            // restore them.
            bool tutorials = Raven.m_tutorialsEnabled;
            List<Raven.RavenText> otherPerches = Raven.m_staticTexts.Where(t => !Elvatec.Content.Hugin.IsOwnKey(t.m_key)).ToList();
            List<Raven.RavenText> otherTexts = Raven.m_tempTexts.ToList();
            var placed = new List<GameObject>();
            (string key, string shot)[] keys =
            {
                ("km_clayoven", "hugin_lehmofen"),
                ("km_quern", "hugin_handmuehle"),
            };
            // Only foreign static texts and all temp texts are cleared, so just this code's own
            // tips remain for the raven; the finally block undoes this and the two flags below.
            Raven.m_staticTexts.RemoveAll(t => !Elvatec.Content.Hugin.IsOwnKey(t.m_key));
            Raven.m_tempTexts.Clear();
            Raven.m_tutorialsEnabled = true;
            Elvatec.Content.Hugin.Testing = true;
            try
            {
                Reset(player);
                // Forgetting the keys first lets HaveSeenTutorial later show whether the talk
                // marked them seen.
                foreach (var (key, _) in keys) Elvatec.Content.Hugin.Forget(player, key);

                var good = new List<string>();
                var bad = new List<string>();
                int index = 0;
                foreach (var (key, shot) in keys)
                {
                    // Inactive keys are skipped without counting as bad, and index advances only
                    // for active ones.
                    if (!Elvatec.Content.Hugin.IsActive(key)) continue;
                    Elvatec.Content.Hugin.Tip tip = Elvatec.Content.Hugin.Find(key);
                    // The first active station stands at right*-2, the second at right*+2, five
                    // units ahead.
                    Vector3 pos = stage + fwd * 5 + right * (index++ * 4 - 2);
                    GameObject station = Spawn(tip.Station, pos, Quaternion.LookRotation(-fwd), true);
                    if (!station) { bad.Add(tip.Station + " fehlt"); continue; }
                    placed.Add(station);

                    // If no guide point is found, perch falls back to the station position; the
                    // landing test below needs a guide, so that case times out as bad after 16 s.
                    GuidePoint guide = Elvatec.Content.Hugin.FindPerch(station, key);
                    Raven hugin = null;
                    Trace trace = null;
                    var shots = new Shots(shot);
                    float start = Time.time;
                    bool flyShot = false;
                    float landed = -1;
                    Vector3 perch = guide ? guide.transform.position : pos;
                    Vector3 camPos = perch - fwd * 3 + right * 1.2f + Vector3.up * 0.8f;
                    while (Time.time - start < 16)
                    {
                        // The raven is searched for every frame until found, and a trace is made
                        // only if it has an animator.
                        if (!hugin)
                        {
                            hugin = FindHugin();
                            if (hugin && hugin.m_animator)
                            {
                                hugin.m_animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                                trace = new Trace(hugin.m_animator);
                            }
                        }
                        trace?.Sample();
                        // Only counts when the raven's current text points at this station's guide
                        // point, so a landing anywhere else is ignored.
                        if (hugin && guide && hugin.m_currentText != null && hugin.m_currentText.m_guidePoint == guide)
                        {
                            if (!flyShot && hugin.IsFlying())
                            {
                                flyShot = true;
                                shots.Add(camPos, perch + Vector3.up * 0.3f, 45);
                            }
                            // landed is the number of seconds since start; it stays -1 if no
                            // landing happens within 16 s.
                            if (hugin.IsSpawned() && !hugin.IsFlying())
                            {
                                landed = Time.time - start;
                                break;
                            }
                        }
                        yield return null;
                    }

                    // A missing trace means no raven with an animator was ever found, which is
                    // also a failure; the shots taken so far are still saved.
                    if (landed < 0 || trace == null)
                    {
                        bad.Add(tip.Station + ": Hugin landet nicht (Rabe " + (hugin ? "da" : "fehlt") + ", Marken " + (trace == null ? "-" : string.Join("→", trace.Tags)) + ")");
                        shots.Save();
                        continue;
                    }

                    yield return Sample(trace, 1.2f, null);
                    shots.Add(camPos, perch + Vector3.up * 0.15f, 45);
                    float offset = Vector3.Distance(hugin.transform.position, perch);
                    // feet is the mesh bottom minus the perch height, or 99 when no bounds are
                    // available.
                    float feet = MeshBounds(hugin.m_visual, out Bounds bounds) ? bounds.min.y - perch.y : 99;
                    string arriveTags = string.Join("→", trace.Tags);
                    string arriveClips = string.Join("/", trace.AllClips);
                    bool flew = trace.SawTag("flying");

                    // A fresh trace keeps NewClips limited to the clips that appear after the
                    // interaction.
                    var talk = new Trace(hugin.m_animator);
                    hugin.Interact(player, false, false);
                    yield return Sample(talk, 1.2f, null);
                    shots.Add(camPos, perch + Vector3.up * 0.15f, 45);
                    List<string> talkClips = talk.NewClips;
                    if (Chat.instance) Chat.instance.ClearNpcText(hugin.gameObject);

                    float away = -1;
                    // away takes the value the callback receives when IsAway first reports true,
                    // and stays -1 if that never happens in the window.
                    yield return Sample(talk, 9, t =>
                    {
                        if (!hugin.IsAway()) return false;
                        away = t;
                        return true;
                    });
                    string stuck = talk.Stuck();
                    string picture = shots.Save();
                    bool seen = player.HaveSeenTutorial(key);
                    string details = $"auf {tip.Station}: {arriveTags} in {Sec(landed)} ({(flew ? "Anflug" : "ohne Anflug")}, Klips {arriveClips}), sitzt {offset:0.00} m vom "
                        + $"Landeplatz, Füße {feet:0.00} m darüber; erzählt (Klips {string.Join("/", talkClips)}), fliegt nach {Sec(away)} davon – {picture}";
                    // A pass needs an offset under 5 cm, the tip marked seen, at least one talk
                    // clip, a departure, nothing stuck and under 0.1 s without a clip.
                    if (offset < 0.05f && seen && talkClips.Count > 0 && away >= 0 && stuck.Length == 0 && trace.NoClip < 0.1f) good.Add(details);
                    else bad.Add(details + $" (gemerkt {seen}, hängt '{stuck}', ohne Klip {trace.NoClip:0.0} s)");

                    Remove(station);
                    // Dropping the station from placed keeps the finally block from removing it a
                    // second time.
                    placed.Remove(station);
                    yield return new WaitForSeconds(1);
                }

                // Ok needs at least one good station, so a run with every key inactive ends as
                // Soft with an empty list.
                if (bad.Count == 0 && good.Count > 0) WorldTest.Ok($"Bewegung, Hugin landet {string.Join("; ", good)}");
                else Soft($"Bewegung, Hugin: {string.Join(" | ", bad)}{(good.Count > 0 ? " – in Ordnung: " + string.Join("; ", good) : "")}");
            }
            finally
            {
                Elvatec.Content.Hugin.Testing = false;
                foreach (var (key, _) in keys) Elvatec.Content.Hugin.Forget(player, key);
                foreach (GameObject go in placed) Remove(go);
                Raven hugin = FindHugin();
                if (hugin && Chat.instance) Chat.instance.ClearNpcText(hugin.gameObject);
                Raven.m_tutorialsEnabled = tutorials;
                // Foreign perches come back only if their guide point still exists and they are
                // not already listed, so destroyed guide points are dropped and no duplicates
                // appear.
                Raven.m_staticTexts.AddRange(otherPerches.Where(t => t.m_guidePoint && !Raven.m_staticTexts.Contains(t)).ToList());
                Raven.m_tempTexts.AddRange(otherTexts.Where(t => !Raven.m_tempTexts.Contains(t)).ToList());
            }
        }

        // Belegt einen Platz einer Kochstelle direkt im ZDO: Ware, Garzeit und Zustand.
        private static void SetSlot(ZDO zdo, int slot, string item, float seconds, int status = 0)
        {
            // Keys join a prefix with the slot index, so slot 2 writes under slot2 and
            // slotstatus2.
            zdo.Set("slot" + slot, item);
            zdo.Set("slot" + slot, seconds);
            zdo.Set("slotstatus" + slot, status);
        }

        // Wie viele Partikelsysteme unter root gerade sichtbar laufen.
        private static int Playing(GameObject root)
        {
            if (!root) return 0;
            // Passing false leaves out inactive children; a system counts only while it is playing
            // and has live particles.
            return root.GetComponentsInChildren<ParticleSystem>(false).Count(p => p.isPlaying && p.particleCount > 0);
        }

        // Was auf dem Platz einer Kochstelle zu sehen ist.
        private static string Shown(CookingStation station, int slot)
        {
            // Only child 0 is checked: "-" for an empty slot, "(unsichtbar)" when that child is
            // inactive or has no mesh bounds, otherwise its name.
            if (station.m_slots[slot].childCount == 0) return "-";
            GameObject shown = station.m_slots[slot].GetChild(0).gameObject;
            if (!shown.activeInHierarchy || !MeshBounds(shown, out Bounds _)) return "(unsichtbar)";
            return shown.name;
        }
    }
}
