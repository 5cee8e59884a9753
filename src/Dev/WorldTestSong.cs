using System;
using System.Collections;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    /// <summary>
    /// Skalden-Gesang im Spiel. Die zwölf Aufnahmen (sechs Lieder × Mann/Frau) werden
    /// geladen und geprüft: Mono, 24 kHz, 5–12 s, nicht stumm, passende Stimme. Danach
    /// spielt ein Sänger vor dem Spieler ein Lied räumlich ab, und ein unbekanntes Lied
    /// muss stumm bleiben.
    /// </summary>
    internal static class WorldTestSong
    {
        public static IEnumerator Run(Player player)
        {
            var problems = new System.Collections.Generic.List<string>();
            var seconds = new System.Collections.Generic.List<float>();
            for (int s = 0; s < Guest.Songs.Length; s++)
            for (int f = 0; f <= 1; f++)
            {
                var clip = GuestSong.Clip(s, f);
                string who = Guest.Songs[s] + (f == 1 ? " Frau" : " Mann");
                if (!clip) { problems.Add(who + " fehlt"); continue; }
                seconds.Add(clip.length);
                // Lautstärke in der Mitte: eine stumme Datei wäre kein Test
                var sample = new float[Mathf.Min(clip.samples, 24000)];
                // GetData is looked up by reflection for the (float[], int) overload; if it is not
                // found, the buffer stays all zero and the clip is reported as silent.
                typeof(AudioClip).GetMethod("GetData",
                        new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { sample, clip.samples / 2 });
                // The middle of the clip is sampled, up to 24000 samples, which at 24 kHz is one
                // second from the halfway point onward.
                if (clip.channels != 1 || clip.frequency != 24000 || clip.length < 5f || clip.length > 12f
                    || sample.All(v => Mathf.Abs(v) < 0.001f))
                    problems.Add($"{who}: {clip.channels} Kanäle, {clip.frequency} Hz, {clip.length:0.0} s, Mitte stumm {sample.All(v => Mathf.Abs(v) < 0.001f)}");
                // Female recordings must have a name ending in "_f", and male ones must not, so a
                // swapped voice index shows up as a problem.
                if (((UnityEngine.Object)clip).name.EndsWith("_f") != (f == 1)) problems.Add($"{who}: falsche Stimme ({((UnityEngine.Object)clip).name})");
            }
            // The message always states twelve recordings; it only holds while Guest.Songs has six
            // entries.
            if (problems.Count == 0) WorldTest.Ok($"Skalden-Gesang: 12 Aufnahmen geladen (6 Lieder × Mann/Frau), {seconds.Min():0.0}–{seconds.Max():0.0} s, Mono 24 kHz");
            else WorldTest.Fail("Skalden-Gesang: " + string.Join("; ", problems));

            // das Spielstück selbst: ein Sänger vor uns
            var singer = new GameObject("km_test_singer"); singer.transform.position = player.transform.position + player.transform.forward * 3f;
            // Index 5 has to be the song whose female clip ends in "vaggvisa_f", or the check
            // below fails.
            var src = GuestSong.Play(singer, Guest.Songs[5], 1); // Wiegenlied mit Frauenstimme
            // Half a second passes before isPlaying is read, so the source has started.
            yield return new WaitForSeconds(0.5f);
            bool real = src && src.isPlaying && src.clip && ((UnityEngine.Object)src.clip).name.EndsWith("vaggvisa_f");
            bool spatial = src && src.spatialBlend >= 0.99f && Mathf.Approximately(src.maxDistance, 28f);
            // An unknown song must return no source; a returned source would fail the test.
            var missing = GuestSong.Play(singer, "KM_SE_NoSuchSong", 0);
            UnityEngine.Object.Destroy(singer);
            if (real && spatial && !missing)
                WorldTest.Ok($"Skalden-Gesang: Wiegenlied mit Frauenstimme spielt räumlich (bis {28f:0} m, Lautstärke {src.volume:0.00}); unbekanntes Lied bleibt stumm");
            else
                WorldTest.Fail($"Skalden-Gesang abspielen: spielt {real}, räumlich {spatial}, unbekanntes Lied spielt {(bool)missing}");
        }
    }
}
