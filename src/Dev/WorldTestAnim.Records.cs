/*
 * Holds the records that an animation test run fills in and reports. The Trace members read the
 * live animator and the per-layer lists of clip names in its fields. They answer whether every
 * active layer is back in its starting state, which clips appeared, and which triggers are still
 * set. Shots keeps up to four rendered frames and stitches them side by side into one PNG. The
 * remaining classes are plain result holders, one per tested action, creature or object. Several
 * give German one-line summaries through a Text property, and many fields start at -1 or "-"
 * rather than a real value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    internal static partial class WorldTestAnim
    {
        private sealed partial class Trace
        {
            /// <summary>
            /// True only when every layer that counts is settled in the same state it held in
            /// startState. Layer 0 always counts; any other layer counts only while its weight is
            /// at least 0.01. If startState is empty, the loop runs zero times and the result is
            /// true whenever Animator is alive.
            /// </summary>
            public bool Back
            {
                get
                {
                    // Unity's bool conversion is false for a null or destroyed Animator, so a lost
                    // animator reads as "not back" instead of throwing.
                    if (!Animator)
                    {
                        return false;
                    }

                    for (int layer = 0; layer < startState.Length; layer++)
                    {
                        // A layer faded almost to zero cannot affect the pose, so its state is
                        // ignored. Layer 0 is checked whatever weight it reports.
                        if (layer > 0 && Animator.GetLayerWeight(layer) < 0.01f)
                        {
                            continue;
                        }

                        // During a transition the current state can already match while the blend
                        // is still running, so any transition counts as not back.
                        if (Animator.IsInTransition(layer))
                        {
                            return false;
                        }

                        // The full path hash has to match the stored hash exactly; for example, a
                        // layer that moved from its idle state to an attack state and has not
                        // returned fails here.
                        if (Animator.GetCurrentAnimatorStateInfo(layer).fullPathHash != startState[layer])
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            public List<string> NewClips
            {
                get
                {
                    // For each layer, drops the first clip and every later repeat of it, then
                    // merges all layers without duplicates. For example, ["Idle","Swing","Idle"]
                    // gives ["Swing"]. l[0] is read only inside Where, which runs only when a
                    // layer has at least two entries, so empty or single-entry layers add nothing
                    // and never throw.
                    return clips.SelectMany(l => l.Skip(1).Where(c => c != l[0])).Distinct().ToList();
                }
            }

            /// <summary>
            /// Every distinct clip the layers played.
            /// </summary>
            public List<string> AllClips
            {
                get { return clips.SelectMany(l => l).Distinct().ToList(); }
            }

            /// <summary>
            /// Whether a layer played a clip matching <paramref name="part"/>
            /// (case-insensitive).
            /// </summary>
            public bool SawClip(string part)
            {
                // Matches by substring on any layer, so "swing" also finds "Swing_Heavy".
                return clips.Any(
                    l => l.Any(c => c.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            /// <summary>
            /// Builds a readable clip history with one arrow-joined chain per layer and " | "
            /// between layers. At most max clips are shown per layer.
            /// </summary>
            public string ClipText(int max = 6)
            {
                var per = new List<string>();
                for (int layer = 0; layer < clips.Length; layer++)
                {
                    // A layer with at most one clip is hidden, because it never changed. The
                    // exception is layer 0 holding exactly one clip while every layer has at most
                    // one; for [["Idle"],["Base"]] the text is then "Idle" instead of "–".
                    if (clips[layer].Count <= 1 && !(layer == 0 && clips[layer].Count == 1
                        && clips.All(l => l.Count <= 1)))
                    {
                        continue;
                    }

                    var shown = clips[layer].Take(max).ToList();
                    // With max 6 and eight recorded clips, the first six are shown followed by "
                    // …".
                    per.Add(string.Join(" → ", shown) + (clips[layer].Count > max ? " …" : string.Empty));
                }

                // The dash appears when every layer was skipped, for example when all lists are
                // empty.
                return per.Count == 0 ? "–" : string.Join(" | ", per);
            }

            /// <summary>
            /// The animator's trigger parameters that are still set, by name.
            /// </summary>
            public string Stuck()
            {
                if (!Animator)
                {
                    return string.Empty;
                }

                var names = new List<string>();
                // Unity's GetBool returns true for a trigger that has been set and not yet
                // consumed by a transition. This lists exactly those triggers.
                foreach (var p in Animator.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Trigger && Animator.GetBool(p.nameHash))
                    {
                        names.Add(p.name);
                    }
                }

                // An empty string means either no animator or no pending trigger; the two cases
                // are not told apart.
                return string.Join(", ", names);
            }

            /// <summary>State tags by their hash.</summary>
            private static readonly Dictionary<int, string> TagNames =
                new[]
                {
                    "attack", "dodge", "cutscene", "crouch", "minoraction", "minoraction_fast", "emote",
                    "freeze", "stagger", "sitting", "visible", "away", "flying",
                }.ToDictionary(n => Animator.StringToHash(n));
        }

        /// <summary>
        /// Collects at most four frames for one subject and writes them as a single strip named
        /// after that subject.
        /// </summary>
        private sealed class Shots
        {
            private readonly string name;

            private readonly List<Texture2D> frames = new List<Texture2D>();

            public Shots(string name)
            {
                this.name = name;
            }

            public int Count
            {
                get { return frames.Count; }
            }

            public void Add(Vector3 position, Vector3 target, float fov = 45f)
            {
                // Frames past the fourth are dropped silently, so Count never exceeds 4.
                if (frames.Count < 4)
                {
                    frames.Add(Frame(position, target, fov));
                }
            }

            public string Save()
            {
                // With no frames, no file is written, and the empty name returned tells the caller
                // there is no image.
                if (frames.Count == 0)
                {
                    return string.Empty;
                }

                // Frames sit side by side with a 6-pixel gap. For three frames the width is 3 ×
                // FrameWidth + 12, and frame i starts at i × (FrameWidth + 6).
                var board = new Texture2D(FrameWidth * frames.Count + 6 * (frames.Count - 1), FrameHeight, TextureFormat.RGB24, false);
                var clear = new Color32[board.width * board.height];
                // A fresh Color32 array is all zeros, so the gaps come out black in the RGB24
                // image.
                board.SetPixels32(clear);
                for (int i = 0; i < frames.Count; i++)
                {
                    board.SetPixels32(i * (FrameWidth + 6), 0, FrameWidth, FrameHeight, frames[i].GetPixels32());
                    // Each frame texture is destroyed as soon as its pixels are copied, so Save
                    // owns and frees the textures that Add created.
                    UnityEngine.Object.Destroy(frames[i]);
                }

                board.Apply();
                string file = $"anim_{name}.png";
                // Writes into dir with a fixed name per subject, so a later save with the same
                // name replaces the earlier file. Only the bare file name is returned.
                File.WriteAllBytes(Path.Combine(dir, file), board.EncodeToPNG());
                UnityEngine.Object.Destroy(board);
                // Clearing the list lets the same Shots collect and save a new strip afterwards.
                frames.Clear();
                return file;
            }
        }

        /// <summary>
        /// Describes how an item sits in the hand. Joint starts as "-" and Gap starts at -1 rather
        /// than at values a measurement could yield.
        /// </summary>
        private sealed class Hold
        {
            public bool InHand;
            public bool Left;
            public Vector3 Pos;
            public Vector3 Euler;
            public int Stance;
            public float Reach;
            public int Trails;
            public float TrailGap;
            public string Joint = "-";
            public float Gap = -1f;

            /// <summary>
            /// Reach is printed in metres with two decimals, for example "rechte Hand, Haltung 3,
            /// reicht 0.85 m".
            /// </summary>
            public string Text => $"{(Left ? "linke" : "rechte")} Hand, Haltung {Stance}, "
                + $"reicht {Reach:0.00} m";
        }

        /// <summary>
        /// Outcome of one attack: whether it could start, which trigger and clips ran, its timings
        /// and any projectile. The time fields start at -1.
        /// </summary>
        private sealed class Swing
        {
            public bool Available;
            public bool Started;
            public bool Random;
            public bool Left;
            public string Trigger = "-";
            public float From = -1f;
            public float To = -1f;
            public float HitAt = -1f;
            public float TPose;
            public float TrailOn = -1f;
            public float TrailOff = -1f;
            public float BonePeak;
            public List<string> Clips = new List<string>();
            public string ClipText = "–";
            public string Stuck = string.Empty;
            public int Projectiles;
            public float ProjectileSpeed;
            public bool? ProjectileLooksLikeItem;
            public string Projectile = string.Empty;
            public string File = string.Empty;

            /// <summary>
            /// Gives -1 unless both ends were recorded in order. For example, From 1.2 and To 2.0
            /// give 0.8, while From -1 or To below From give -1.
            /// </summary>
            public float Duration => From >= 0f && To >= From ? To - From : -1f;

            public string Text
            {
                get
                {
                    // The checks run in order: not available comes before not started, and only a
                    // started swing gets the full summary. The projectile part is added only when
                    // Projectiles is above zero.
                    if (!Available)
                    {
                        return "keiner";
                    }

                    if (!Started)
                    {
                        return "startet nicht";
                    }

                    return $"'{Trigger}', Klips {(Clips.Count == 0 ? "–" : string.Join("/", Clips))}, "
                        + $"Treffer nach {Sec(HitAt)}, {Sec(Duration)} lang"
                        + (Projectiles > 0 ? $", Geschoss {Projectile} mit {ProjectileSpeed:0} m/s" : string.Empty);
                }
            }
        }

        /// <summary>
        /// One melee item's results: its hold plus two separately recorded swings.
        /// </summary>
        private sealed class Melee
        {
            public string Id;
            public bool Got;
            public Hold Hold = new Hold();
            public Swing First = new Swing();
            public Swing Second = new Swing();
        }

        /// <summary>
        /// Result of drawing and releasing a bow. DrawParam, FullAfter and HitAt are declared after
        /// Text, which reads them.
        /// </summary>
        private sealed class BowShot
        {
            public bool Got;
            public bool ParamSeen;
            public float MaxDraw;
            public bool Fired;
            public int Arrows;
            public float ArrowSpeed;
            public bool Left;
            public float TPose;
            public Vector3 Origin;
            public Hold Hold = new Hold();
            public List<string> Clips = new List<string>();

            public string Text
            {
                get
                {
                    // Always builds the full sentence, even when Got or Fired is false; unset
                    // timings then print through Sec as their -1 start values.
                    return $"spannt in {Sec(FullAfter)} (Zustand '{DrawParam}' gesetzt {ParamSeen}), "
                        + $"löst mit '{Trigger}', "
                        + $"Klips {string.Join("/", Clips)}, {Arrows}× {Arrow} mit {ArrowSpeed:0} m/s "
                        + $"{Sec(HitAt)} nach dem Loslassen";
                }
            }

            public string DrawParam = string.Empty;
            public float FullAfter = -1f;
            public string Trigger = "-";
            public float HitAt = -1f;
            public string Arrow = string.Empty;
            public string Stuck = string.Empty;
            public string File = string.Empty;
        }

        private sealed class Guard
        {
            public bool Got;
            public bool Blocking;
            public bool Param;
            public bool Back;
            public float TPose;
            public Hold Hold = new Hold();
            public List<string> Clips = new List<string>();
            public string Stuck = string.Empty;
            public string File = string.Empty;
        }

        private sealed class Planting
        {
            public bool Placed;
            public bool Back;
            public string Trigger = "-";
            public List<string> Clips = new List<string>();
            public string Stuck = string.Empty;
            public Hold Hold = new Hold();
            public string File = string.Empty;
        }

        /// <summary>
        /// Fishing cast result. The draw phase reuses BowShot, and the two line gap fields start at
        /// -1.
        /// </summary>
        private sealed class Cast
        {
            public bool Float;
            public float Distance;
            public string FloatName = string.Empty;
            public BowShot Draw = new BowShot();
            public bool Line;
            public float ReelRate;
            public bool ReelParam;
            public bool Returned;
            public bool Gone;
            public float LineRodGap = -1f;
            public float LineFloatGap = -1f;
            public List<string> ReelClips = new List<string>();
            public string Stuck = string.Empty;
            public string File = string.Empty;
        }

        /// <summary>
        /// Result of one eat or drink action for item Id. ShownFor and Gap start at -1.
        /// </summary>
        private sealed class Bite
        {
            public string Id;
            public bool Allowed;
            public bool Ate;
            public bool Drink;
            public bool Shown;
            public float Reach;
            public float AnimTime;
            public string Trigger = "-";
            public string Joint = "-";
            public float Gap = -1f;
            public float ShownFor = -1f;
            public bool Gone;
            public bool Back;
            public float TPose;
            public List<string> Clips = new List<string>();
            public string Stuck = string.Empty;
            public string File = string.Empty;
        }

        /// <summary>
        /// Placed food before and after eating, where Before and After hold counts on each side of
        /// the action.
        /// </summary>
        private sealed class Meal
        {
            public bool Placed;
            public bool Ate;
            public int Before;
            public int After;
            public bool Shown;
            public float Reach;
            public string Trigger = "-";
            public bool Gone;
            public bool Back;
            public int PartsChanged;
            public float Gap = -1f;
            public List<string> Clips = new List<string>();
            public string Stuck = string.Empty;
            public string File = string.Empty;
        }

        private sealed class Outfit
        {
            public bool Worn;
            public string Slot = "-";
            public string Joint = "-";
            public int Instances;
            public int Skinned;
            public int Cloths;
            public int Meshes;
            public bool OnBody;
            public Vector3 Pos;
            public Vector3 Euler;
            public bool BodyTexture;

            public string Text
            {
                get
                {
                    // Prints one line per worn slot, splitting Instances into skinned, fixed-mesh
                    // and cloth counts.
                    return $"{Slot}: {Instances} Teile ({Skinned} am Skelett, {Meshes} fest, {Cloths} Stoff), an {Joint}";
                }
            }
        }

        private sealed class Climb
        {
            public string Label;
            public float Rise;
            public bool Arrived;
            public float Gained;
            public float Ground;
            public float Speed;
            public float Bones;
            public int Steps;
            public float Seconds;
            public float StuckAtZ;
            public float TPose;
            public string File = string.Empty;
        }

        /// <summary>
        /// Everything gathered for one creature: the live objects, the consume check, gait results
        /// by name, its Shots strip and the Doll measurements.
        /// </summary>
        private sealed class Beast
        {
            public string Id;
            public string Template;
            public bool Mod;

            public GameObject Go;
            public Character Character;
            public BaseAI Ai;
            public Animator Animator;
            public AnimatorCullingMode Culling;
            public float Scale;

            /// <summary>
            /// Unlike the other list fields, ConsumeClips starts as null and is null until
            /// assigned.
            /// </summary>
            public List<string> ConsumeClips;
            public bool ConsumeBack;
            public bool HasConsume;
            public string ConsumeStuck = string.Empty;

            /// <summary>
            /// The same key names one gait; assigning to an existing key replaces its entry.
            /// </summary>
            public readonly Dictionary<string, Gait> Gaits = new Dictionary<string, Gait>();

            public Shots Shots;

            public bool Doll;
            public float DollScale;
            public bool DollFur;
            public string DollName = "-";
            public float DollDrift;
            public float DollSpeed;
            public float DollSink;
            public int Effects;
        }

        /// <summary>
        /// Measurements for one movement speed, including clip cycles and how long the measurement
        /// ran.
        /// </summary>
        private sealed class Gait
        {
            public float Speed;
            public float Param;
            public float Bones;
            public float Cycles;
            public float Seconds;
            public int Steps;
            public float NoClip;
            public List<string> Clips = new List<string>();

            /// <summary>
            /// Distance covered per animation cycle: Speed × Seconds ÷ Cycles. For example, 2 m/s
            /// over 3 s with 1.5 cycles gives 4 m. At 0.05 cycles or fewer it is 0, which also
            /// prevents dividing by zero.
            /// </summary>
            public float Stride => Cycles > 0.05f ? Speed * Seconds / Cycles : 0f;

            public string Text
            {
                get
                {
                    // The stride part is appended only when Stride is above zero.
                    return $"{Speed:0.0} m/s (Animator {Param:0.0}), Klips {string.Join("/", Clips)}, "
                        + $"Knochen {Bones:0}°/s, {Steps} Schritte"
                        + (Stride > 0f ? $", {Stride:0.00} m je Durchlauf" : string.Empty);
                }
            }
        }

        /// <summary>
        /// Fire state of one building: counts of flames, lights and smoke, plus the labels Shown
        /// and Done.
        /// </summary>
        private sealed class Hearth
        {
            public string Id;
            public bool Cold;
            public bool Fire;
            public int Flames;
            public int Lights;
            public int Smoke;
            public string Shown = "-";
            public string Done = "-";
        }

        /// <summary>
        /// Tree-chopping result. HitAt and Rest start at -1, while Shake, Tilt and Health start at
        /// zero.
        /// </summary>
        private sealed class Chop
        {
            public bool Swung;
            public bool Felled;
            public float Shake;
            public float Tilt;
            public bool Calm;
            public bool Log;
            public float Health;
            public float HitAt = -1f;
            public float Rest = -1f;
        }
    }
}
