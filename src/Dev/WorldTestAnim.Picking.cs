/*
 * Runs in-game checks as Unity coroutines on a test stage: picking pickable plants, a plant that
 * shows only at night, and swinging at a tree, with the tables and animator tracer these checks
 * draw on. Picking spawns each plant in front of the player and makes the player interact with it.
 * It follows the animator with a Trace, counts the items that appear, back-dates the picked time
 * to force regrowth, and compares the triggers and clips with those of the vanilla raspberry bush,
 * which comes first in the list. It then steps the debug time of day to count visibility switches
 * of a night plant, and reports through WorldTest.Ok or Soft. DoChop fills a Chop record with the
 * swing, hit time, trunk shake, felling, log tilt and rest time, while Trace samples animator
 * states, clips, tags, bone motion, T-pose and unseen time frame by frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    /// <summary>
    /// Checks of animations, picking and felling on the test stage.
    /// </summary>
    internal static partial class WorldTestAnim
    {
        // ================================================================
        //  Check of the pickable plants: picking animation, fruit vanishing,
        //  drops and regrowth
        // ================================================================
        private static IEnumerator Picking(Player player)
        {
            Reset(player);
            EnvMan man = EnvMan.instance;
            // Debug time .5 is the value this method treats as day; it sets .97 for night and
            // restores .5 at the end.
            man.m_debugTime = .5f;
            var problems = new List<string>();
            var facts = new List<string>();

            // one plant with a fruit model and one without
            PlantDef plant = ContentLoader.Plants.FirstOrDefault(p => p.Id == "KM_HazelBush")
                             ?? ContentLoader.Plants.FirstOrDefault(p => p.FruitModel != null);
            // Falls back to the first plant without a fruit model. Either lookup may give null,
            // and a null id drops that tuple through the Where filter below.
            PlantDef sedge = ContentLoader.Plants.FirstOrDefault(p => p.Id == "KM_Pickable_WildLeek")
                             ?? ContentLoader.Plants.FirstOrDefault(p => p.FruitModel == null);

            // checked per plant: id, vanilla template, lift above the ground and
            // the name of the screenshots
            var carriers = new List<(string id, string template, float lift, string file)>
            {
                ("RaspberryBush", null, 0f, "vorlage_raspberrybush"),
                (plant?.Id, plant?.CloneFrom, 0f, "pfluecken_strauch"),
                (sedge?.Id, sedge?.CloneFrom, 0f, "pfluecken_kraut"),
                ("KM_MagpieNest", "Pickable_Dandelion", 1.5f, "pfluecken_elsternest"),
                ("KM_CapercaillieNest", "Pickable_Dandelion", 0f, "pfluecken_tjaedernest")
            };
            // The raspberry bush is first in the list, so its trigger and clips become the
            // reference for the later plants. They stay null if it fails to spawn, because the
            // continue comes before the assignment.
            string referenceTrigger = null;
            List<string> referenceClips = null;
            foreach ((string id, string template, float lift, string file) in carriers.Where(c => c.id != null))
            {
                Reset(player);
                Vector3 spot = stage + fwd * 1.3f;
                // The lift raises only the magpie nest, 1.5 units above the ground height.
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + lift;
                GameObject carrier = Spawn(id, spot, Quaternion.identity);
                Pickable pickable = carrier ? carrier.GetComponent<Pickable>() : null;
                // Uses Unity's object truth test, so a failed spawn or a missing Pickable is
                // logged as "fehlt" and the loop moves on without yielding.
                if (!pickable)
                {
                    problems.Add(id + " fehlt");
                    continue;
                }

                // Gives the spawned plant .9 s of game time before its state is read.
                yield return new WaitForSeconds(.9f);

                // the vanilla plant this one is cloned from, if any
                Pickable templatePickable = template == null
                    ? null : ZNetScene.instance.GetPrefab(template)?.GetComponent<Pickable>();
                Vector3 at = player.transform.position;
                // The camera sits 3.4 ahead, 1.9 to the right and 1.5 up from the player and looks
                // at a point .7 ahead and .9 up. Every shot of this plant uses this same pose, so
                // before, during and after frames can be compared.
                Vector3 camPos = at + fwd * 3.4f + right * 1.9f + Vector3.up * 1.5f;
                Vector3 camAt = at + fwd * .7f + Vector3.up * .9f;
                var shots = new Shots(file);
                shots.Add(camPos, camAt, 45f);

                // Ripeness is read before the interaction.
                bool ripe = Visible(pickable);
                string itemName = pickable.m_itemPrefab ? pickable.m_itemPrefab.name : "-";
                // Baseline count before picking: matching stacks lying in the world plus what the
                // player carries. Counting the inventory too means items picked straight into it
                // still show up in dropped.
                int lying = ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == itemName)
                                 .Sum(d => d.m_itemData.m_stack) + WorldTest.Count(player, itemName);
                // Created before Interact, so its start states and first sample come from before
                // the pick.
                var trace = new Trace(player.m_animator);
                float start = Time.time;
                player.Interact(carrier, false, false);
                bool shot = false;
                // The callback returns false on every call and takes one extra shot the first time
                // t passes .3 s.
                yield return Sample(trace, 2f, t => { if (!shot && t > .3f) { shot = true; shots.Add(camPos, camAt, 45f); } return false; });
                // Only triggers after start are listed, each once, joined by "+".
                string triggers = string.Join("+", Triggers(player, start).Distinct());
                List<string> clips = trace.NewClips;
                bool picked = pickable.GetPicked();
                bool hidden = !Visible(pickable);
                // Example: 2 lying plus 1 carried gives lying 3; a total of 5 after the pick gives
                // dropped 2.
                int dropped = ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == itemName)
                                 .Sum(d => d.m_itemData.m_stack) + WorldTest.Count(player, itemName) - lying;

                // Back-dating the picked time well past the respawn time lets the
                // plant regrow without waiting.
                long back = System.Math.Max(2, ZNet.instance.GetTime().Ticks
                                               - TimeSpan.FromMinutes(Mathf.Max(60f, pickable.m_respawnTimeMinutes) * 12f).Ticks);
                // Example: a respawn of 300 minutes back-dates 3600 minutes; anything under 60
                // uses 60 × 12 = 720 minutes. Max(2, …) keeps the tick value at least 2 when game
                // time is shorter than that span. Both the component field and the ZDO get the
                // value before UpdateRespawn is called.
                pickable.m_pickedTime = back;
                pickable.m_nview.GetZDO().Set(ZDOVars.s_pickedTime, back);
                pickable.UpdateRespawn();
                // Two frames pass before visibility is read again.
                yield return null;
                yield return null;
                // Regrowth needs the fruit visible and the plant no longer marked picked.
                bool regrown = Visible(pickable) && !pickable.GetPicked();
                shots.Add(camPos, camAt, 45f);

                string path = shots.Save();
                // Whether the plant asks for the plucking animation; trigOk and templateOk are
                // judged against this.
                bool pluckingMove = pickable.m_useInteractAnimation;
                // The reference fact is added whether or not the bush then passes.
                if (id == "RaspberryBush")
                {
                    referenceTrigger = triggers;
                    referenceClips = clips;
                    facts.Add("Vanilla-Himbeerstrauch: Auslöser '" + triggers + "', Klips "
                              + string.Join("/", clips));
                }

                // the plucking motion the plant announces must agree with the
                // trigger and clips the vanilla bush plays
                bool trigOk = !pluckingMove ? triggers.Length == 0
                    : string.IsNullOrEmpty(referenceTrigger) ? triggers.Length > 0
                    : triggers == referenceTrigger && new HashSet<string>(clips).SetEquals(referenceClips);
                // and with the template it was cloned from
                bool templateOk = !templatePickable
                                  || templatePickable.m_useInteractAnimation == pluckingMove;

                // In trigOk, a plant without the plucking move passes only with no triggers at
                // all. While no reference is set, any trigger passes. Otherwise the joined trigger
                // string must match exactly and the clip sets must be equal. The bush is compared
                // against its own just-stored values, so it fails only with an empty trigger.
                // Stuck() must also be empty and Back true.
                if (!ripe || !picked || !hidden || dropped <= 0 || !regrown || !trigOk || !templateOk
                    || trace.Stuck().Length > 0 || !trace.Back)
                {
                    problems.Add($"{id}: reif {ripe}, gepflückt {picked}, Frucht weg {hidden}, "
                                 + $"{dropped}× {itemName} gefallen, nachgewachsen {regrown}, "
                                 + $"Greif-Bewegung gewollt {pluckingMove} (Vorlage {(templatePickable ? templatePickable.m_useInteractAnimation.ToString() : "-")}), "
                                 + $"Auslöser '{triggers}', Klips {string.Join("/", clips)}, hängt '{trace.Stuck()}', zurück {trace.Back} – " + path);
                }
                else if (id != "RaspberryBush")
                {
                    // Passing plants other than the reference get a fact line. The bush already
                    // got one above.
                    facts.Add(id + ": "
                              + (pluckingMove ? "Greif-Bewegung '" + triggers + "'" : "ohne Greif-Bewegung (wie die Vorlage)")
                              + ", Frucht verschwindet, " + $"{dropped}× {itemName} fällt, wächst sichtbar nach – {path}");
                }

                // leftovers must not count toward the next plant
                Remove(carrier);
                // Drops within 70 of the stage are cleared so the next plant's count starts clean.
                RemoveDrops(stage, 70f);
            }

            // A plant that only shows at night: hidden by day, appearing once at
            // night (with its light, if it has one) and vanishing once in the
            // morning, each time a single switch without flicker.
            string nightPlant = Weather.Table.Where(e => e.Value.Night)
                                             .Select(e => e.Key).OrderBy(k => k.Contains("GlowMoss") ? 0 : 1).FirstOrDefault();
            // Keys containing "GlowMoss" are ordered first, and OrderBy keeps table order among
            // the rest. With no night entry at all, the whole night check is skipped and nothing
            // is reported for it.
            if (nightPlant != null)
            {
                Reset(player);
                Vector3 spot = stage + fwd * 1.6f;
                GameObject carrier = Spawn(nightPlant, spot, Quaternion.identity, true);
                Pickable pickable = carrier ? carrier.GetComponent<Pickable>() : null;
                if (!pickable)
                {
                    problems.Add(nightPlant + " fehlt");
                }
                else
                {
                    // 1.6 s of daytime pass before the first reading.
                    yield return new WaitForSeconds(1.6f);
                    Vector3 at = player.transform.position;
                    Vector3 camPos = at + fwd * 3.6f + right * 1.2f + Vector3.up * 1.2f;
                    Vector3 camAt = at + fwd * 1.6f + Vector3.up * .2f;
                    var shots = new Shots("nachtfund");

                    // The plant must be invisible at day before the switch.
                    bool hidden = !Visible(pickable);
                    shots.Add(camPos, camAt, 45f);
                    int switches = 0;
                    // Here shown holds the last seen visibility, and switches counts changes in it.
                    bool shown = Visible(pickable);
                    // -1 means not yet seen; on the first appearance it becomes the seconds since
                    // night was set.
                    float toNight = -1f;
                    man.m_debugTime = .97f;                       // night
                    float since = Time.time;
                    while (Time.time - since < 4f)
                    {
                        bool now = Visible(pickable);
                        // Example: it appears at .8 s, giving switches 1 and toNight .8. Off and
                        // on again would make 3 and fail the check.
                        if (now != shown) { switches++; shown = now; if (now && toNight < 0f) toNight = Time.time - since; }
                        yield return null;
                    }

                    // after the switch a glowing plant shows its light
                    Light lamp = carrier.GetComponentInChildren<Light>();
                    // The light is only noted in the fact and is not a pass condition.
                    bool lit = lamp && lamp.enabled;
                    shots.Add(camPos, camAt, 45f);

                    // and the morning: vanishing once, without flicker
                    int nightSwitches = switches;
                    // shown carries over from the night loop, so the morning counts changes from
                    // the state night ended in.
                    switches = 0;
                    float toDay = -1f;
                    man.m_debugTime = .5f;
                    since = Time.time;
                    while (Time.time - since < 4f)
                    {
                        bool now = Visible(pickable);
                        // toDay records the first disappearance after day returns.
                        if (now != shown) { switches++; shown = now; if (!now && toDay < 0f) toDay = Time.time - since; }
                        yield return null;
                    }
                    shots.Add(camPos, camAt, 45f);
                    string path = shots.Save();

                    // Passing needs day-hidden, exactly one switch in each 4-second window, and
                    // both times found.
                    if (!hidden || nightSwitches != 1 || toNight < 0f || switches != 1 || toDay < 0f)
                    {
                        problems.Add($"{nightPlant}: am Tag verborgen {hidden}, nachts {nightSwitches}× umgeschaltet (da nach {Sec(toNight)}), "
                                     + $"am Tag {switches}× (fort nach {Sec(toDay)}) – {path}");
                    }
                    // The fact line is added even when a problem was recorded above.
                    facts.Add(nightPlant + ": am Tag verborgen, bei Nacht nach " + Sec(toNight) + " da"
                              + (lit ? " (leuchtet)" : "")
                              + ", am Tag nach " + Sec(toDay) + " wieder fort – jeweils ein einziges Umschalten ohne Flackern, kein Überblenden (wie Vanilla-Pflanzen) – " + path);
                    Remove(carrier);
                }
            }

            // Restores day so later checks start from the same time of day.
            man.m_debugTime = .5f;
            // All clear gives Ok with the facts; otherwise Soft gets the problems followed by the
            // facts that did pass.
            if (problems.Count == 0) WorldTest.Ok("Bewegung, Pflücken: " + string.Join("; ", facts));
            else Soft("Bewegung, Pflücken: " + string.Join(" | ", problems)
                      + " – in Ordnung: " + string.Join("; ", facts));
            Reset(player);
            yield return new WaitForSeconds(1.2f);
        }

        // ================================================================
        //  Felling a tree: one swing at the given tree, watching the hit, the
        //  shaking trunk, the fall and the log coming to rest
        // ================================================================
        private static IEnumerator DoChop(Player player, GameObject tree, Chop c, Shots shots, Vector3 camPos, Vector3 camAt)
        {
            // the health left on a standing tree shows whether the hit landed
            TreeBase treeBase = tree ? tree.GetComponent<TreeBase>() : null;
            // Without a TreeBase there is no trunk to measure shake, and the loop ends as soon as
            // the object counts as felled.
            GameObject trunk = treeBase ? treeBase.m_trunk : null;
            // The view is used to notice the tree being destroyed.
            ZNetView view = tree ? tree.GetComponent<ZNetView>() : null;

            // logs already lying around are not the one this tree drops
            var known = new HashSet<int>(UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)
                                             .Select(l => l.GetInstanceID()));
            // With no tree, the aim point falls back to the player's own position.
            Vector3 spot = tree ? tree.transform.position : player.transform.position;

            // calm, full stamina and facing the tree before swinging
            Calm(player);
            player.AddStamina(500f);
            Look(player, spot - player.transform.position, 0f);
            // Waits up to 2 s for any running attack or minor action to end.
            yield return Until(() => !player.InAttack() && !player.InMinorAction(), 2f);
            yield return null;

            // the attack may not start right away, so it is retried a few times
            float start = Time.time;
            // Up to five StartAttack attempts, .25 s apart. None is made if c.Swung is already
            // true on entry.
            for (int attempt = 0; attempt < 5 && !c.Swung; attempt++)
            {
                Look(player, spot - player.transform.position, 0f);
                c.Swung = player.StartAttack(null, false);
                if (!c.Swung)
                {
                    yield return new WaitForSeconds(.25f);
                }
            }
            // The clock restarts after the attempts, so the 7 s window and HitAt count from the
            // swing.
            start = Time.time;
            TreeLog log = null;
            bool hitShot = false;
            bool fallShot = false;
            // Seconds the log has been continuously still; any frame that fails resets it.
            float settled = 0f;
            while (Time.time - start < 7f)
            {
                float t = Time.time - start;

                // the hit as the animation events report it
                if (c.HitAt < 0f) c.HitAt = EventAt(player, start, new[] { "OnAttackTrigger", "Hit" });
                // Shake keeps the largest angle of the trunk's local rotation from rest.
                if (trunk && tree && tree.activeInHierarchy)
                    c.Shake = Mathf.Max(c.Shake, Quaternion.Angle(trunk.transform.localRotation, Quaternion.identity));
                // Felled once the tree is gone, inactive or its view no longer valid; it is never
                // unset.
                if (!c.Felled && (!tree || !tree.activeInHierarchy || !view || !view.IsValid())) c.Felled = true;

                // The hit shot is taken .12 s after the reported hit.
                if (c.HitAt >= 0f && !hitShot && t - c.HitAt > .12f)
                {
                    hitShot = true;
                    shots?.Add(camPos, camAt, 55f);
                }
                if (c.Felled && !log)
                {
                    // A new log is a TreeLog not in the known set and within 12 units of the aim
                    // point; it is searched for every frame until one is found.
                    log = UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)
                        .FirstOrDefault(l => l && !known.Contains(l.GetInstanceID())
                                             && Vector3.Distance(l.transform.position, spot) < 12f);
                    c.Log = log;
                }
                if (log)
                {
                    // Tilt keeps the largest angle between the log's up axis and world up.
                    c.Tilt = Mathf.Max(c.Tilt, Vector3.Angle(log.transform.up, Vector3.up));
                    Rigidbody body = log.GetComponent<Rigidbody>();
                    if (!fallShot && c.Tilt > 25f)
                    {
                        fallShot = true;
                        shots?.Add(camPos, camAt, 55f);
                    }
                    // Rest needs linear and angular speed under .25 with tilt over 45 degrees for
                    // more than .4 s. Example: at 60 frames per second that is about 25 still
                    // frames in a row. Rest records seconds since the swing.
                    if (body && body.linearVelocity.magnitude < .25f && body.angularVelocity.magnitude < .25f && c.Tilt > 45f)
                    {
                        if ((settled += Time.deltaTime) > .4f) { c.Rest = t; break; }
                    }
                    else settled = 0f;
                }
                else if (!c.Felled && c.HitAt >= 0f && t - c.HitAt > 1.25f)
                {
                    // Ends 1.25 s after a hit that left the tree standing.
                    break;                             // not felled, nothing more will happen
                }
                else if (c.HitAt < 0f && t > 2.5f)
                {
                    // Ends after 2.5 s when no hit event appeared.
                    break;                             // no blow landed at all
                }
                else if (c.Felled && !treeBase)
                {
                    // A felled object without a TreeBase has no log to wait for.
                    break;
                }
                yield return null;
            }

            // a tree left standing must have stopped shaking
            if (!c.Felled && trunk)
            {
                // Counts as calm only when the trunk is within .05 degrees of rest.
                c.Calm = Quaternion.Angle(trunk.transform.localRotation, Quaternion.identity) < .05f;
                // Health falls back to the prefab's m_health when the ZDO has none, and is 0 when
                // the view is invalid.
                c.Health = view && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_health, treeBase.m_health)
                                                  : 0f;
            }
            shots?.Add(camPos, camAt, 55f);

            // Waits up to 1.5 s for the attack to end.
            yield return Until(() => !player.InAttack(), 1.5f);   // and back
        }

        /// <summary>
        /// Directions for placing plants and cameras relative to the stage and player, set to world
        /// axes.
        /// </summary>
        private static Vector3 fwd = Vector3.forward;
        private static Vector3 right = Vector3.right;
        private static readonly List<GameObject> Spawned = new List<GameObject>();
        private static readonly List<AnimEvent> Events = new List<AnimEvent>();
        private static readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Seven ids, each mapped to a distinct number from 1 to 7.
        /// </summary>
        private static readonly Dictionary<string, int> Hidden = new Dictionary<string, int>
        {
            ["KM_TomteCap"] = 1,
            ["KM_CooksLadle"] = 2,
            ["KM_GusirsBow"] = 3,
            ["KM_Svalinn"] = 4,
            ["KM_SleipnirsGirth"] = 5,
            ["KM_RatatoskCoat"] = 6,
            ["KM_Gleipnir"] = 7
        };

        /// <summary>
        /// Triples of a mod id, a vanilla prefab name and a group word; both hog entries share
        /// "hog" and both capercaillie entries share "tjader".
        /// </summary>
        private static readonly (string, string, string)[] Creatures =
        {
            ("KM_TruffleHog", "Boar", "hog"),
            ("KM_TruffleHog_piggy", "Boar_piggy", "hog"),
            ("KM_Capercaillie", "Hen", "tjader"),
            ("KM_CapercaillieChick", "Chicken", "tjader"),
            ("KM_SnowHare", "Hare", "snow")
        };

        /// <summary>
        /// Pairs a mod item with a vanilla prefab; several share one, such as three axes on
        /// AxeIron.
        /// </summary>
        private static readonly (string, string)[] ItemClones =
        {
            ("KM_Fellir", "AxeIron"),
            ("KM_AxeFlametal", "AxeIron"),
            ("KM_AxeBloodgold", "AxeIron"),
            ("KM_PickaxeFlametal", "PickaxeBlackMetal"),
            ("KM_PickaxeBloodgold", "PickaxeBlackMetal"),
            ("KM_NjordsRod", "FishingRod"),
            ("KM_AppleCudgel", "Club"),
            ("KM_CherryBow", "BowFineWood"),
            ("KM_RowanWard", "ShieldSilver"),
            ("KM_SloeSpear", "SpearWolfFang"),
            ("KM_CooksLadle", "Club"),
            ("KM_GusirsBow", "BowFineWood"),
            ("KM_Svalinn", "ShieldSilver"),
            ("KM_Gleipnir", "SpearChitin"),
            ("KM_SwordGlass", "SwordIron")
        };

        private static readonly List<string> FoodOutliers = new List<string>();

        // Follows an animator over a check: which states and clips each layer
        // runs, how much the bones move, T-pose and unseen time.
        private sealed partial class Trace
        {
            public readonly Animator Animator;
            /// <summary>
            /// At most 90 bones, with lastRotation as a parallel array holding each bone's previous
            /// sample.
            /// </summary>
            private readonly Transform[] bones;
            private readonly Quaternion[] lastRotation;
            private readonly Renderer[] renderers;
            private readonly int[] startState;
            /// <summary>
            /// Per-layer clip names and state hashes, each without consecutive repeats.
            /// </summary>
            private readonly List<string>[] clips;
            private readonly List<int>[] states;
            /// <summary>
            /// Seconds sums sample intervals, and Samples counts calls including the first.
            /// </summary>
            public float Seconds;
            public int Samples;
            /// <summary>
            /// BoneSum adds the mean bone angle of each sample; BonePeak is the largest mean angle
            /// per second.
            /// </summary>
            public float BoneSum;
            public float BonePeak;
            public float TPose;
            /// <summary>
            /// NoClip is base-layer seconds with no weighted clip; Unseen counts samples, not
            /// seconds.
            /// </summary>
            public float NoClip;
            public int Unseen;
            /// <summary>
            /// Negative until the first Sample, which then uses a zero interval.
            /// </summary>
            private float lastTime = -1f;
            public readonly List<string> Tags = new List<string>();

            public Trace(Animator animator)
            {
                Animator = animator;
                // Takes the distinct bones of every skinned mesh, inactive ones included. Without
                // any, the first 60 transforms are used instead, the animator's own among them.
                List<Transform> found = animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                                .SelectMany(s => s.bones)
                                                .Where(b => b)
                                                .Distinct()
                                                .Take(90)
                                                .ToList();
                if (found.Count == 0)
                {
                    found = animator.GetComponentsInChildren<Transform>(true).Take(60).ToList();
                }
                bones = found.ToArray();
                lastRotation = bones.Select(b => b.localRotation).ToArray();
                // Particle renderers are left out, so Unseen reflects only meshes.
                renderers = animator.GetComponentsInChildren<Renderer>(true)
                                    .Where(r => !(r is ParticleSystemRenderer))
                                    .ToArray();
                int layers = animator.layerCount;
                startState = new int[layers];
                clips = new List<string>[layers];
                states = new List<int>[layers];
                for (int layer = 0; layer < layers; layer++)
                {
                    startState[layer] = animator.GetCurrentAnimatorStateInfo(layer).fullPathHash;
                    clips[layer] = new List<string>();
                    states[layer] = new List<int>();
                }
                // The first sample has dt 0, so it records states, clips and tags but no bone,
                // T-pose or time.
                Sample();
            }

            // adds the value unless it repeats the last one
            private static void Append<T>(List<T> list, T value)
            {
                // Example: appending A, A, B, A leaves A, B, A.
                if (list.Count == 0 || !EqualityComparer<T>.Default.Equals(list[list.Count - 1], value))
                {
                    list.Add(value);
                }
            }

            // the clip with the highest weight, if any weighs more than a trace
            private static string Top(AnimatorClipInfo[] infos)
            {
                AnimationClip best = null;
                // A clip must weigh more than .05 and more than the best so far; on a tie the
                // earlier one stays. Example: weights .04 and .03 give null.
                float weight = .05f;
                foreach (AnimatorClipInfo info in infos)
                {
                    if (info.clip && info.weight > weight)
                    {
                        best = info.clip;
                        weight = info.weight;
                    }
                }
                return best ? best.name : null;
            }

            private void NoteTag(int hash)
            {
                // Only tag hashes present in TagNames are kept, and a repeat of the last tag is
                // dropped.
                if (TagNames.TryGetValue(hash, out string name))
                {
                    Append(Tags, name);
                }
            }

            public void Sample()
            {
                if (!Animator) return;
                float now = Time.time;
                float dt = lastTime < 0f ? 0f : now - lastTime;
                lastTime = now;
                Samples++;
                Seconds += dt;

                for (int layer = 0; layer < clips.Length; layer++)
                {
                    // layers above the base one count only while they have weight
                    if (layer > 0 && Animator.GetLayerWeight(layer) < .01f) continue;

                    AnimatorStateInfo current = Animator.GetCurrentAnimatorStateInfo(layer);
                    Append(states[layer], current.fullPathHash);
                    NoteTag(current.tagHash);
                    string clip = Top(Animator.GetCurrentAnimatorClipInfo(layer));
                    if (clip != null) Append(clips[layer], clip);
                    else if (layer == 0) NoClip += dt;

                    // During a transition the next state's tag and clip are recorded too, so the
                    // clip list can show the next clip before the current one ends.
                    if (Animator.IsInTransition(layer))
                    {
                        AnimatorStateInfo next = Animator.GetNextAnimatorStateInfo(layer);
                        NoteTag(next.tagHash);
                        string nextClip = Top(Animator.GetNextAnimatorClipInfo(layer));
                        if (nextClip != null) Append(clips[layer], nextClip);
                    }
                }

                if (dt > 0f && bones.Length > 0)
                {
                    float sum = 0f;
                    for (int k = 0; k < bones.Length; k++)
                    {
                        if (!bones[k]) continue;
                        Quaternion rotation = bones[k].localRotation;
                        sum += Quaternion.Angle(lastRotation[k], rotation);
                        lastRotation[k] = rotation;
                    }
                    // Divides by all bones, skipped ones included. Example: angles 3, 0, 0 over dt
                    // .02 give a mean of 1 and a peak of 50 degrees per second.
                    float mean = sum / bones.Length;
                    BoneSum += mean;
                    BonePeak = Mathf.Max(BonePeak, mean / dt);
                }
                if (dt > 0f && IsTPose(Animator)) TPose += dt;
                if (renderers.Length > 0 && !renderers.Any(r => r && r.isVisible)) Unseen++;
            }

            /// <summary>
            /// Average mean bone angle per second over the traced time.
            /// </summary>
            public float BoneRate => Seconds > 0f ? BoneSum / Seconds : 0f;

            public bool SawTag(string tag) => Tags.Contains(tag);

            /// <summary>
            /// True when any layer has recorded more than one state; since repeats are collapsed,
            /// this means the state changed. Layers skipped for low weight hold no entries.
            /// </summary>
            public bool Changed => states.Any(s => s.Count > 1);
        }
    }
}
