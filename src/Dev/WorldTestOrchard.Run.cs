/*
 * Runs an in-game test of the orchard wood content as a coroutine. It saves the environment debug
 * settings, god mode and start position, then fixes the weather and time of day and records every
 * exception logged meanwhile. Synchronous checks run through Step; staged scenes and photos run as
 * nested coroutines, chosen by WorldTest.Wanted filters. ChooseSite runs before the shared deck
 * position and FloorTop height are used. The finally block restores the saved state when the
 * iterator ends or is disposed. ShapePhotos builds a timber facade for each wood in turn,
 * photographs it and removes it before the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    internal static partial class WorldTestOrchard
    {
        internal static IEnumerator Run(Player player)
        {
            EnvMan env = EnvMan.instance;
            bool oldDebugTimeOfDay = env.m_debugTimeOfDay;
            float oldDebugTime = env.m_debugTime;
            string oldDebugEnv = env.m_debugEnv;
            var errors = new List<string>();
            Vector3 start = player.transform.position;
            bool wasGod = player.InGodMode();

            // Math.Max of the two constants is 27120, so the net clock is only ever moved forward
            // to at least 27120 seconds, never back.
            double minTime = Math.Max(12720d, 27120d);
            if (ZNet.instance && ZNet.instance.GetTimeSeconds() < minTime)
                ZNet.instance.SetNetTime(minTime);

            // Only LogType.Exception entries are collected; errors and warnings logged by Debug do
            // not fail the test.
            Application.LogCallback onLog = (condition, stackTrace, type) =>
            {
                if (type == LogType.Exception)
                    errors.Add(condition);
            };
            // Subscribed before the try so the finally block always has a handler to remove.
            Application.logMessageReceived += onLog;
            try
            {
                // Weather and time stay fixed at these values for every phase, so lighting does
                // not change between photos.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.m_debugEnv = "Clear";
                player.SetGodMode(true);

                // "Obstholz" or "Orchard" selects the full run; "Fällen" alone turns on only the
                // felling parts.
                bool all = WorldTest.Wanted(new[] { "Obstholz", "Orchard" });
                bool felling = all || WorldTest.Wanted(new[] { "Fällen" });

                // Skipped when all is true, because the full block below already runs the same
                // check.
                if (felling && !all)
                    Step("Holz und Bäume", CheckWoodAndTrees);
                if (all)
                {
                    Step("Holz und Bäume", CheckWoodAndTrees);
                    Step("Bauteile", CheckPieces);
                    Step("Waffen", CheckWeapons);
                    Step("Alte Obstbäume", CheckGiants);
                    Step("Früchte im Wind", CheckFruitWind);
                }
                if (all || WorldTest.Wanted(new[] { "Feuer" }))
                    Step("Buntglas und Feuer", CheckGlassAndFire);

                ChooseSite(player);
                // The player is moved to the site and given six seconds before anything within 24
                // units of the deck is cleared.
                Move(player, deck + Vector3.up * 1.5f);
                yield return new WaitForSeconds(6f);

                WorldTest.Clear(deck, 24f);
                yield return new WaitForSeconds(0.5f);

                LayDeck(player);
                // The inventory is emptied so later phases start without tools; the explicit
                // unequips after the wait cover hands that still hold an item.
                player.UnequipAllItems();
                player.GetInventory().RemoveAll();
                yield return new WaitForSeconds(1.5f);

                player.UnequipItem(player.GetRightItem(), false);
                player.UnequipItem(player.GetLeftItem(), false);
                yield return null;

                if (felling)
                {
                    yield return Chopping(player);
                    yield return FellingPhotos(player);
                }

                if (all || WorldTest.Wanted(new[] { "Altbäume" }))
                    yield return Lifespan(player);

                if (all)
                {
                    StageFree("vor den Treppen");
                    yield return new WaitForSeconds(0.3f);
                    yield return CheckWays(player);

                    StageFree("vor Portal und Bogen");
                    yield return new WaitForSeconds(0.3f);
                    yield return CheckOpenings(player);

                    StageFree("vor den Fotos");
                    yield return new WaitForSeconds(0.3f);
                    yield return BuildingPhotos(player);
                    yield return GiantPhotos(player);

                    Step("Torfdach und Teppiche", CheckDyed);
                }

                if (all || WorldTest.Wanted(new[] { "Feuer" }))
                    yield return GlassFirePhotos(player, all);

                if (all)
                {
                    yield return ShapePhotos(player);
                    yield return CheckMenu(player);
                    yield return CheckMysteries(player);
                    Step("Übersicht", CheckReport);
                }

                // The failure message counts every exception but quotes at most three distinct
                // texts joined by " | ".
                if (errors.Count == 0)
                    WorldTest.Ok("Obstholz: keine Ausnahme aus Obstholz oder Verborgenem während des Tests");
                else
                    WorldTest.Fail(string.Format("Obstholz: {0} Ausnahmen, z. B. {1}", errors.Count, string.Join(" | ", errors.Distinct().Take(3))));
            }
            finally
            {
                // The handler is removed first so exceptions thrown during cleanup are not
                // recorded; CleanUp runs before the player is moved back 0.3 units above the
                // start.
                Application.logMessageReceived -= onLog;
                player.SetGodMode(wasGod);
                env.m_debugTimeOfDay = oldDebugTimeOfDay;
                env.m_debugTime = oldDebugTime;
                env.m_debugEnv = oldDebugEnv;
                player.m_autoRun = false;
                player.m_moveDir = Vector3.zero;
                CleanUp();
                Move(player, start + Vector3.up * 0.3f);
            }
        }

        private static IEnumerator ShapePhotos(Player player)
        {
            FaceTheSun();
            Park(player);

            foreach (OrchardWood wood in Orchard.Woods)
            {
                string Piece(string shape) => OrchardBuild.Id(wood, shape);

                var built = new List<GameObject>();
                string[] bays = { "HalfTimber", "Portal", "Lattice2", "WallCarved" };
                // Four bays sit at x = -3, -1, 1, 3, each capped by a carved beam at height 2.11.
                for (int i = 0; i < bays.Length; i++)
                {
                    built.Add(PutF(Piece(bays[i]), new Vector3(-3f + i * 2f, 1f, -3f), 0f));
                    built.Add(PutF(Piece("BeamCarved"), new Vector3(-3f + i * 2f, 2.11f, -3f), 0f));
                }
                // The inclusive bound places five poles at x = -4, -2, 0, 2, 4, one on each side
                // of every bay.
                for (int i = 0; i <= bays.Length; i++)
                    built.Add(PutF(Piece("PoleCarved"), new Vector3(-4f + i * 2f, 1f, -3f), 0f));

                built.Add(PutF(Piece("Railing"), new Vector3(-3f, 2.72f, -3f), 0f));
                built.Add(PutF(Piece("Lattice1"), new Vector3(2.5f, 2.72f, -3f), 0f));
                built.Add(PutF(Piece("Lattice1"), new Vector3(3.5f, 2.72f, -3f), 0f));
                built.Add(PutF(Piece("Vindskier"), new Vector3(0f, 3.55f, -3f), 0f));
                built.Add(PutF(Piece("Finial"), new Vector3(0f, 3.75f, -2.95f), 0f));

                built.Add(PutF(Piece("Pole1"), new Vector3(-6f, 0.5f, 1f), 0f));
                built.Add(PutF(Piece("Pole1"), new Vector3(-4f, 0.5f, 1f), 0f));
                built.Add(PutF(Piece("Arch"), new Vector3(-5f, 1f, 1f), 0f));

                built.Add(PutF(Piece("PoleCarved"), new Vector3(3f, 1f, 1f), 0f));
                built.Add(PutF(Piece("PoleCarved"), new Vector3(5f, 1f, 1f), 0f));
                built.Add(PutF(Piece("BeamCarved"), new Vector3(4f, 2.11f, 1f), 0f));
                built.Add(PutF(Piece("KneeBrace"), new Vector3(4.5f, 1.5f, 1f), 0f));
                // The second brace is turned 180 degrees so the pair mirrors around the beam
                // centre at x = 4 (3.5 and 4.5).
                built.Add(PutF(Piece("KneeBrace"), new Vector3(3.5f, 1.5f, 1f), 180f));
                built.Add(PutF(Piece("Bracket"), new Vector3(5f, 1.6f, 1.15f), 0f));

                built.Add(PutF(Piece("BenchEnd"), new Vector3(-0.9f, FloorTop, 1.4f), 0f));
                built.Add(PutF(Piece("BenchEnd"), new Vector3(0.9f, FloorTop, 1.4f), 0f));
                built.Add(PutF(Piece("Beam2"), new Vector3(0f, 0.347f, 1.4f), 0f));
                // The wait gives the placed pieces time to settle before the camera shots.
                yield return new WaitForSeconds(1.6f);

                // The lowercased wood key names four photos per wood: front, angled, close and
                // wall.
                string key = wood.Key.ToLowerInvariant();
                PhotoF("obstholz_formen_" + key, new Vector3(0f, 3f, 9f), new Vector3(0f, 1.9f, -1.5f), 62f);
                PhotoF("obstholz_formen_" + key + "_schraeg", new Vector3(-9f, 3.6f, 6.5f), new Vector3(-0.5f, 1.6f, -1.5f), 55f);
                PhotoF("obstholz_formen_" + key + "_nah", new Vector3(-1f, 1.8f, 1.2f), new Vector3(-2.2f, 1.5f, -3f), 60f);
                PhotoF("obstholz_formen_" + key + "_wand", new Vector3(3.4f, 1.5f, -1.2f), new Vector3(3f, 1.3f, -3f), 50f);
                // The facade is removed before the next wood is built at the same positions, so no
                // pieces overlap in the next set of photos.
                Remove(built);
                yield return new WaitForSeconds(0.4f);
            }
        }
    }
}
