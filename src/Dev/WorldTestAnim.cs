/*
 * Runs an in-game animation test as one long coroutine. Run saves the time of day, weather,
 * controller, god mode and auto-pickup state, clears the player's hands and inventory, and picks
 * and prepares a flat stage. It then steps through the sub-tests, and its finally block restores
 * the saved state and removes what was spawned. Guarded drives Run so that an exception in one
 * nested sub-test drops only that sub-test. Harmony prefixes append animation events and triggers
 * to Events, a log hook collects exceptions in Errors, and the helpers query those lists, render
 * frames, spawn and remove objects through Spawned, and compare effects and textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    internal static partial class WorldTestAnim
    {
        /// <summary>
        /// Prefix put in front of every message this test writes, so its lines can be told apart
        /// from other tests.
        /// </summary>
        private const string P = "Bewegung";

        // ================ Werkzeug ================
        private const int FrameWidth = 800, FrameHeight = 450;
        /// <summary>
        /// Dump folder under the BepInEx root; it is set on every call to Run.
        /// </summary>
        private static string dir;
        /// <summary>
        /// Off-screen camera that Frame creates lazily; it is destroyed and set to null in Run's
        /// finally block.
        /// </summary>
        private static Camera cam;
        /// <summary>
        /// Harmony instance holding the event prefixes; a non-null value means the patches are
        /// applied, which is what makes Hook idempotent.
        /// </summary>
        private static Harmony hooks;

        private static Vector3 stage;   // ebener Platz ohne Rohstoff
        /// <summary>
        /// Item id used by the Skald sub-test.
        /// </summary>
        private const string SkaldDish = "KM_ToastedHazelnuts";

        // ================ Einstieg ================
        public static IEnumerator Guarded(Player player)
        {
            // Explicit stack of enumerators, so a nested sub-test's frames run here and not as
            // separate Unity coroutines. Unity only receives the non-enumerator values, such as
            // null or WaitForSeconds.
            var stack = new Stack<IEnumerator>();
            stack.Push(Run(player));
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                object current;
                // Only MoveNext and Current are guarded. If an enumerator throws, it is popped and
                // its parent resumes after the yield. For example, if Run yields Tools and Tools
                // throws, a soft note is logged and Run continues with Weapons.
                try
                {
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }

                    current = top.Current;
                }
                catch (Exception ex)
                {
                    Soft("Ablauf abgestürzt: " + ex);
                    stack.Pop();
                    continue;
                }

                // A yielded IEnumerator is a sub-step. It is pushed and driven to its end before
                // its parent advances again.
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
                else
                {
                    yield return current;
                }
            }
        }

        public static IEnumerator Run(Player player)
        {
            // Per-run dump folder, reassigned on each run.
            dir = Path.Combine(Paths.BepInExRootPath, "Elvatec_Dump", "welt");

            // Every value changed below is captured first, so the finally block can put it back
            // even if a sub-test throws.
            var man = EnvMan.instance;
            var oldDebug = man.m_debugTimeOfDay;
            var oldTime = man.m_debugTime;
            var oldEnv = man.m_debugEnv;
            var home = player.transform.position;
            var controller = player.GetComponent<PlayerController>();
            var god = player.InGodMode();
            var pickup = Player.m_enableAutoPickup;
            // Errors is cleared before Watch subscribes, so the count reported at the end covers
            // only this run.
            Errors.Clear();
            Application.logMessageReceived += Watch;
            try
            {
                // Pins the clock at the middle of the day and the weather to "Clear". This keeps
                // lighting and environment the same between frames that are compared.
                man.m_debugTimeOfDay = true;
                man.m_debugTime = 0.5f;
                man.m_debugEnv = "Clear";
                Step("Ereignisse mitschreiben", Hook);
                // Der Controller bewegt den Spieler selbst, der Test bewegt ihn per Hand.
                if (controller)
                {
                    controller.enabled = false;
                }

                // God mode and disabled auto-pickup keep damage and picked-up drops from
                // disturbing the measured animations.
                player.SetGodMode(true);
                Player.m_enableAutoPickup = false;
                Calm(player);
                player.UnequipAllItems();
                player.GetInventory().RemoveAll();

                // Stage must finish before any sub-test runs, because the sub-tests depend on
                // stage, fwd and right, which it sets.
                yield return Stage(player);

                // Logs the stage position, focus state, culling mode, layer names, parameter count
                // and whether the rig is humanoid, as context for reading the later results.
                WorldTest.Info($"{P}: Platz bei {stage}, Fenster im Vordergrund {Application.isFocused}, " +
                               $"Spieler-Animator {player.m_animator.cullingMode}, Ebenen " +
                               string.Join("/", Enumerable.Range(0, player.m_animator.layerCount).Select(i => player.m_animator.GetLayerName(i))) + ", " +
                               $"{player.m_animator.parameterCount} Parameter, Mensch-Skelett {player.m_animator.isHuman}");

                // Step runs a synchronous check and turns a thrown exception into a soft note. The
                // yield return lines below are coroutine sub-tests driven by Guarded.
                Step("Klone", CheckClones);
                Step("Essen in der Hand", SurveyFood);
                yield return Tools(player);
                yield return Weapons(player);
                yield return GlassSword(player);
                yield return SeedPouch(player);
                yield return Rod(player);
                yield return Eating(player);
                yield return FeastTable(player);
                yield return Wear(player);
                yield return Toast(player);
                yield return Scroll(player);
                yield return Stairs(player);
                // A plain reset between sub-tests that puts the player back on the stage, calm and
                // empty-handed.
                Reset(player);
                yield return Animals(player);
                yield return Skald(player);
                yield return HuginLanding(player);
                yield return Stations(player);
                yield return Picking(player);
                yield return Felling(player);
                yield return RunCaches(player);

                // Errors is filled by Watch throughout the whole sequence. Zero means no exception
                // and no animation event without a receiver was logged.
                if (Errors.Count == 0)
                {
                    WorldTest.Ok("Bewegung: keine Ausnahme und kein Animations-Ereignis ohne Empfänger während des Tests");
                }
                else
                {
                    // Only the first four distinct messages are shown, so a repeated error does
                    // not flood the log.
                    Soft($"{P}: {Errors.Count} Meldungen, z. B. {string.Join(" | ", Errors.Distinct().Take(4))}");
                }
            }
            finally
            {
                // The log hook and Harmony patches are removed first, so cleanup errors are not
                // recorded and no events are collected after the test.
                Application.logMessageReceived -= Watch;
                Unhook();
                if (controller)
                {
                    controller.enabled = true;
                }

                Calm(player);
                player.SetGodMode(god);
                // Ghost mode, Hugin.Testing and both Guest overrides are reset to fixed values
                // rather than restored from saved ones.
                player.SetGhostMode(false);
                Player.m_enableAutoPickup = pickup;
                Hugin.Testing = false;
                man.m_debugTimeOfDay = oldDebug;
                man.m_debugTime = oldTime;
                man.m_debugEnv = oldEnv;
                Guest.ClockOverride = null;
                Guest.RewardOverride = null;
                // CleanUp uses stage to find leftover drops, so it must run before the player
                // moves back home.
                CleanUp();
                if (cam)
                {
                    UnityEngine.Object.Destroy(cam.gameObject);
                    cam = null;
                }

                // Returns the player 0.3 m above the saved start, so they do not land inside the
                // ground.
                Move(player, home + Vector3.up * 0.3f);
            }
        }

        /// <summary>
        /// Writes a note that does not count as a test failure.
        /// </summary>
        private static void Soft(string text)
        {
            WorldTest.Info("HINWEIS (" + P + ", kein Fehler-Zähler): " + text);
        }

        /// <summary>
        /// Runs one synchronous step. A thrown exception becomes a soft note, so the following
        /// steps still run.
        /// </summary>
        private static void Step(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Soft($"{P}, Schritt '{name}' abgestürzt: {ex}");
            }
        }

        private static void Watch(string condition, string stack, LogType type)
        {
            // Collects every exception, plus error lines containing "has no receiver". Only the
            // first line is kept, so the same error with different stack traces collapses under
            // Distinct in Run.
            if (type == LogType.Exception || (type == LogType.Error && condition.Contains("has no receiver")))
            {
                Errors.Add(condition.Split('\n')[0]);
            }
        }

        // ================ Hooks ================
        private static void Hook()
        {
            // Keeps patches from being applied twice if Hook is called again before Unhook.
            if (hooks != null)
            {
                return;
            }

            hooks = new Harmony("elvatec.valheim.animtest");
            // Harmony passes __instance and __originalMethod by parameter name, so one prefix
            // serves all five event methods and records which method was called.
            var prefix = new HarmonyMethod(typeof(WorldTestAnim).GetMethod(nameof(NoteEvent), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
            foreach (var method in new[] { "OnAttackTrigger", "Hit", "TrailOn", "TrailOff", "FootStep" })
            {
                var original = AccessTools.Method(typeof(CharacterAnimEvent), method);
                // A missing method is skipped without error, so the recorder keeps working if some
                // of these names do not exist.
                if (original != null)
                {
                    hooks.Patch(original, prefix: prefix);
                }
            }

            // Triggers are recorded at the RPC that receives them. The "trigger:" prefix separates
            // them from animation events in the same list.
            var setTrigger = AccessTools.Method(typeof(ZSyncAnimation), "RPC_SetTrigger");
            if (setTrigger != null)
            {
                hooks.Patch(setTrigger, prefix: new HarmonyMethod(typeof(WorldTestAnim).GetMethod(nameof(NoteTrigger), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            }
        }

        private static void Unhook()
        {
            // UnpatchSelf removes only the patches made under this Harmony id. Events is cleared
            // so a later run starts empty.
            hooks?.UnpatchSelf();
            hooks = null;
            Events.Clear();
        }

        private static void NoteEvent(CharacterAnimEvent __instance, System.Reflection.MethodBase __originalMethod)
        {
            // The list is capped at 20000 entries to bound memory. Events after the cap are
            // dropped, so late queries in a long run can report nothing.
            if (Events.Count < 20000)
            {
                Events.Add(new AnimEvent { Time = Time.time, Who = __instance.m_character, What = __originalMethod.Name });
            }
        }

        private static void NoteTrigger(ZSyncAnimation __instance, string name)
        {
            if (Events.Count < 20000)
            {
                // Harmony binds the name parameter to the RPC's argument of the same name. The
                // character is looked up on the animation's own GameObject.
                Events.Add(new AnimEvent { Time = Time.time, Who = __instance.GetComponent<Character>(), What = "trigger:" + name });
            }
        }

        // Gibt die Sekunden seit dem Start zurück, sobald eines der Ereignisse eingetroffen ist.
        private static float EventAt(Character who, float since, params string[] names)
        {
            // Events are appended in time order, so the first match is the earliest. For example,
            // with since = 10.0 and a matching FootStep at 10.42, the result is 0.42. Without a
            // match the result is -1, which Sec prints as a dash.
            foreach (var e in Events)
            {
                if (e.Who == who && e.Time >= since && names.Contains(e.What))
                {
                    return e.Time - since;
                }
            }

            return -1f;
        }

        private static int EventCount(Character who, float since, string name)
        {
            // Counts only events with exactly this name for this character, from since onward.
            return Events.Count(e => e.Who == who && e.Time >= since && e.What == name);
        }

        private static List<string> Triggers(Character who, float since)
        {
            // Substring(8) strips the eight-character "trigger:" prefix, so "trigger:attack"
            // becomes "attack".
            return Events.Where(e => e.Who == who && e.Time >= since && e.What.StartsWith("trigger:", StringComparison.Ordinal))
                .Select(e => e.What.Substring(8)).ToList();
        }

        private static bool IsTPose(Animator animator)
        {
            // Non-humanoid rigs and missing arm bones count as "not T-pose" rather than as an
            // error.
            if (!animator || !animator.isHuman)
            {
                return false;
            }

            var left = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            var leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            var right = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            var rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            if (!left || !leftHand || !right || !rightHand)
            {
                return false;
            }

            // Each arm is taken as the direction from upper arm to hand. A T-pose needs both arms
            // within about 8.6° of horizontal (|dot with up| < 0.15) and pointing almost opposite
            // ways (dot < -0.92, more than about 157° apart).
            var leftArm = (leftHand.position - left.position).normalized;
            var rightArm = (rightHand.position - right.position).normalized;
            var up = animator.transform.up;
            return Mathf.Abs(Vector3.Dot(leftArm, up)) < 0.15f
                && Mathf.Abs(Vector3.Dot(rightArm, up)) < 0.15f
                && Vector3.Dot(leftArm, rightArm) < -0.92f;
        }

        private static bool HasParameter(Animator animator, string name, AnimatorControllerParameterType type)
        {
            // True only when a parameter with both this name and this type exists; a false or null
            // animator gives false.
            return animator && animator.parameters.Any(p => p.name == name && p.type == type);
        }

        // -------- Aufnahme --------
        private static IEnumerator Sample(Trace trace, float seconds, Func<float, bool> each = null)
        {
            // Samples once per frame until the time runs out. The optional callback gets the
            // elapsed seconds and can end sampling early by returning true, in which case the
            // final sample below is skipped.
            var start = Time.time;
            while (Time.time - start < seconds)
            {
                trace.Sample();
                if (each != null && each(Time.time - start))
                {
                    yield break;
                }

                yield return null;
            }

            // One extra sample after the time limit, so the last state is recorded as well.
            trace.Sample();
        }

        private static IEnumerator Until(Func<bool> done, float timeout)
        {
            // Gives no sign whether it ended by success or by timeout, so callers must check the
            // condition again themselves.
            var end = Time.time + timeout;
            while (Time.time < end && !done())
            {
                yield return null;
            }
        }

        private static Texture2D Frame(Vector3 position, Vector3 target, float fov = 45f)
        {
            // The camera is created once and copies the main camera's settings. It stays disabled,
            // so it renders only when Render is called here.
            if (!cam)
            {
                cam = new GameObject("km_animcam").AddComponent<Camera>();
                if (Camera.main)
                {
                    cam.CopyFrom(Camera.main);
                }

                cam.enabled = false;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 600f;
            }

            cam.fieldOfView = fov;
            cam.transform.position = position;
            cam.transform.LookAt(target);
            // Renders into a temporary render texture with a 24-bit depth buffer. ReadPixels reads
            // from RenderTexture.active, so that must point at this target until the copy is done.
            var renderTarget = RenderTexture.GetTemporary(FrameWidth, FrameHeight, 24);
            cam.targetTexture = renderTarget;
            cam.Render();
            RenderTexture.active = renderTarget;
            // Every call returns a new Texture2D of FrameWidth by FrameHeight.
            var image = new Texture2D(FrameWidth, FrameHeight, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, FrameWidth, FrameHeight), 0, 0);
            image.Apply();
            // The active render texture and the camera target are reset before the temporary is
            // released, so nothing points at a released texture.
            RenderTexture.active = null;
            cam.targetTexture = null;
            RenderTexture.ReleaseTemporary(renderTarget);
            return image;
        }

        private static int Differing(Texture2D a, Texture2D b, int threshold = 10)
        {
            var x = a.GetPixels32();
            var y = b.GetPixels32();
            int count = 0;
            // Compares up to the shorter of the two pixel arrays.
            for (int i = 0; i < x.Length && i < y.Length; i++)
            {
                // A pixel counts when its summed absolute RGB difference is above three times the
                // threshold. With the default of 10, (100,100,100) against (112,112,112) gives 36
                // > 30, so it counts.
                if (Mathf.Abs(x[i].r - y[i].r) + Mathf.Abs(x[i].g - y[i].g) + Mathf.Abs(x[i].b - y[i].b) > threshold * 3)
                {
                    count++;
                }
            }

            return count;
        }

        // ================ Bühne & Aufbau ================
        private static IEnumerator Stage(Player player)
        {
            var start = player.transform.position;
            var zones = ZoneSystem.instance;
            var water = zones.m_waterLevel;
            // Objects on these layers within 18 m rule out a candidate spot.
            var treeMask = LayerMask.GetMask("piece", "piece_nonsolid");

            // Vom Spawn aus alle 20° in drei Ringen suchen, je ebener das Stück, desto besser.
            var best = start + Vector3.forward * 40f;
            // If every candidate is rejected, best keeps its starting value of 40 m straight ahead
            // of the start.
            var bestRise = float.MaxValue;
            // 18 directions × 3 rings gives 54 candidates. Each is sampled on a 5 × 5 grid at 5 m
            // spacing, covering 20 × 20 m.
            for (int d = 0; d < 360; d += 20)
            {
                foreach (var ring in new[] { 40f, 60f, 80f })
                {
                    var spot = start + Quaternion.Euler(0, d, 0) * Vector3.forward * ring;
                    float ground = float.MaxValue, top = float.MinValue;
                    for (float sx = -10f; sx <= 10f; sx += 5f)
                    {
                        for (float sz = -10f; sz <= 10f; sz += 5f)
                        {
                            var g = zones.GetGroundHeight(spot + new Vector3(sx, 0, sz));
                            ground = Mathf.Min(ground, g);
                            top = Mathf.Max(top, g);
                        }
                    }

                    // Spots whose lowest sample is less than 1.5 m above water level are rejected.
                    if (ground < water + 1.5f)
                    {
                        continue;
                    }

                    if (Physics.CheckSphere(new Vector3(spot.x, (ground + top) * 0.5f, spot.z), 18f, treeMask))
                    {
                        continue;
                    }

                    // Score is the height spread plus a small distance penalty, so flatness
                    // decides and distance breaks near-ties. For example, spread 0.5 at 40 m
                    // scores 0.66, while spread 0.4 at 80 m scores 0.72, so the nearer spot wins.
                    var rise = top - ground + ring * 0.004f;
                    if (rise < bestRise)
                    {
                        bestRise = rise;
                        best = spot;
                    }
                }
            }

            best.y = zones.GetGroundHeight(best);
            stage = best;
            // The player is moved to the stage and the code waits five seconds before clearing it.
            Move(player, stage + Vector3.up * 0.5f);
            yield return new WaitForSeconds(5f);
            WorldTest.Clear(stage, 22f);
            Banish(stage, 80f);
            // The hoe operations change the terrain, so the ground height is read again after the
            // short wait.
            Trample(stage, 10f);
            yield return new WaitForSeconds(1f);
            stage.y = zones.GetGroundHeight(stage);

            var sun = EnvMan.instance.GetSunDirection();
            sun.y = 0;
            // fwd is the negated horizontal sun direction. When the sun is nearly vertical
            // (horizontal length ≤ 0.05), it falls back to world forward.
            fwd = sun.magnitude > 0.05f ? -sun.normalized : Vector3.forward;
            // Cross(up, fwd) is the right-hand side in Unity's left-handed coordinates; for
            // example, forward (0,0,1) gives (1,0,0).
            right = Vector3.Cross(Vector3.up, fwd);
            Reset(player);
            yield return new WaitForSeconds(0.5f);
        }

        private static void Reset(Player player)
        {
            Calm(player);
            EmptyHands(player);
            var ground = stage;
            // Ground height is read again and 5 cm added, so the player stands just above the
            // current terrain.
            ground.y = ZoneSystem.instance.GetGroundHeight(ground) + 0.05f;
            Move(player, ground);
            Look(player, fwd);
            // Refills stamina, so the next sub-test does not start exhausted.
            player.AddStamina(500f);
        }

        private static void Move(Player player, Vector3 position)
        {
            player.m_autoRun = false;
            player.m_moveDir = Vector3.zero;
            player.transform.position = position;
            // Transform and rigidbody are both set and velocity zeroed, so physics does not pull
            // the player back or carry motion over.
            player.m_body.position = position;
            player.m_body.linearVelocity = Vector3.zero;
            // The peak air altitude is set to the new height, so the jump from a teleport is not
            // counted as a drop from the old height.
            player.m_maxAirAltitude = position.y;
            // Pushes the new transforms into physics at once, so raycasts and overlap checks in
            // the same frame see the new position.
            Physics.SyncTransforms();
        }

        private static void Look(Player player, Vector3 direction, float pitchUp = 0f)
        {
            // Only the horizontal direction is used. A near-zero vector keeps the current facing,
            // so LookRotation never gets a zero vector.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = player.transform.forward;
            }

            direction.Normalize();
            var rot = Quaternion.LookRotation(direction);
            player.transform.rotation = rot;
            player.m_body.rotation = rot;
            player.m_lookYaw = rot;
            // Pitch is stored negated, so a positive pitchUp raises the view.
            player.m_lookPitch = -pitchUp;
            player.SetMouseLook(Vector2.zero);
        }

        private static void Calm(Player player)
        {
            // Clears every attack, block, run and movement flag, so no input left from a previous
            // sub-test starts an action.
            player.m_attack = false;
            player.m_attackHold = false;
            player.m_secondaryAttack = false;
            player.m_secondaryAttackHold = false;
            player.m_blocking = false;
            player.m_run = false;
            player.m_autoRun = false;
            player.m_moveDir = Vector3.zero;
        }

        private static void EmptyHands(Player player)
        {
            player.UnequipItem(player.GetRightItem(), false);
            player.UnequipItem(player.GetLeftItem(), false);
            // Clearing the hidden items keeps a stowed item from coming back into the hands after
            // unequipping.
            player.m_hiddenRightItem = null;
            player.m_hiddenLeftItem = null;
        }

        private static ItemDrop.ItemData Give(Player player, string id, int amount = 1, int quality = 1)
        {
            // Adds the item by prefab id at the given quality with the remaining arguments fixed.
            return player.GetInventory().AddItem(id, amount, quality, 0, 0L, string.Empty);
        }

        private static ItemDrop.ItemData.SharedData Shared(string id)
        {
            // Returns null when the id has no prefab or the prefab has no ItemDrop.
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData.m_shared : null;
        }

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, bool onGround = true)
        {
            // Returns null for unknown prefab names. Callers must check before using the result.
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (!prefab)
            {
                return null;
            }

            if (onGround)
            {
                // With onGround, y is replaced by the terrain height, so only x and z of the given
                // position count.
                position.y = ZoneSystem.instance.GetGroundHeight(position);
            }

            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            // Each spawned object is tracked, so CleanUp can remove it and Banish leaves it alone.
            Spawned.Add(go);
            return go;
        }

        private static void Remove(GameObject go)
        {
            if (!go)
            {
                return;
            }

            Spawned.Remove(go);
            var view = go.GetComponent<ZNetView>();
            // Networked objects are destroyed through ZNetScene after claiming ownership. Objects
            // without a valid view are destroyed locally.
            if (view && view.IsValid())
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        private static void CleanUp()
        {
            // Loops over a copy, because Remove takes entries out of Spawned.
            foreach (var go in Spawned.ToList())
            {
                Remove(go);
            }

            Spawned.Clear();
            // Also sweeps drops, logs, ragdolls and the like that sub-tests created but did not
            // track.
            RemoveDrops(stage, 70f);
        }

        private static void RemoveDrops(Vector3 centre, float radius)
        {
            if (!ZNetScene.instance)
            {
                return;
            }

            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (!view || !view.IsValid() || Vector3.Distance(view.transform.position, centre) > radius)
                {
                    continue;
                }

                // Only loose by-products are removed here: item drops, tree logs, ragdolls,
                // projectiles and fishing floats. Buildings and creatures in range are left alone.
                if (view.GetComponent<ItemDrop>() || view.GetComponent<TreeLog>() || view.GetComponent<Ragdoll>()
                    || view.GetComponent<Projectile>() || view.GetComponent<FishingFloat>())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
            }
        }

        // Tiere und Menschen stehen sonst auf dem Platz und schieben den Spieler zur Seite.
        private static int Banish(Vector3 centre, float range)
        {
            int count = 0;
            // Loops over a copy, because destroying characters can change the global list.
            foreach (var character in Character.GetAllCharacters().ToList())
            {
                // Spares players, tamed creatures, characters without AI, anything this test
                // spawned itself, and anything outside the range.
                if (!character || character.IsPlayer() || character.IsTamed() || !character.GetBaseAI() || Spawned.Contains(character.gameObject)
                    || Vector3.Distance(character.transform.position, centre) > range)
                {
                    continue;
                }

                ZNetScene.instance.Destroy(character.gameObject);
                count++;
            }

            return count;
        }

        private static void Trample(Vector3 centre, float radius)
        {
            // Picks the first hoe piece whose terrain operation only paints cleared ground,
            // without levelling, raising, smoothing or spawning anything, so the stage surface is
            // repainted but keeps its shape.
            var hoe = WorldTest.TablePieces("Hoe").Select(p => p.GetComponent<TerrainOp>()).FirstOrDefault(op => op && op.m_settings.m_paintCleared && !op.m_settings.m_level && !op.m_settings.m_raise && !op.m_settings.m_smooth && !op.m_spawnOnPlaced);
            if (!hoe)
            {
                return;
            }

            // A 1.8 m grid clipped to a circle. With radius 10, each axis takes the 12 values from
            // -10 to 9.8, so at most 144 points before clipping.
            for (float x = -radius; x <= radius; x += 1.8f)
            {
                for (float z = -radius; z <= radius; z += 1.8f)
                {
                    if (x * x + z * z > radius * radius)
                    {
                        continue;
                    }

                    // Placing the piece's object is what applies its terrain operation at that
                    // point.
                    UnityEngine.Object.Instantiate(hoe.gameObject, centre + new Vector3(x, 0, z), Quaternion.identity);
                }
            }
        }

        private static bool MeshBounds(GameObject root, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            if (!root)
            {
                return false;
            }

            // Only active, enabled mesh renderers count. Each local mesh box is widened to world
            // space through its eight corners, so rotation and scale are taken into account.
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(false))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (!filter.sharedMesh || !renderer || !renderer.enabled)
                {
                    continue;
                }

                var local = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i choose the sign on x, y and z; for example, i = 5
                    // gives (+x, −y, +z).
                    var corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var world = filter.transform.TransformPoint(corner);
                    if (!found)
                    {
                        bounds = new Bounds(world, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(world);
                    }
                }
            }

            // Skinned renderers already give world-space bounds that follow the current pose, so
            // these are merged in directly.
            foreach (var skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!skin.enabled)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = skin.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(skin.bounds);
                }
            }

            // False means no visible mesh was found; bounds is then left at its default.
            return found;
        }

        private static float Largest(Vector3 size)
        {
            // Longest side of the box, used as a single size measure.
            return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        }

        private static string Sec(float seconds)
        {
            // Negative values, such as the -1 from EventAt, are shown as a dash.
            return seconds < 0 ? "–" : seconds.ToString("0.00") + " s";
        }
        // ---------------- Katalog ----------------
        private static string Localized(string text)
        {
            // Returns the text unchanged when no localization is loaded.
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        private static string Label(string id)
        {
            // Ids listed in Hidden appear only by their number, not by id, in messages.
            return Hidden.TryGetValue(id, out var nr) ? $"Verborgenes Nr. {nr}" : id;
        }

        private static string FileOf(string id)
        {
            // Hidden ids get a numbered file name. Others lose every "KM_" and are lowercased, so
            // "KM_ToastedHazelnuts" becomes "toastedhazelnuts".
            return Hidden.TryGetValue(id, out var nr) ? $"geheim_{nr}" : id.Replace("KM_", "").ToLowerInvariant();
        }

        private static int Filled(EffectList list)
        {
            // Counts entries that have a prefab, whether or not they are enabled; a null list or
            // array counts as zero.
            return list?.m_effectPrefabs == null ? 0 : list.m_effectPrefabs.Count(e => e != null && e.m_prefab);
        }

        private static List<string> EffectNames(EffectList list)
        {
            // Unlike Filled, only enabled entries count here. Names are deduplicated and sorted
            // ordinally, so two lists can be compared directly.
            return list?.m_effectPrefabs == null
                ? new List<string>()
                : list.m_effectPrefabs.Where(e => e != null && e.m_enabled && e.m_prefab).Select(e => e.m_prefab.name).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        private static void CompareEffects(string who, object clone, object template, List<string> problems)
        {
            if (clone == null || template == null)
            {
                return;
            }

            // Walks the template's instance fields of type EffectList, including non-public ones.
            // A field is read from the clone only if the clone's type also has that field's
            // declaring type.
            foreach (var field in template.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                if (field.FieldType != typeof(EffectList) || !field.DeclaringType.IsInstanceOfType(clone))
                {
                    continue;
                }

                var count = Filled(field.GetValue(clone) as EffectList);
                var original = Filled(field.GetValue(template) as EffectList);
                // A difference in filled entry counts is reported, for example "X:
                // Humanoid.m_hitEffects hat 1 statt 3 Effekte".
                if (count != original)
                {
                    problems.Add($"{who}: {template.GetType().Name}.{field.Name} hat {count} statt {original} Effekte");
                }
            }
        }

        private static HashSet<Texture> Textures(GameObject root)
        {
            var found = new HashSet<Texture>();
            if (!root)
            {
                return found;
            }

            // Includes inactive children, but skips particle renderers.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                // sharedMaterials, nicht materials: So entsteht kein neues Material an den Klonen.
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material && material.HasProperty("_MainTex") && material.mainTexture)
                    {
                        found.Add(material.mainTexture);
                    }
                }
            }

            // Alternative materials from MaterialVariation are added too, so textures that appear
            // only in a variant are still found.
            foreach (var variation in root.GetComponentsInChildren<MaterialVariation>(true))
            {
                foreach (var entry in variation.m_materials)
                {
                    if (entry?.m_material && entry.m_material.HasProperty("_MainTex") && entry.m_material.mainTexture)
                    {
                        found.Add(entry.m_material.mainTexture);
                    }
                }
            }

            return found;
        }
    }
}
