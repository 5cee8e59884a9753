/*
 * Loads WAV songs embedded in the assembly into AudioClips on demand, caches them per song and
 * voice, and plays them through an AudioSource on the singer's GameObject. Init must run first:
 * until it has, sing is null and Play returns null. Clip builds a key from the song index and
 * voice, reads the resource through ReadWav only the first time, and caches the result even when
 * loading failed. Play and Stop share one AudioSource per singer; Play adds and configures it the
 * first time it is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// The roaming Skald's songs: WAV files embedded under Assets/Audio, read once per song and voice
    /// and played from the singer as a 3D sound, on this machine only.
    /// </summary>
    internal static class GuestSong
    {
        /// <summary>
        /// The position in this array is the song number Clip expects. Play finds that number by
        /// looking up the song effect in Guest.Songs, so both arrays must list the songs in the
        /// same order.
        /// </summary>
        static readonly string[] Files = { "eldkvade", "roddarvisa", "vandringsvisa", "jaktvisa", "kokvisa", "vaggvisa" };
        /// <summary>
        /// Keyed by file name plus voice suffix. Failed loads are stored as null, so a missing song
        /// is warned about once and is not retried for the rest of the session.
        /// </summary>
        static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        static ConfigEntry<bool> sing;
        static ConfigEntry<float> volume;

        /// <summary>
        /// Distance at which the voice falls silent, because Play sets linear rolloff with this as
        /// maxDistance.
        /// </summary>
        public const float HearRange = 28f;

        public static void Init(ConfigFile config)
        {
            // Defaults to on. Play reads this entry on every call, so switching it off stops later
            // songs, but a song already playing keeps going.
            sing = config.Bind("Inhalte", "SkaldeSingt", true,
                "Der wandernde Skalde singt hörbar, wenn er ein Lied schenkt (wirkt nur auf diesem Rechner).");
            // The AcceptableValueRange keeps the volume between 0 and 1. A value of 0 makes Play
            // skip singing entirely.
            volume = config.Bind("Inhalte", "SkaldeLautstaerke", 0.55f, new ConfigDescription(
                "Lautstärke des Gesangs, 0 bis 1 (wirkt nur auf diesem Rechner; der Effekt-Regler des Spiels gilt zusätzlich).",
                new AcceptableValueRange<float>(0f, 1f)));
        }

        public static AudioClip Clip(int song, int model)
        {
            // An index out of range returns null without caching. This includes the -1 that
            // Array.IndexOf gives Play when the effect is not in Guest.Songs.
            if (song < 0 || song >= Files.Length) return null;
            // Model 1 selects the "_f" voice and every other value selects "_m"; for example, song
            // 2 with model 1 gives "vandringsvisa_f".
            string key = Files[song] + (model == 1 ? "_f" : "_m");
            if (Clips.TryGetValue(key, out AudioClip clip)) return clip;

            clip = null;
            try
            {
                // GetManifestResourceStream returns null for a name that is not embedded, and that
                // case is handled as a missing song.
                using (Stream stream = typeof(GuestSong).Assembly.GetManifestResourceStream("Elvatec.Assets.Audio.wav." + key + ".wav"))
                    clip = stream != null ? ReadWav(stream, "km_" + key) : null;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning($"Skalden-Gesang {key}: {e.Message}"); }
            // Unity's bool conversion catches both a null result and an exception caught above, so
            // either case is logged as missing.
            if (!clip) Jotunn.Logger.LogWarning($"Skalden-Gesang {key} fehlt");
            Clips[key] = clip;
            return clip;
        }

        /// <summary>Starts the song on a guest's own voice; the AudioSource is kept and reused.</summary>
        public static AudioSource Play(GameObject singer, string songEffect, int model)
        {
            // volume is only read once sing is known to be set, since Init binds both entries
            // together.
            if (!singer || sing == null || !sing.Value || volume.Value <= 0f) return null;
            AudioClip clip = Clip(Array.IndexOf(Guest.Songs, songEffect), model);
            if (!clip) return null;

            // An AudioSource the singer already has is reused as it is, and the 3D setup below is
            // applied only to one created here.
            AudioSource voice = singer.GetComponent<AudioSource>();
            if (!voice)
            {
                voice = singer.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.loop = false;
                // Fully 3D sound: with linear rolloff it plays at full volume out to 4 m and drops
                // to silence at HearRange (28 m).
                voice.spatialBlend = 1f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                voice.minDistance = 4f;
                voice.maxDistance = HearRange;
                voice.dopplerLevel = 0f;
                // Routes the voice through the game's ambient mixer when one exists, so the game's
                // own mixer levels apply on top of the configured volume.
                if (AudioMan.instance && AudioMan.instance.m_ambientMixer) voice.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            }
            // Stopping before swapping the clip makes a new song start from the beginning. Volume
            // is set again on every call, so a config change applies to the next song.
            voice.Stop();
            voice.clip = clip;
            voice.volume = volume.Value;
            voice.Play();
            return voice;
        }

        public static void Stop(GameObject singer)
        {
            // A missing singer or AudioSource is ignored. The component is left in place for the
            // next Play.
            AudioSource voice = singer ? singer.GetComponent<AudioSource>() : null;
            if (voice && voice.isPlaying) voice.Stop();
        }

        /// <summary>
        /// Walks the RIFF chunks and accepts only 16-bit integer PCM (format tag 1). It returns
        /// null for any other header or format, or when there is no data chunk.
        /// </summary>
        static AudioClip ReadWav(Stream stream, string name)
        {
            using (var r = new BinaryReader(stream))
            {
                if (new string(r.ReadChars(4)) != "RIFF") return null;
                // Skips the overall RIFF size, since the loop below stops at the end of the stream
                // instead.
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") return null;
                // Defaults that apply if the data chunk comes before any fmt chunk.
                int channels = 1, rate = 24000, bits = 16;
                // Every chunk starts with an 8-byte header (4-character id plus size), so the loop
                // stops once no complete header is left.
                while (stream.Position + 8 <= stream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        short tag = r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32();
                        r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16();
                        if (tag != 1 || bits != 16) return null;
                        // Skips fmt extension bytes beyond the 16 bytes read above.
                        if (size > 16) r.ReadBytes(size - 16);
                    }
                    else if (id == "data")
                    {
                        // Two bytes per sample across all channels: a 96000-byte stereo data chunk
                        // gives 48000 samples, which the next lines turn into 24000 frames.
                        int samples = size / 2;
                        var data = new float[samples];
                        // Scales signed 16-bit values into the -1..1 range: -32768 becomes -1 and
                        // 32767 becomes about 0.99997.
                        for (int i = 0; i < samples; i++) data[i] = r.ReadInt16() / 32768f;
                        // AudioClip.Create takes its length in frames per channel. Mathf.Max
                        // guards against a fmt chunk that declares zero channels.
                        AudioClip clip = AudioClip.Create(name, samples / Mathf.Max(1, channels), channels, rate, false);
                        // SetData is looked up by reflection through its (float[], int) overload.
                        // If that overload is not found, the null-conditional call skips it and
                        // the clip stays silent.
                        typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { data, 0 });
                        // Keeps the cached clip from being unloaded as an unused asset while it
                        // sits in Clips.
                        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        return clip;
                    }
                    else r.ReadBytes(size + (size & 1));
                }
                // Reached when the stream ends without a data chunk.
                return null;
            }
        }
    }
}
