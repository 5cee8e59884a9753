/*
 * Runs each modded animal side by side with the stock creature it is based on through standing,
 * walking, running, eating and death, and compares the two. MakeBeast spawns each creature and
 * hands control to Drive, which steers every beast the same way and stores a Gait per mode name.
 * After the consume trigger and a lethal hit, new ragdolls are matched to the beasts' death spots.
 * The final check reads the stored Gaits and the consume and death data, so those phases must run
 * first; it writes a pass line or a soft failure with the saved screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Dev
{
    internal static partial class WorldTestAnim
    {
        /// <summary>
        /// Returns null if the spawn fails or the object lacks a Character, a BaseAI or an Animator
        /// in its children; callers skip such ids. Scale takes only the x component of local scale.
        /// </summary>
        private static WorldTestAnim.Beast MakeBeast(string id, string template, bool mod, Vector3 position, Vector3 facing)
        {
            GameObject go = Spawn(id, position, Quaternion.LookRotation(facing), true);
            if (!go) return null;
            var b = new WorldTestAnim.Beast
            {
                Id = id,
                Template = template,
                Mod = mod,
                Go = go,
                Character = go.GetComponent<Character>(),
                Ai = go.GetComponent<BaseAI>(),
                Animator = go.GetComponentInChildren<Animator>(),
                Scale = go.transform.localScale.x,
            };
            if (!b.Character || !b.Ai || !b.Animator) return null;
            // The old culling mode is stored in Culling before it is overridden.
            b.Culling = b.Animator.cullingMode;
            // AlwaysAnimate keeps the animator updating while the beast is off camera, so bone
            // motion and clip timing are still measured for beasts outside the view.
            b.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // With the AI disabled, only the MoveTowards and StopMoving calls in Drive steer the
            // creature, so the mod and the stock beast get the same input.
            b.Ai.enabled = false;
            // Checked once at spawn. The result decides which beasts get the consume trigger and
            // is compared between mod and stock.
            b.HasConsume = HasParameter(b.Animator, "consume", AnimatorControllerParameterType.Trigger);
            return b;
        }

        /// <summary>
        /// Runs in two phases. For settle seconds every beast is steered at each fixed step so that
        /// its gait can steady. Only then are start positions, traces and state info captured, and
        /// sampling runs for seconds more. A direction whose squared length is 0.01 or less means
        /// standing still. The result overwrites beast.Gaits[mode], and each gets the elapsed
        /// measured time after every sample step.
        /// </summary>
        private static IEnumerator Drive(List<WorldTestAnim.Beast> beasts, string mode, Vector3 direction, bool run, float settle, float seconds, Action<float> each)
        {
            bool moving = direction.sqrMagnitude > 0.01f;
            float start = Time.time;
            while (Time.time - start < settle)
            {
                foreach (var beast in beasts.Where(x => x.Go))
                {
                    if (moving) beast.Ai.MoveTowards(direction, run);
                    else beast.Ai.StopMoving();
                }
                yield return new WaitForFixedUpdate();
            }

            // Beasts destroyed while settling are dropped here, so every parallel array below
            // shares the indices of live.
            var live = beasts.Where(b => b.Go).ToList();
            var traces = live.Select(b => new WorldTestAnim.Trace(b.Animator)).ToList();
            var from = live.Select(b => b.Go.transform.position).ToList();
            var param = new float[live.Count];
            var cycles = new float[live.Count];
            var lastNorm = live.Select(b => b.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime).ToArray();
            var lastHash = live.Select(b => b.Animator.GetCurrentAnimatorStateInfo(0).fullPathHash).ToArray();
            int samples = 0;
            float measure = Time.time;
            while (Time.time - measure < seconds)
            {
                for (int i = 0; i < live.Count; i++)
                {
                    var beast = live[i];
                    if (!beast.Go) continue;
                    if (moving) beast.Ai.MoveTowards(direction, run);
                    else beast.Ai.StopMoving();
                    traces[i].Sample();
                    param[i] += beast.Animator.GetFloat("forward_speed");
                    var state = beast.Animator.GetCurrentAnimatorStateInfo(0);
                    // Cycles grow only while the same state stays active and its normalized time
                    // rises. For example, 0.4 then 0.65 in one state adds 0.25, while a change to
                    // another state adds nothing and only resets the baseline.
                    if (state.fullPathHash == lastHash[i] && state.normalizedTime > lastNorm[i])
                        cycles[i] += state.normalizedTime - lastNorm[i];
                    lastHash[i] = state.fullPathHash;
                    lastNorm[i] = state.normalizedTime;
                }
                samples++;
                // The callback receives the elapsed measured time, which Animals uses to time one
                // snapshot per phase.
                each?.Invoke(Time.time - measure);
                yield return new WaitForFixedUpdate();
            }

            // The 0.01 s floor keeps the speed division finite when no time has passed.
            float span = Mathf.Max(0.01f, Time.time - measure);
            for (int i = 0; i < live.Count; i++)
            {
                var beast = live[i];
                if (!beast.Go) continue;
                // Only horizontal displacement counts. For example, 3.4 m moved over 1.7 s gives a
                // Speed of 2 m/s.
                Vector3 moved = beast.Go.transform.position - from[i];
                moved.y = 0f;
                // Param is the mean forward_speed per sample. Steps counts FootStep events since
                // the measurement began.
                beast.Gaits[mode] = new WorldTestAnim.Gait
                {
                    Speed = moved.magnitude / span,
                    Param = samples > 0 ? param[i] / samples : 0f,
                    Bones = traces[i].BoneRate,
                    Cycles = cycles[i],
                    Seconds = span,
                    Steps = EventCount(beast.Character, measure, "FootStep"),
                    Clips = traces[i].AllClips,
                    NoClip = traces[i].NoClip,
                };
            }
        }

        /// <summary>
        /// The camera sits distance along right, 0.9 behind and 1.3 up. It aims at a point raised
        /// by 0.35 times the beast's scale, so larger animals are framed higher. Only mod beasts
        /// have Shots; for all others this does nothing.
        /// </summary>
        private static void Snapshot(WorldTestAnim.Beast beast, float distance = 3.4f)
        {
            if (beast?.Go == null || beast.Shots == null) return;
            Vector3 at = beast.Go.transform.position;
            beast.Shots.Add(at + right * distance - fwd * 0.9f + Vector3.up * 1.3f, at + Vector3.up * (0.35f * beast.Scale), 40f);
        }

        private static IEnumerator Animals(Player player)
        {
            // Each tuple gives the mod id, the stock template id and the name used for that mod's
            // screenshots.
            var pairs = new[]
            {
                ("KM_TruffleHog", "Boar", "tryffelsvin"),
                ("KM_Capercaillie", "Hen", "tjaeder"),
                ("KM_SnowHare", "Hare", "snoehare"),
                ("KM_TruffleHog_piggy", "Boar_piggy", "ferkel"),
                ("KM_CapercaillieChick", "Chicken", "kueken"),
            };
            // The player is placed 11 units behind the stage at ground height and put in ghost
            // mode, and Banish is called within 80 of the stage before anything spawns.
            Vector3 spot = stage - fwd * 11f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.05f;
            WorldTestAnim.Move(player, spot);
            WorldTestAnim.Look(player, fwd, 0f);
            player.SetGhostMode(true);
            WorldTestAnim.Banish(stage, 80f);
            yield return new WaitForSeconds(0.3f);

            var beasts = new List<WorldTestAnim.Beast>();
            int col = 0;
            foreach (var p in pairs)
            {
                string fauna = p.Item1, template = p.Item2, pose = p.Item3;
                // Each pair spawns the mod id first, then the template, and both record the same
                // template. The later check finds the stock beast by Id equal to the mod's
                // Template.
                foreach (var env in new[] { (fauna, true), (template, false) })
                {
                    string id = env.Item1;
                    bool mod = env.Item2;
                    // col rises for every spawn attempt, even a failed one, so the beasts form one
                    // row 1.7 apart along fwd. With ten spawns the offsets run from -7.5 to -7.5 +
                    // 9 × 1.7 = 7.8.
                    Vector3 pos = stage - WorldTestAnim.right * 10f + fwd * (-7.5f + col++ * 1.7f);
                    var b = MakeBeast(id, template, mod, pos, WorldTestAnim.right);
                    if (b == null)
                    {
                        WorldTestAnim.Soft("Bewegung, Tiere: " + id + " ließ sich nicht aufstellen");
                        continue;
                    }
                    if (mod) b.Shots = new WorldTestAnim.Shots(pose);
                    beasts.Add(b);
                }
            }
            // If nothing spawned, ghost mode is switched off and every later phase is skipped.
            if (beasts.Count == 0)
            {
                player.SetGhostMode(false);
                yield break;
            }
            yield return new WaitForSeconds(1f);
            // The flag limits each moving phase to one set of snapshots. It is reset before the
            // next phase.
            bool shot = false;

            // --- Stand, Gang, Lauf -----------------------------------------------
            yield return Drive(beasts, "Stand", Vector3.zero, false, 0.3f, 1.3f, null);
            yield return Drive(beasts, "Gang", WorldTestAnim.right, false, 0.8f, 1.7f, t =>
            {
                if (!shot && t > 0.9f)
                {
                    shot = true;
                    foreach (var b in beasts.Where(x => x.Mod)) Snapshot(b, 3.4f);
                }
            });
            shot = false;
            yield return Drive(beasts, "Lauf", WorldTestAnim.right, true, 0.5f, 1.3f, t =>
            {
                if (!shot && t > 0.7f)
                {
                    shot = true;
                    foreach (var b in beasts.Where(x => x.Mod)) Snapshot(b, 4.2f);
                }
            });
            // The Halt gait is stored but is not among the modes the final check compares.
            yield return Drive(beasts, "Halt", Vector3.zero, false, 1f, 0.2f, null);

            // --- Fressen und Wühlen ---------------------------------------------
            var eaters = beasts.Where(b => b.Go && b.HasConsume).ToList();
            // Traces are created before the trigger fires so the clips it starts can be seen. The
            // loop then samples each frame, not each fixed step, for 2.6 s.
            var eatTraces = eaters.Select(b => new WorldTestAnim.Trace(b.Animator)).ToList();
            foreach (var b in eaters)
                b.Go.GetComponent<ZSyncAnimation>().SetTrigger("consume");
            shot = false;
            float eatStart = Time.time;
            while (Time.time - eatStart < 2.6f)
            {
                foreach (var tr in eatTraces) tr.Sample();
                if (!shot && Time.time - eatStart > 0.7f)
                {
                    shot = true;
                    foreach (var b in eaters.Where(x => x.Mod)) Snapshot(b, 2.8f);
                }
                yield return null;
            }
            // The consume results come from each trace's NewClips, Back and Stuck.
            for (int i = 0; i < eaters.Count; i++)
            {
                eaters[i].ConsumeClips = eatTraces[i].NewClips;
                eaters[i].ConsumeBack = eatTraces[i].Back;
                eaters[i].ConsumeStuck = eatTraces[i].Stuck();
            }

            // --- Tod unter der Waffe ---------------------------------------------
            var known = new HashSet<int>(UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Select(r => r.GetInstanceID()));
            // The ragdoll ids recorded just above let only wrecks that appear after the kill count
            // as corpses.
            var deathSpots = new Dictionary<WorldTestAnim.Beast, Vector3>();
            var furs = new Dictionary<WorldTestAnim.Beast, HashSet<Texture>>();
            foreach (var b in beasts.Where(x => x.Go))
            {
                // The position and fur textures are taken before the hit, because the death spot
                // and the living fur are what the ragdoll is compared with.
                deathSpots[b] = b.Go.transform.position;
                furs[b] = WorldTestAnim.Textures(b.Go);
                b.Effects = WorldTestAnim.Filled(b.Character.m_deathEffects);
                var hit = new HitData();
                // A hit of 100000 damage is applied to each beast. Any beast still alive
                // afterwards is reported at the end.
                hit.m_damage.m_damage = 100000f;
                hit.m_point = b.Character.GetCenterPoint();
                hit.m_dir = WorldTestAnim.right;
                b.Character.Damage(hit);
            }
            yield return new WaitForSeconds(0.35f);
            // Vorher vorhandene Wracks bleiben im Bild und dürfen nicht als Kadaver gelten.
            var added = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Where(r => r && !known.Contains(r.GetInstanceID())).ToList();
            var dollOf = new Dictionary<WorldTestAnim.Beast, Ragdoll>();
            foreach (var b in deathSpots.Keys)
            {
                // Matching is greedy. Each beast, in dictionary order, takes the nearest unclaimed
                // new ragdoll, and it is accepted only within 1.2 m of the death spot. A beast
                // with no ragdoll that close keeps Doll false.
                var doll = added.Where(d => !dollOf.Values.Contains(d)).OrderBy(d => Vector3.Distance(d.transform.position, deathSpots[b])).FirstOrDefault();
                if (doll && Vector3.Distance(doll.transform.position, deathSpots[b]) < 1.2f)
                {
                    dollOf[b] = doll;
                    b.Doll = true;
                    b.DollName = Utils.GetPrefabName(doll.gameObject);
                    b.DollScale = doll.transform.lossyScale.x;
                    b.DollFur = WorldTestAnim.Textures(doll.gameObject).Overlaps(furs[b]);
                }
            }
            foreach (var b in beasts.Where(x => x.Mod))
            {
                // Mod beasts with a matched ragdoll get one more screenshot aimed at the body's
                // average position.
                if (dollOf.TryGetValue(b, out var d) && d && b.Shots != null)
                {
                    Vector3 c = d.GetAverageBodyPosition();
                    b.Shots.Add(c + WorldTestAnim.right * 2.8f - fwd * 0.9f + Vector3.up * 1.3f, c + Vector3.up * 0.2f, 40f);
                }
            }
            // After 2.2 s more, each ragdoll's drift from the death spot, its height above the
            // ground and its fastest rigidbody speed are recorded.
            yield return new WaitForSeconds(2.2f);
            foreach (var kv in dollOf)
            {
                var doll = kv.Value;
                if (!doll) continue;
                Vector3 c = doll.GetAverageBodyPosition();
                kv.Key.DollDrift = Vector3.Distance(c, deathSpots[kv.Key]);
                kv.Key.DollSink = c.y - ZoneSystem.instance.GetGroundHeight(c);
                var rbs = doll.GetComponentsInChildren<Rigidbody>();
                kv.Key.DollSpeed = rbs.Length > 0 ? rbs.Max(b => b.linearVelocity.magnitude) : 0f;
            }

            // --- Prüfung ---------------------------------------------------------
            int alive = beasts.Count(b => b.Go && b.Character && !b.Character.IsDead());
            foreach (var mine in beasts.Where(b => b.Mod))
            {
                // Screenshots are saved before the template lookup. A missing stock beast gives a
                // soft note and skips the checks for that mod.
                var stock = beasts.FirstOrDefault(b => !b.Mod && b.Id == mine.Template);
                string pngs = mine.Shots != null ? mine.Shots.Save() : string.Empty;
                if (stock == null) { WorldTestAnim.Soft(P + ", " + mine.Id + ": Vorlage " + mine.Template + " fehlt im Test"); continue; }

                var issues = new List<string>();
                foreach (string cap in new[] { "Stand", "Gang", "Lauf" })
                {
                    // Stand is checked only for clip gaps and clip sets. Gang and Lauf also check
                    // speed, bones, footsteps and the animator tempo.
                    if (!mine.Gaits.TryGetValue(cap, out var g) || !stock.Gaits.TryGetValue(cap, out var r)) { issues.Add(cap + ": nicht gemessen"); continue; }
                    if (g.NoClip > 0.1f) issues.Add($"{cap}: {g.NoClip:0.0} s ohne Klip");
                    if (!new HashSet<string>(g.Clips).SetEquals(r.Clips)) issues.Add(cap + ": Klips " + string.Join("/", g.Clips) + " statt " + string.Join("/", r.Clips));
                    if (cap == "Stand") continue;
                    if (g.Speed < 0.5f) issues.Add($"{cap}: bewegt sich nicht ({g.Speed:0.0} m/s)");
                    // Bone motion fails if it is below 60% of the stock value or below 5°/s. For
                    // example, stock at 200°/s needs at least 120°/s.
                    if (g.Bones < r.Bones * 0.6f || g.Bones < 5f) issues.Add($"{cap}: Knochen {g.Bones:0}°/s statt {r.Bones:0}°/s – gleitet");
                    if (r.Steps > 0 && g.Steps == 0) issues.Add($"{cap}: keine Schritt-Ereignisse (Vorlage {r.Steps})");
                    // The tolerance is the larger of 0.6 and 30% of the measured speed. At 4 m/s
                    // it is 1.2, so a Param of 2.5 is reported.
                    if (Mathf.Abs(g.Param - g.Speed) > Mathf.Max(0.6f, g.Speed * 0.3f))
                        issues.Add($"{cap}: Animator-Tempo {g.Param:0.0} bei {g.Speed:0.0} m/s");
                }
                if (mine.HasConsume != stock.HasConsume) issues.Add($"Auslöser 'consume' vorhanden {mine.HasConsume} (Vorlage {stock.HasConsume})");
                // A rule with an idle trigger other than consume is reported as unchecked, because
                // only consume is fired in this test.
                var rule = Elvatec.Content.Fauna.Rules.TryGetValue(mine.Id, out var fr) ? fr : null;
                if (rule != null && rule.IdleTrigger != null && rule.IdleTrigger != "consume")
                    issues.Add("Wühl-Auslöser '" + rule.IdleTrigger + "' wurde nicht geprüft");
                // The consume check fails if no clip was seen, if the animation does not return
                // while stock does, if Stuck is non-empty, or if the clip set differs from stock.
                if (mine.HasConsume && mine.ConsumeClips != null)
                {
                    if (mine.ConsumeClips.Count == 0 || (!mine.ConsumeBack && stock.ConsumeBack) || mine.ConsumeStuck.Length > 0
                        || (stock.ConsumeClips != null && !new HashSet<string>(mine.ConsumeClips).SetEquals(stock.ConsumeClips)))
                        issues.Add("Fressen/Wühlen: Klips " + string.Join("/", mine.ConsumeClips) + " (Vorlage " + (stock.ConsumeClips == null ? "-" : string.Join("/", stock.ConsumeClips)) + $"), zurück {mine.ConsumeBack}, hängt '{mine.ConsumeStuck}'");
                }
                else if (rule != null && rule.IdleTrigger != null)
                    issues.Add("das Tier soll wühlen/picken, sein Animator kennt den Auslöser aber nicht");
                // If one side leaves a corpse and the other does not, that alone is reported.
                // Otherwise the fur, the scale (tolerance 0.03) and the drift (the larger of 3 and
                // stock drift plus 2) are checked.
                if (mine.Doll != stock.Doll) issues.Add($"Kadaver {mine.Doll} (Vorlage {stock.Doll})");
                else if (mine.Doll)
                {
                    if (!mine.DollFur) issues.Add($"Kadaver {mine.DollName} trägt ein anderes Fell als das lebende Tier");
                    if (Mathf.Abs(mine.DollScale - mine.Scale) > 0.03f)
                        issues.Add($"Kadaver ×{mine.DollScale:0.00}, das Tier ×{mine.Scale:0.00} – es springt beim Sterben in der Größe");
                    if (mine.DollDrift > Mathf.Max(3f, stock.DollDrift + 2f) || mine.DollSink < -0.6f)
                        issues.Add($"Kadaver liegt {mine.DollDrift:0.0} m vom Tod entfernt, {mine.DollSink:0.0} m über dem Boden");
                }

                // A missing gait falls back to an empty Gait so that the summary text can still be
                // built.
                var walk = mine.Gaits.TryGetValue("Gang", out var gw) ? gw : new WorldTestAnim.Gait();
                var run = mine.Gaits.TryGetValue("Lauf", out var gn) ? gn : new WorldTestAnim.Gait();
                var stockRun = stock.Gaits.TryGetValue("Lauf", out var gr) ? gr : new WorldTestAnim.Gait();
                // The stride ratio is shown only when both run strides are positive. It divides by
                // the mod's scale to compare per body size.
                string stride = run.Stride > 0 && stockRun.Stride > 0 ? $"; im Lauf {run.Stride / mine.Scale / stockRun.Stride:0.00}× so weit je Durchlauf wie {mine.Template} (auf die Körpergröße gerechnet)" : string.Empty;
                string fressen = mine.HasConsume && mine.ConsumeClips != null ? "; 'consume' spielt " + string.Join("/", mine.ConsumeClips) + " und kehrt zurück" : string.Empty;
                string sterben = mine.Doll ? $"; Kadaver {mine.DollName} ×{mine.DollScale:0.00} im Fell des Tiers, bleibt {mine.DollDrift:0.0} m vom Platz liegen" : $"; kein Kadaver, {mine.Effects} Todes-Effekte (wie {mine.Template})";
                if (issues.Count == 0)
                    WorldTest.Ok($"{P}, {mine.Id} (wie {mine.Template}, ×{mine.Scale:0.##}): Gang {walk.Text}; Lauf {run.Text} " +
                                 $"(Vorlage {stockRun.Speed:0.0} m/s, Knochen {stockRun.Bones:0}°/s){stride}{fressen}{sterben} – {pngs}");
                else
                    WorldTestAnim.Soft($"{P}, {mine.Id} (wie {mine.Template}): " + string.Join("; ", issues) +
                                   $" – Gang {walk.Text}; Lauf {run.Text}{stride}{sterben} – {pngs}");
            }
            // Surviving beasts are counted once for all animals, because their corpse checks could
            // not run.
            if (alive > 0) WorldTestAnim.Soft($"{P}, Tiere: {alive} Tiere überlebten den Todesstoß – Kadaver ungeprüft");

            // After cleanup, the feeding and fleeing tests run in order, and ghost mode is
            // switched off only after both have finished.
            foreach (var b in beasts) Remove(b.Go);
            RemoveDrops(stage, 70f);
            yield return new WaitForSeconds(0.3f);
            yield return RunFeeding();
            yield return Fleeing(player);
            player.SetGhostMode(false);
        }
    }
}
