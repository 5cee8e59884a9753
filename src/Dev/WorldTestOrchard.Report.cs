/*
 * Checks and photographs the orchard woods during a development run. CheckReport writes the
 * content report to a markdown file, reads the text back and deletes the file. It then checks that
 * no hidden term appears in that text, in Hugin's tips or in the trader's lines, requests and
 * offers, and that each orchard wood is listed with a source. BuildingPhotos is a coroutine that,
 * for each stage, places pieces into one shared list, waits, takes pictures, then removes and
 * clears the pieces before the next stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    /// <summary>
    /// Prüfstand für den Obstwald.
    /// </summary>
    internal static partial class WorldTestOrchard
    {
        private static void CheckReport()
        {
            // The report exists on disk only long enough to be read back, so all checks below run
            // on exactly the text that ContentReport.Write produced.
            string path = Path.Combine(Paths.BepInExRootPath, "Elvatec_Dump", "welt", "inhalte_probe.md");
            ContentReport.Write(path);
            string report = File.ReadAllText(path);
            File.Delete(path);

            // Counts distinct secret words that occur anywhere in the report, ignoring case. A
            // word found three times counts once, and a word listed twice in SecretWords also
            // counts once.
            int leaked = Mysteries.SecretWords.Where(word => report.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                .Distinct().Count();
            // True only if every wood's English name occurs somewhere and the orchard wood section
            // heading is present.
            bool names = Orchard.Woods.All(w => report.Contains(w.NameEn)) && report.Contains("## Obstholz");
            // Eine Eintragszeile regelt: dort steht die Quelle der Gabe — Fortsetzungszeilen dürfen
            // das Wort natürlich verwenden, sie erklären ja gerade die Quelle.
            int sourceless = Orchard.Woods.Count(w => report.Split('\n')
                .Any(line => line.StartsWith("| " + w.NameEn + " |", StringComparison.Ordinal) && line.Contains("keine Quelle")));
            // Hugin, der Händler und das Angebot werden genauso durchsucht wie die Übersicht.
            int talkLeaks = Hugin.Tips.Count(tip => Mysteries.SecretWords.Any(word =>
                (tip.Text + " " + tip.Extra + " " + tip.Label + " " + tip.Topic).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0));
            // Sums three counts: talk lines whose English text (null read as empty) contains a
            // secret word, requests whose item or reward is one of the mystery items, and offers
            // selling one. A request matching several mysteries still counts once.
            int traderLeaks = ContentLoader.Talk.Count(t => Mysteries.SecretWords.Any(word =>
                    (t.TextEn ?? string.Empty).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                + ContentLoader.Requests.Count(r => Mysteries.All.Any(a => a.Item2 == r.Item || a.Item2 == r.RewardItem))
                + ContentLoader.Offers.Count(o => Mysteries.All.Any(a => a.Item2 == o.Item));
            // Success also needs the mystery set flagged hidden and absent from the visible sets.
            // On failure, every figure is printed so the failing part shows directly.
            if (leaked == 0 && names && sourceless == 0 && talkLeaks == 0 && traderLeaks == 0 && Mysteries.Set.Hidden
                && !ContentLoader.VisibleSets.Contains(Mysteries.Set))
                WorldTest.Ok($"Übersicht (Inhalte.md): nennt die vier Obsthölzer mit Quelle und keinen der {Mysteries.All.Length} verborgenen Gegenstände "
                    + $"({report.Length} Zeichen durchsucht); auch kein Hugin-Tipp, kein Händler-Satz und kein Angebot verrät sie");
            else WorldTest.Fail($"Übersicht (Inhalte.md): {leaked} verborgene Begriffe gefunden, Obsthölzer gelistet {names} (ohne Quelle {sourceless}), "
                + $"Hugin-Tipps {talkLeaks}, Händler {traderLeaks}, "
                + $"Set verborgen {Mysteries.Set.Hidden}");
        }
        /// <summary>
        /// Static and readonly, so this one list instance is shared by the whole partial class and
        /// never replaced.
        /// </summary>
        private static readonly List<GameObject> Spawned = new List<GameObject>();

        /// <summary>
        /// Stimmt die Angabe <paramref name="property"/> von <paramref name="a"/> mit <paramref name="b"/> überein?
        /// Kennt <paramref name="b"/> sie nicht, gilt sie als gleich.
        /// </summary>
        internal static bool SameFloat(Material a, Material b, string property)
            => !b.HasProperty(property) || (a.HasProperty(property)
                && Mathf.Approximately(a.GetFloat(property), b.GetFloat(property)));

        /// <summary>Zeitpunkt vor <paramref name="seconds"/> Sekunden Spielzeit, in Ticks.</summary>
        internal static long TicksAgo(double seconds)
        {
            // Uses the game's network time, not the wall clock. For example, 60 gives the ticks of
            // one minute before the current ZNet time, and a negative value points into the
            // future.
            return ZNet.instance.GetTime().AddSeconds(-seconds).Ticks;
        }

        /// <summary>
        /// Must run as a coroutine because the waits give placed pieces time before each photo.
        /// Every stage ends by removing its pieces, so the next stage starts on empty ground.
        /// </summary>
        private static IEnumerator BuildingPhotos(Player player)
        {
            FaceTheSun();
            Park(player);
            var built = new List<GameObject>();

            /// Eine Reihe Bauteile einer Holzart, die Wände in drei Zuständen.
            void Row(OrchardWood wood, float z)
            {
                // Maps a piece key such as "Wall" to the prefab id of the current wood.
                string Id(string key) => OrchardBuild.Id(wood, key);

                built.Add(PutF(Id("Floor"), new Vector3(-10f, 0.15f, z), 0f));
                // Three walls show full, half and 15 % health; with the spacing of 2.1 they stand
                // at x = -7.4, -5.3 and -3.2.
                float[] healthFactors = { 1f, 0.5f, 0.15f };
                for (int i = 0; i < healthFactors.Length; i++)
                {
                    GameObject wall = PutF(Id("Wall"), new Vector3(-7.4f + i * 2.1f, 1f, z), 0f);
                    built.Add(wall);
                    // Unity's bool conversion is false for a missing object, so health is set only
                    // on walls that were actually placed; the result is still added to built.
                    if (wall)
                    {
                        var w = wall.GetComponent<WearNTear>();
                        // The stored health is the wall's m_health scaled by the factor, e.g. 0.5
                        // of 400 gives 200. Percentage and visual are set too, so the stored state
                        // and the look agree immediately.
                        w.m_nview.GetZDO().Set(ZDOVars.s_health, w.m_health * healthFactors[i]);
                        w.m_healthPercentage = healthFactors[i];
                        w.SetHealthVisual(healthFactors[i], false);
                    }
                }
                built.Add(PutF(Id("HalfWall"), new Vector3(-1f, 0.5f, z), 0f));
                built.Add(PutF(Id("Pole2"), new Vector3(0.6f, 1f, z), 0f));
                built.Add(PutF(Id("Pole1"), new Vector3(1.4f, 0.5f, z), 0f));
                built.Add(PutF(Id("Beam2"), new Vector3(3f, 0.2f, z), 0f));
                built.Add(PutF(Id("Beam1"), new Vector3(3f, 0.7f, z), 0f));
                built.Add(PutF(Id("Beam45"), new Vector3(5.6f, 1f, z), 0f));
                built.Add(PutF(Id("Door"), new Vector3(8.2f, 1f, z), 0f));
                built.Add(PutF(Id("Dragon"), new Vector3(10.6f, 0f, z), 180f));
            }

            // For each wood on its own: one row at z = 0, then an overview photo and a close one
            // aimed at x = -5.3, the middle of the three damaged walls.
            foreach (OrchardWood wood in Orchard.Woods)
            {
                Row(wood, 0f);
                yield return new WaitForSeconds(1.2f);
                string lower = wood.Key.ToLowerInvariant();
                PhotoF("obstholz_bauteile_" + lower,
                    new Vector3(0.3f, 3f, 12.5f), new Vector3(0.3f, 1f, 0f), 62f);
                PhotoF("obstholz_zustaende_" + lower,
                    new Vector3(-5.3f, 1.7f, 4.6f), new Vector3(-5.3f, 1f, 0f), 60f);
                Remove(built);
                built.Clear();
                yield return new WaitForSeconds(0.3f);
            }

            // All woods at once, each row 3.6 further back; with four woods the rows lie at z =
            // 4.5, 0.9, -2.7 and -6.3, photographed from high above.
            for (int i = 0; i < Orchard.Woods.Length; i++)
                Row(Orchard.Woods[i], 4.5f - i * 3.6f);
            yield return new WaitForSeconds(1.5f);
            PhotoF("obstholz_bauteile",
                new Vector3(0f, 9.5f, 15f), new Vector3(0f, 0f, -1f), 60f);
            Remove(built);
            built.Clear();
            yield return new WaitForSeconds(0.4f);

            // Fass, Tisch und Bank, dazu eine Rowan-Wand mit ihrem Kreuz.
            built.Add(PutF("KM_piece_CiderBarrel", new Vector3(-3f, FloorTop, 0f), 0f));
            built.Add(PutF("KM_piece_CherryTable", new Vector3(0f, FloorTop, 0f), 0f));
            built.Add(PutF("KM_piece_PlumBench", new Vector3(0f, FloorTop, 1.3f), 0f));
            // The Rowan wall stands at x = 3.5, and the cross sits 0.17 in front of it at the same
            // x. The close photo below aims at that point.
            built.Add(PutF(OrchardBuild.Id(Orchard.Wood("Rowan"), "Wall"), new Vector3(3.5f, 1f, 0f), 0f));
            built.Add(PutF("KM_piece_RowanCross", new Vector3(3.5f, 1.5f, 0.17f), 0f));
            yield return new WaitForSeconds(1.2f);
            PhotoF("obstholz_halle", new Vector3(0.5f, 2.2f, 6f), new Vector3(0.5f, 0.7f, 0f), 55f);
            PhotoF("obstholz_roennkors", new Vector3(3.9f, 1.6f, 1.5f), new Vector3(3.5f, 1.45f, 0.17f), 40f);
            Remove(built);
            built.Clear();
            yield return new WaitForSeconds(0.4f);

            // Ein kleines Haus je Holzart: Wände, Dach, Giebel, Steg, Truhe und Kiste.
            foreach (OrchardWood wood in Orchard.Woods)
            {
                string Id(string key) => OrchardBuild.Id(wood, key);

                // Two wall and roof columns at x = -1 and 1 make the long sides at z = ±3 and the
                // roof halves.
                foreach (float x in new[] { -1f, 1f })
                {
                    built.Add(PutF(Id("Wall"), new Vector3(x, 1f, 3f), 0f));
                    built.Add(PutF(Id("Wall"), new Vector3(x, 1f, -3f), 0f));
                    built.Add(PutF(Id("Shingle26"), new Vector3(x, 2f, 2f), 0f));
                    built.Add(PutF(Id("Shingle26"), new Vector3(x, 2f, -2f), 180f));
                    built.Add(PutF(Id("ShingleTop26"), new Vector3(x, 3f, 0f), 0f));
                }
                // The gable ends at x = ±2 use walls turned 90 degrees. The two gable pieces face
                // opposite ways (90 and 270), and a half wall and top piece close the middle.
                foreach (float x in new[] { -2f, 2f })
                {
                    foreach (float wz in new[] { -2f, 0f, 2f })
                        built.Add(PutF(Id("Wall"), new Vector3(x, 1f, wz), 90f));
                    built.Add(PutF(Id("Gable26"), new Vector3(x, 2f, 2f), 90f));
                    built.Add(PutF(Id("Gable26"), new Vector3(x, 2f, -2f), 270f));
                    built.Add(PutF(Id("HalfWall"), new Vector3(x, 2.5f, 0f), 90f));
                    built.Add(PutF(Id("GableTop26"), new Vector3(x, 3f, 0f), 90f));
                }
                built.Add(PutF(Id("Jetty"), new Vector3(5f, 0.15f, 1f), 0f));
                // Truhe und Kiste in der Ecke; eine eigene Kiste nur für die Hölzer des ersten Lagers.
                built.Add(PutF(Id("Coffer"), new Vector3(4.5f, FloorTop, -2f), 0f));
                // Woods that go into the first store get their own chest. Every other wood gets
                // the generic chest prefab, so each house has a second container.
                string store = OrchardBuild.Stores[0].In.Contains(wood) ? Id("Chest") : "KM_piece_Bondkista";
                built.Add(PutF(store, new Vector3(6f, FloorTop, -2f), 0f));
                yield return new WaitForSeconds(1.2f);
                string lower = wood.Key.ToLowerInvariant();
                PhotoF("obstholz_haus_" + lower,
                    new Vector3(8f, 4.5f, 9f), new Vector3(1f, 1.8f, 0f), 60f);
                // Besides the house view, takes a closer shot aimed at the roof ridge side at
                // height 2.6.
                PhotoF("obstholz_dach_" + lower + "_nah",
                    new Vector3(3.5f, 4.2f, 5f), new Vector3(0f, 2.6f, 1.5f), 50f);
                Remove(built);
                built.Clear();
                yield return new WaitForSeconds(0.4f);
            }
        }
    }
}
