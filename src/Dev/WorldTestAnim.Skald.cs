/*
 * Stages three visits by a guest who is served a fixed dish, and checks their animation and song
 * against measured thresholds. The first guest is watched arriving, waving and sitting. It is then
 * watched turning its head as the player steps aside, and finally standing, bowing, singing once
 * and leaving after being offered the dish. A second guest, expected to have a male voice, is
 * struck mid-song to time how fast the song stops and the guest disappears; a third is left until
 * past its leave time and is watched rising and going. Each failed check adds one line to
 * problems, and the Scene and watch objects carry the state their callbacks fill in per sample,
 * with -1 meaning not seen yet.
 */
namespace Elvatec.Dev
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Elvatec.Content;
    using UnityEngine;

    // Baut je eine Szene auf und sieht sie an: Ankunft, Sitzen, Blick, Verbeugung.
    internal static partial class WorldTestAnim
    {
        /// <summary>
        /// Runs as a Unity coroutine. The clock and reward overrides it sets are cleared again
        /// before the final report, and the exit after a failed first summon clears the clock too.
        /// </summary>
        private static IEnumerator Skald(Player player)
        {
            Scene scene = new Scene();
            scene.player = player;
            // Needs both the guest content and the shared dish; without either, no scene is built
            // and the run ends with a soft result.
            if (!Content.Guest.Ready || Shared(SkaldDish) is null)
            {
                Soft("Bewegung, Skalde: Prefab oder Gericht KM_ToastedHazelnuts fehlt");
                yield break;
            }
            // Dismisses every visitor already present, walking a ToList snapshot, so the scene
            // starts with no other guests.
            foreach (GuestVisitor visitor in GuestVisitor.Instances.ToList())
            {
                visitor.Dismiss();
            }
            Reset(scene.player);
            Banish(stage, 80f);
            double day = Content.Guest.DayLength;
            // Moves the clock six whole days past the current day and 0.8 of a day into it; with a
            // day length of 1800 s on day 10 the override is (10 + 6) × 1800 + 0.8 × 1800 = 30240
            // s.
            double night = (Content.Guest.DayOf(ZNet.instance.GetTimeSeconds()) + 6) * day + 0.8 * day;
            Content.Guest.ClockOverride = night;
            // The guest stands 4 m in front of the stage facing back along -fwd, while the player
            // starts 6 m behind the stage looking along fwd, so they face each other about 10 m
            // apart.
            Vector3 spot = stage + fwd * 4f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            Quaternion facing = Quaternion.LookRotation(-fwd);
            Vector3 home = stage - fwd * 6f;
            // The player is placed 0.05 m above the sampled ground height.
            home.y = ZoneSystem.instance.GetGroundHeight(home) + 0.05f;
            Move(scene.player, home);
            Look(scene.player, fwd, 0f);
            SEMan seman = scene.player.GetSEMan();
            // Removes any song status effect still on the player so none from an earlier run is
            // present when this scene begins.
            foreach (string effect in Content.Guest.Songs)
            {
                seman.RemoveStatusEffect(effect.GetStableHashCode(), true);
            }
            yield return new WaitForSeconds(0.3f);

            // The camera sits 3.4 m in front of the guest's face, 1.3 m to the side and 1.4 m up,
            // aimed 1 m above the guest's feet; all later shots reuse these two points.
            scene.camFront = spot - fwd * 3.4f + right * 1.3f + Vector3.up * 1.4f;
            scene.camAt = spot + Vector3.up * 1f;
            List<string> problems = new List<string>();
            List<string> seen = new List<string>();
            // The guest is summoned with the dish and LootTier.Meadows, the other arguments passed
            // as they stand (2 here, 0 and 3 for the later guests). A failed summon clears the
            // clock override before leaving.
            scene.guest = Content.Guest.Summon(spot, facing, SkaldDish, LootTier.Meadows, 2, false, false, false);
            if (!scene.guest)
            {
                Soft("Bewegung, Skalde: ließ sich nicht herbeirufen");
                Content.Guest.ClockOverride = null;
                yield break;
            }
            scene.animator = scene.guest.GetComponentInChildren<Animator>();
            // The original culling mode is kept only for the success message; AlwaysAnimate makes
            // the animator update even off screen, so the trace sees every state.
            AnimatorCullingMode culling = scene.animator.cullingMode;
            scene.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            scene.shots = new Shots("skalde_ankunft");
            scene.trace = new Trace(scene.animator);
            // The shot counter and the sentinel times must be reset before Sample so that
            // WatchArrival's checks start from nothing; standHead starts at 0 and only grows.
            scene.shot = 0;
            scene.standHead = 0f;
            scene.waveAt = -1f;
            scene.sitAt = -1f;
            // Sample is given the trace, a 7.5 s limit and WatchArrival, which returns true two
            // seconds after the guest sits or at once if the guest is gone.
            yield return Sample(scene.trace, 7.5f, scene.WatchArrival);

            string arrivalShots = scene.shots.Save();
            float head = HeadHeight(scene.guest, scene.animator);
            // Sitting is judged three ways: sitAt from WatchArrival, the 'sitting' tag on layer 0
            // right now, and head height. With a standing head of 1.8 m, the seated head may be at
            // most 1.35 m.
            bool sitting = scene.animator.GetCurrentAnimatorStateInfo(0).tagHash == Animator.StringToHash("sitting");
            List<string> clips = scene.trace.AllClips;
            if (scene.waveAt < 0f)
            {
                problems.Add("kein Winken (Marke 'emote') beim Gruß");
            }
            if (scene.sitAt < 0f || !sitting || head > scene.standHead * 0.75f)
            {
                problems.Add(string.Format("setzt sich nicht: sitzt {0} nach {1}, Marke 'sitting' {2}, Kopf {3:0.00} m (stehend {4:0.00} m)", scene.guest.Sitting, Sec(scene.sitAt), sitting, head, scene.standHead));
            }
            // Arrival fails on more than 0.05 s of T-pose, more than 0.1 s with no clip, or any
            // text from Stuck.
            if (scene.trace.TPose > 0.05f || scene.trace.NoClip > 0.1f || scene.trace.Stuck().Length > 0)
            {
                problems.Add(string.Format("Ankunft: T-Haltung {0:0.00} s, ohne Klip {1:0.00} s, hängt '{2}'", scene.trace.TPose, scene.trace.NoClip, scene.trace.Stuck()));
            }
            seen.Add(string.Format("erscheint stehend (Kopf {0:0.00} m), winkt nach {1}, sitzt nach {2} (Kopf {3:0.00} m, Marke 'sitting'), ", scene.standHead, Sec(scene.waveAt), Sec(scene.sitAt), head) + "Klips " + string.Join("/", clips));
            Transform headBone = scene.animator.GetBoneTransform(HumanBodyBones.Head);
            // The head rotation while the player is straight ahead is the reference. Without a
            // head bone both rotations are identity, the turn measures 0°, and the check fails.
            Quaternion restHead = headBone ? headBone.rotation : Quaternion.identity;
            // The player steps to a point 2.4 m to the guest's side and 0.6 m back, faces the
            // guest, and waits 2.4 s for the head to follow.
            Vector3 side = spot + right * 2.4f - fwd * 0.6f;
            side.y = ZoneSystem.instance.GetGroundHeight(side) + 0.05f;
            Move(scene.player, side);
            Look(scene.player, spot - side, 0f);
            yield return new WaitForSeconds(2.4f);

            Quaternion turned = headBone ? headBone.rotation : Quaternion.identity;
            Vector3 toPlayer = (scene.player.GetEyePoint() - (headBone ? headBone.position : spot)).normalized;
            float turn = Quaternion.Angle(restHead, turned);
            float before = Vector3.Dot(scene.guest.transform.forward, toPlayer);
            // after turns the guest's body forward by the head's change since rest to estimate
            // where the head now points. For example, before 0.40 needs after of at least 0.50,
            // together with a turn of at least 12°.
            float after = Vector3.Dot(turned * Quaternion.Inverse(restHead) * scene.guest.transform.forward, toPlayer);
            Shots look = new Shots("skalde_blick");
            // This shot aims 0.25 m lower than camAt.
            look.Add(scene.camFront, scene.camAt + Vector3.down * 0.25f, 35f);
            string lookShots = look.Save();
            if (turn < 12f || after < before + 0.1f)
            {
                problems.Add(string.Format("dreht den Kopf nicht zum Spieler ({0:0}° gedreht, Blick zum Spieler {1:0.00} → {2:0.00})", turn, before, after));
            }
            seen.Add(string.Format("dreht den Kopf {0:0}° zum Spieler ({1:0.00} → {2:0.00})", turn, before, after));
            // Forces the reward to a song, clears the dish from the inventory, and gives exactly
            // one; Offer runs only if Give returned an item.
            Content.Guest.RewardOverride = GuestReward.Song;
            WorldTest.RemoveAll(scene.player, SkaldDish);
            ItemDrop.ItemData dish = Give(scene.player, SkaldDish, 1, 1);
            scene.serve = new Shots("skalde_dank");
            // A fresh Trace so that NewClips and the T-pose and no-clip figures cover only the
            // serving phase.
            scene.trace = new Trace(scene.animator);
            if (dish != null)
            {
                Offer(scene.player, scene.guest, dish);
            }
            // Resets every field WatchServe reads. looping starts true and rightClip and spatial
            // start false, so a song that is never heard cannot pass.
            scene.source = null;
            scene.songIndex = -1;
            scene.bowAt = -1f;
            scene.upAt = -1f;
            scene.heard = -1f;
            scene.clipName = "-";
            scene.rightClip = false;
            scene.spatial = false;
            scene.looping = true;
            scene.lastTime = -1f;
            scene.restarts = 0;
            scene.advanced = 0f;
            scene.endedAt = -1f;
            scene.goneAt = -1f;
            scene.audibleAfter = false;
            scene.clipLength = 0f;
            scene.shot = 0;
            // The 18 s limit bounds the phase, since WatchServe returns true only once the guest
            // is gone.
            yield return Sample(scene.trace, 18f, scene.WatchServe);

            string thanksShots = scene.serve.Save();
            Content.Guest.RewardOverride = null;
            // sung is the time from the first sample hearing the song to the sample where the
            // source stopped, or -1 if either end was missed.
            float sung = scene.endedAt >= 0f && scene.heard >= 0f ? scene.endedAt - scene.heard : -1f;
            if (dish == null || scene.upAt < 0f || scene.bowAt < 0f)
            {
                problems.Add(string.Format("nach dem Gericht: steht auf {0}, verbeugt sich {1} (Gericht im Gepäck {2})", Sec(scene.upAt), Sec(scene.bowAt), dish != null));
            }
            // The song must start with the matching female clip, be spatial, not loop, and not
            // restart; only then is its length checked. For a 20 s clip, sung must lie within
            // 19.4–20.6 s and playback must have advanced at least 16 s.
            if (scene.heard < 0f || !scene.rightClip || !scene.spatial || scene.looping || scene.restarts > 0)
            {
                problems.Add(string.Format("Gesang: spielt {0}, Aufnahme '{1}' passt zu Lied {2} und Frauenstimme {3}, räumlich {4}, ", scene.heard >= 0f, scene.clipName, scene.songIndex, scene.rightClip, scene.spatial) + string.Format("Schleife {0}, Neustarts {1}", scene.looping, scene.restarts));
            }
            else if (sung < 0f || Mathf.Abs(sung - scene.clipLength) > 0.6f || scene.advanced < scene.clipLength * 0.8f)
            {
                problems.Add(string.Format("Gesang: {0:0.0} s lange Aufnahme lief {1} (Abspielzeit rückte {2:0.0} s vor) – nicht genau einmal", scene.clipLength, Sec(sung), scene.advanced));
            }
            // The guest must leave within the phase, and SongAudible must be false at the sample
            // where it is first gone.
            if (scene.goneAt < 0f || scene.audibleAfter)
            {
                problems.Add(string.Format("Abschied: fort nach {0}, danach noch Gesang zu hören {1}", Sec(scene.goneAt), scene.audibleAfter));
            }
            if (scene.trace.TPose > 0.05f || scene.trace.NoClip > 0.1f)
            {
                problems.Add(string.Format("Dank: T-Haltung {0:0.00} s, ohne Klip {1:0.00} s", scene.trace.TPose, scene.trace.NoClip));
            }
            seen.Add("nach dem Gericht steht sie nach " + Sec(scene.upAt) + ", verbeugt sich nach " + Sec(scene.bowAt) + " (Klips " + string.Join("/", scene.trace.NewClips) + "); singt '" + scene.clipName + "' " + string.Format("({0:0.0} s, räumlich bis {1:0} m) genau einmal: {2} am Stück, endet von selbst; fort nach {3}", scene.clipLength, GuestSong.HearRange, Sec(sung), Sec(scene.goneAt)));
            // Removes the song effects given as a reward before the next guest.
            foreach (string effect in Content.Guest.Songs)
            {
                seman.RemoveStatusEffect(effect.GetStableHashCode(), true);
            }
            Move(scene.player, home);
            Look(scene.player, fwd, 0f);
            yield return new WaitForSeconds(0.5f);

            Content.Guest.RewardOverride = GuestReward.Song;
            // The second guest is summoned under the same forced song reward.
            scene.singer = Content.Guest.Summon(spot, facing, SkaldDish, LootTier.Meadows, 0, false, false, false);
            string hitShots = string.Empty;
            if (!scene.singer)
            {
                problems.Add("zweiter Skalde ließ sich nicht herbeirufen");
            }
            else
            {
                SingerWatch watch = new SingerWatch();
                watch.scene = scene;
                // Sets AlwaysAnimate on the singer's animator, as for the first guest, so it keeps
                // updating off screen.
                watch.scene.singer.GetComponentInChildren<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
                yield return new WaitForSeconds(2.4f);

                WorldTest.RemoveAll(watch.scene.player, SkaldDish);
                ItemDrop.ItemData gift = Give(watch.scene.player, SkaldDish, 1, 1);
                if (gift != null)
                {
                    Offer(watch.scene.player, watch.scene.singer, gift);
                }
                watch.voice = null;
                // Until is given VoiceFound and a 2 s limit; VoiceFound leaves voice set to
                // whatever AudioSource it last read.
                yield return Until(watch.VoiceFound, 2f);

                int song = SongOf(watch.scene.player);
                string voiceClip = watch.voice && watch.voice.clip ? watch.voice.clip.name : "-";
                // The voice must be the clip for the player's song and Looks[0].Model, and its
                // name must end in "_m", whereas the first guest uses its own LookIndex and "_f".
                bool voiceRight = watch.voice && song >= 0 && watch.voice.clip == GuestSong.Clip(song, Content.Guest.Looks[0].Model) && voiceClip.EndsWith("_m", StringComparison.Ordinal);
                yield return new WaitForSeconds(2.2f);

                // After 2.2 s more, the voice must still be playing and be more than 1.5 s into
                // its clip.
                bool singing = watch.voice && watch.voice.isPlaying && watch.voice.time > 1.5f;
                Shots hit = new Shots("skalde_schlag");
                hit.Add(watch.scene.camFront, watch.scene.camAt, 45f);
                if (watch.scene.singer)
                {
                    // The hit is a default HitData, applied only if the singer still exists.
                    watch.scene.singer.Damage(new HitData());
                }
                // quiet and gone stay -1 unless seen within the 4.7 s window below.
                float quiet = -1f;
                float gone = -1f;
                bool audible = false;
                float hitAt = Time.time;
                bool midShot = false;
                // Samples every frame for up to 4.7 s. quiet stamps the first frame the voice is
                // missing or stopped, one extra shot is taken after 0.5 s while the singer exists,
                // and the loop breaks as soon as the singer is gone, checking SongAudible at that
                // moment.
                while (Time.time - hitAt < 4.7f)
                {
                    float since = Time.time - hitAt;
                    if (quiet < 0f && (!watch.voice || !watch.voice.isPlaying))
                    {
                        quiet = since;
                    }
                    if (!midShot && since > 0.5f && watch.scene.singer)
                    {
                        midShot = true;
                        hit.Add(watch.scene.camFront, watch.scene.camAt, 45f);
                    }
                    if (!watch.scene.singer)
                    {
                        gone = since;
                        audible = SongAudible();
                        break;
                    }
                    yield return null;
                }
                yield return new WaitForSeconds(0.3f);

                hit.Add(watch.scene.camFront, watch.scene.camAt, 45f);
                hitShots = hit.Save();
                if (!voiceRight || !singing)
                {
                    problems.Add(string.Format("Skalde (Mann): Aufnahme '{0}' passt {1}, singt vor dem Schlag {2}", voiceClip, voiceRight, singing));
                }
                // The song must stop within 0.35 s of the hit, e.g. quiet 0.2 passes and 0.5
                // fails.
                if (quiet < 0f || quiet > 0.35f)
                {
                    problems.Add("Skalde geschlagen: der Gesang endet erst " + Sec(quiet) + " nach dem Schlag");
                }
                if (gone < 0f || audible)
                {
                    problems.Add(string.Format("Skalde geschlagen: fort nach {0}, danach noch zu hören {1}", Sec(gone), audible));
                }
                seen.Add("ein Skalde mit Männerstimme ('" + voiceClip + "') verstummt " + Sec(quiet) + " nach einem Schlag und ist nach " + Sec(gone) + " fort");
                foreach (string effect in Content.Guest.Songs)
                {
                    seman.RemoveStatusEffect(effect.GetStableHashCode(), true);
                }
            }

            Content.Guest.RewardOverride = null;
            // Clears the reward override so the third guest gets no forced song, and sets the
            // clock override to the same late-day value again.
            Content.Guest.ClockOverride = night;
            scene.hungry = Content.Guest.Summon(spot, facing, SkaldDish, LootTier.Meadows, 3, false, false, false);
            string leaveShots = string.Empty;
            if (!scene.hungry)
            {
                problems.Add("dritter Skalde ließ sich nicht herbeirufen");
            }
            else
            {
                LeaveWatch farewell = new LeaveWatch();
                farewell.scene = scene;
                farewell.hungryAnimator = farewell.scene.hungry.GetComponentInChildren<Animator>();
                farewell.hungryAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Waits up to 7 s for the third guest to sit or vanish, then 1.2 s more before
                // checking whether it sat.
                yield return Until(farewell.scene.HungrySettled, 7f);
                yield return new WaitForSeconds(1.2f);

                bool sat = farewell.scene.hungry && farewell.scene.hungry.Sitting;
                farewell.leave = new Shots("skalde_abschied");
                farewell.leave.Add(farewell.scene.camFront, farewell.scene.camAt, 45f);
                farewell.leaveTrace = new Trace(farewell.hungryAnimator);
                // Puts the clock one unit past the guest's LeaveAt, so the watch that follows sees
                // the guest after its leave time.
                Content.Guest.ClockOverride = farewell.scene.hungry.LeaveAt + 1d;
                farewell.rose = -1f;
                farewell.shrug = -1f;
                farewell.left = -1f;
                farewell.leaveShot = 0;
                // WatchLeave returns true only once the guest is gone, so this phase can run the
                // full 11 s.
                yield return Sample(farewell.leaveTrace, 11f, farewell.WatchLeave);

                leaveShots = farewell.leave.Save();
                // Sitting, rising, leaving, T-pose and stuck clips are hard checks; a missing
                // 'shrug' clip is let pass if the trace saw an 'emote' tag.
                if (!sat || farewell.rose < 0f || farewell.left < 0f || farewell.leaveTrace.TPose > 0.05f || farewell.leaveTrace.Stuck().Length > 0)
                {
                    problems.Add(string.Format("Abschied am Morgen: saß {0}, steht auf {1}, Achselzucken {2}, fort {3}, T-Haltung {4:0.00} s, ", sat, Sec(farewell.rose), Sec(farewell.shrug), Sec(farewell.left), farewell.leaveTrace.TPose) + "hängt '" + farewell.leaveTrace.Stuck() + "', Klips " + farewell.leaveTrace.ClipText(6));
                }
                else if (farewell.shrug < 0f && !farewell.leaveTrace.SawTag("emote"))
                {
                    problems.Add("Abschied am Morgen: kein Achselzucken (Klips " + farewell.leaveTrace.ClipText(6) + ")");
                }
                seen.Add("am Morgen steht er nach " + Sec(farewell.rose) + " auf, zuckt die Achseln (Klips " + string.Join("/", farewell.leaveTrace.NewClips) + ") und ist nach " + Sec(farewell.left) + " fort");
            }

            // Cleanup runs whatever happened above: the clock is freed, all visitors are
            // dismissed, and the dish is removed from the player.
            Content.Guest.ClockOverride = null;
            foreach (GuestVisitor visitor in GuestVisitor.Instances.ToList())
            {
                visitor.Dismiss();
            }
            WorldTest.RemoveAll(scene.player, SkaldDish);
            // Skipped phases leave empty shot strings, which Where drops before joining.
            string shots = string.Join(", ", new string[] { arrivalShots, lookShots, thanksShots, hitShots, leaveShots }.Where(f => f.Length > 0));
            if (problems.Count == 0)
            {
                // The summary names the animator's culling mode from before it was forced to
                // AlwaysAnimate.
                WorldTest.Ok(string.Format("{0}, Skalde (Animator sonst {1}): {2} – {3}", P, culling, string.Join("; ", seen), shots));
            }
            else
            {
                Soft("Bewegung, Skalde: " + string.Join(" | ", problems) + " – gemessen: " + string.Join("; ", seen) + " – " + shots);
            }
            Reset(scene.player);
            yield return new WaitForSeconds(0.3f);
        }

        private sealed partial class Scene
        {
            /// <summary>
            /// Shared by the coroutine and the watch callbacks; every time field holds the t passed
            /// to the callback, or -1 until its event is seen.
            /// </summary>
            public Player player;
            public Vector3 camFront;
            public Vector3 camAt;
            public GuestVisitor guest;
            public Animator animator;
            public Shots shots;
            public Trace trace;
            /// <summary>
            /// Counts the shots taken in the current phase and decides which camera shot may come
            /// next; it is reset to 0 before each phase.
            /// </summary>
            public int shot;
            public float standHead;
            public float waveAt;
            public float sitAt;
            public Shots serve;
            public AudioSource source;
            public int songIndex;
            public float bowAt;
            public float upAt;
            public float heard;
            public string clipName;
            public bool rightClip;
            public bool spatial;
            public bool looping;
            /// <summary>
            /// lastTime, restarts and advanced follow source.time from one serving sample to the
            /// next.
            /// </summary>
            public float lastTime;
            public int restarts;
            public float advanced;
            public float endedAt;
            public float goneAt;
            public bool audibleAfter;
            public float clipLength;
            public GuestVisitor singer;
            public GuestVisitor hungry;

            // Ankunft: Kopfhöhe im Stehen, Winken (Marke 'emote'), Hinsetzen; endet 2 s nach dem Sitzen.
            public bool WatchArrival(float t)
            {
                // If the guest vanished, the phase ends at once.
                if (!guest) return true;
                // Head height is maximised only while the guest stands and before it has first
                // sat.
                if (!guest.Sitting && sitAt < 0f) standHead = Mathf.Max(standHead, HeadHeight(guest, animator));
                if (waveAt < 0f && trace.SawTag("emote")) waveAt = t;
                if (sitAt < 0f && guest.Sitting) sitAt = t;
                // Takes at most three shots, each needing the one before: at 0.5 s, 0.6 s after
                // the wave, and 1.5 s after sitting.
                if (shot == 0 && t > 0.5f || shot == 1 && waveAt >= 0f && t > waveAt + 0.6f || shot == 2 && sitAt >= 0f && t > sitAt + 1.5f)
                {
                    shot++;
                    shots.Add(camFront, camAt, 45f);
                }
                return sitAt >= 0f && t > sitAt + 2f;
            }

            // Dank: Aufstehen, Verbeugen, das Lied (Aufnahme, räumlich, einmal am Stück) und der Abgang.
            public bool WatchServe(float t)
            {
                // Each time is stamped on the first sample where its condition holds and is never
                // overwritten.
                if (upAt < 0f && guest && !guest.Sitting) upAt = t;
                if (bowAt < 0f && trace.SawTag("emote")) bowAt = t;
                // Looks up the AudioSource on each sample until one is found.
                if (!source && guest) source = guest.GetComponent<AudioSource>();
                // Clip data is recorded only on the first sample that hears the song. spatial
                // needs spatialBlend of at least 0.99 and maxDistance equal to HearRange.
                if (heard < 0f && source && source.isPlaying && source.clip)
                {
                    heard = t;
                    songIndex = SongOf(player);
                    clipName = source.clip.name;
                    rightClip = songIndex >= 0 && source.clip == GuestSong.Clip(songIndex, Content.Guest.Looks[guest.LookIndex].Model) && clipName.EndsWith("_f", StringComparison.Ordinal);
                    spatial = source.spatialBlend >= 0.99f && Mathf.Approximately(source.maxDistance, GuestSong.HearRange);
                    looping = source.loop;
                    clipLength = source.clip.length;
                }
                if (heard >= 0f && endedAt < 0f)
                {
                    // Samples at source times 3.0 and then 3.2 add 0.2 to advanced, while a jump
                    // from 10.0 back to 0.1 counts a restart instead. Once the source stops or
                    // disappears, endedAt is stamped and tracking ends.
                    if (source && source.isPlaying)
                    {
                        // Springt die Abspielzeit zurück, hat das Lied neu begonnen.
                        if (lastTime >= 0f && source.time < lastTime - 0.5f) restarts++;
                        else if (lastTime >= 0f) advanced += source.time - lastTime;
                        lastTime = source.time;
                    }
                    else endedAt = t;
                }
                // Takes two shots: 0.4 s after the bow, then 2 s after the song is first heard.
                if (shot == 0 && bowAt >= 0f && t > bowAt + 0.4f || shot == 1 && heard >= 0f && t > heard + 2f)
                {
                    shot++;
                    serve.Add(camFront, camAt, 45f);
                }
                // Checks SongAudible on the first sample with the guest gone, then ends the phase.
                if (goneAt < 0f && !guest)
                {
                    goneAt = t;
                    audibleAfter = SongAudible();
                }
                return goneAt >= 0f;
            }

            /// <summary>
            /// Also true when the guest is gone, so Until does not wait the full 7 s for a vanished
            /// guest.
            /// </summary>
            public bool HungrySettled()
            {
                return !hungry || hungry.Sitting;
            }
        }

        private sealed partial class SingerWatch
        {
            /// <summary>
            /// The scene whose singer is watched, and the voice last read by VoiceFound.
            /// </summary>
            public Scene scene;
            public AudioSource voice;

            public bool VoiceFound()
            {
                // Reads the AudioSource again on each call; a missing singer sets voice to null.
                voice = scene.singer ? scene.singer.GetComponent<AudioSource>() : null;
                return voice && voice.isPlaying;
            }
        }

        private sealed partial class LeaveWatch
        {
            /// <summary>
            /// State for the third guest's leave phase, with times as -1 until seen.
            /// </summary>
            public Scene scene;
            public Animator hungryAnimator;
            public Shots leave;
            public Trace leaveTrace;
            public float rose;
            public float shrug;
            public float left;
            public int leaveShot;

            // Abschied am Morgen: Aufstehen, Achselzucken (Klip 'shrug'), fort; endet, sobald er fort ist.
            public bool WatchLeave(float t)
            {
                // A vanished guest stamps left and ends the phase; otherwise the method returns
                // false, so Sample runs to its limit while the guest stays.
                if (!scene.hungry)
                {
                    left = t;
                    return true;
                }
                if (rose < 0f && !scene.hungry.Sitting) rose = t;
                if (shrug < 0f && leaveTrace.SawClip("shrug")) shrug = t;
                // Takes two shots: 0.8 s after rising, then 0.5 s after the shrug clip is seen.
                if (leaveShot == 0 && rose >= 0f && t > rose + 0.8f || leaveShot == 1 && shrug >= 0f && t > shrug + 0.5f)
                {
                    leaveShot++;
                    leave.Add(scene.camFront, scene.camAt, 45f);
                }
                return false;
            }
        }
    }
}
