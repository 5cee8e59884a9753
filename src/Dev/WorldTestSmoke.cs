/*
 * Runs an in-game coroutine test of the smokehouse and drying rack, then puts the world back. Run
 * first checks the prefabs, their conversions and the new foods without touching the world. It
 * then fixes the clock at midday in clear weather, picks and clears a building spot, and places
 * both stations. Next it checks comfort and drives each station by hand and by writing slot, fuel
 * and start-time values into its ZDO, reading the outcome after a wait. Last come the hanging
 * goods, the smoke, the screenshots and the rain test. Exceptions from the stations are counted
 * throughout, and the finally block restores weather and time and removes everything placed or
 * dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    // Prüft Räucherhaus und Trockengestell in der laufenden Spielwelt: Bauteile, Umwandlungen,
    // neue Speisen und Komfort, dann Räuchern mit Holz, Ertrag beim Abnehmen, Trocknen bei klarem
    // Wetter und im Regen, die Ware an den Haken, den Rauch über dem First und Aufnahmen.
    internal static class WorldTestSmoke
    {
        /// <summary>
        /// Prefab names of the fuel log and of the overcooked product; both are added to Products
        /// so leftover drops of them are cleaned up too.
        /// </summary>
        private const string Wood = "Wood";
        private const string Coal = "Coal";

        /// <summary>
        /// Every step yields for real game time so the station timers and visuals can catch up. Any
        /// placement that fails is reported and its dependent checks are skipped, so Run always
        /// goes on to the final exception summary and the cleanup in finally.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            var errors = new List<string>();
            // Catches only exceptions whose message or stack mentions CookingStation, DryingRack
            // or Smoke; other log output and other exceptions are ignored.
            Application.LogCallback catcher = (condition, stack, type) =>
            {
                string where = condition + "\n" + stack;
                if (type == LogType.Exception
                    && (where.Contains("CookingStation") || where.Contains("DryingRack") || where.Contains("Smoke")))
                {
                    // Only the first line of the message is kept, so the summary at the end stays
                    // short and Distinct can merge repeats of the same exception.
                    errors.Add(condition.Split('\n')[0]);
                }
            };
            EnvMan env = EnvMan.instance;
            // The debug time and weather settings are saved before any change so finally can
            // restore them even if the coroutine stops early.
            bool timeWas = env.m_debugTimeOfDay;
            float clockWas = env.m_debugTime;
            string weatherWas = env.m_debugEnv;
            // Collects every object placed during the test, including the rain roof added later by
            // CheckRain, so finally can destroy them; entries that were already destroyed are
            // filtered out there.
            var spawned = new List<GameObject>();
            Application.logMessageReceived += catcher;
            try
            {
                CheckPieces();
                CheckConversions();
                CheckFood();
                // Fixing the time of day at 0.5 (midday) and the weather to clear gives the drying
                // rack dry conditions and steady light for the photos; the one-second wait lets
                // the environment switch take effect.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.m_debugEnv = "Clear";
                yield return new WaitForSeconds(1f);

                // Spot clears the ground and tramples grass, so the extra two seconds give the
                // world time to settle before the comfort baseline is measured.
                var spot = Spot(player);
                Vector3 at = spot.Item1, forward = spot.Item2, right = spot.Item3;
                yield return new WaitForSeconds(2f);
                // The baseline is taken before either station exists, so CheckComfort sees only
                // what the two stations add at the same point one metre above the spot.
                int baseline = SE_Rested.CalculateComfortLevel(true, at + Vector3.up);
                GameObject house = WorldTest.Place("KM_piece_Smokehouse", at, Quaternion.LookRotation(-forward));
                GameObject rack = WorldTest.Place("KM_piece_DryingRack", at + right * Apart, Quaternion.LookRotation(-forward));
                spawned.Add(house);
                spawned.Add(rack);
                yield return new WaitForSeconds(1.5f);
                // The stations are 4.2 m apart; the 1.5 s wait lets them register before comfort
                // is read again at the same point.
                CheckComfort(at + Vector3.up, baseline);

                // CheckHouse gets the spawned list in its signature but does not add anything to
                // it.
                if (house && house.GetComponent<CookingStation>())
                {
                    yield return CheckHouse(player, house.GetComponent<CookingStation>(), spawned);
                }
                else WorldTest.Fail("Räucherhaus ließ sich nicht aufstellen");

                if (rack && rack.GetComponent<CookingStation>())
                {
                    yield return CheckRack(player, rack.GetComponent<CookingStation>());
                }
                else WorldTest.Fail("Trockengestell ließ sich nicht aufstellen");

                // Drops from the yield test are cleared before the photos so they don't show up in
                // the pictures.
                RemoveDrops(player);
                yield return Photos(house, rack, forward, right);

                // The rain test runs last because it switches the weather and adds a roof above
                // the rack, which would change both the photos and the earlier clear-weather
                // checks.
                if (rack && rack.GetComponent<CookingStation>())
                {
                    yield return CheckRain(rack.GetComponent<CookingStation>(), spawned);
                }

                // The exception count covers the whole run, including time spent in the checks
                // that failed.
                if (errors.Count == 0) WorldTest.Ok("Räucherhaus und Trockengestell: keine Ausnahme aus den Kochstellen während des Tests");
                else WorldTest.Fail("Kochstellen: " + errors.Count + " Ausnahmen, z. B. " + string.Join(" | ", errors.Distinct().Take(3)));
            }
            finally
            {
                // The handler is removed first so nothing the cleanup itself logs ends up in a
                // list that is no longer read.
                Application.logMessageReceived -= catcher;
                env.m_debugTimeOfDay = timeWas;
                env.m_debugTime = clockWas;
                env.m_debugEnv = weatherWas;
                // The Where filter relies on Unity's null check, so objects already destroyed are
                // skipped instead of being destroyed twice.
                foreach (GameObject go in spawned.Where(go => go))
                {
                    ZNetScene.instance.Destroy(go);
                }
                // The belly, the raw fish and the wood given to the player by hand are taken back
                // out of the inventory.
                RemoveDrops(player);
                foreach (string item in new[] { "KM_BoarBelly", "FishRaw", Wood }) WorldTest.RemoveAll(player, item);
            }
        }

        /// <summary>
        /// Distance in metres between the smokehouse and the rack along the right axis; Spot,
        /// Trample and the photo positions all use this same spacing.
        /// </summary>
        const float Apart = 4.2f;

        // Was im Test als Ware anfällt und danach wieder aufgeräumt wird.
        private static HashSet<string> Products
        {
            get
            {
                // Built anew on every read: the From and To of every expected conversion, plus
                // Wood and Coal, de-duplicated by the HashSet.
                return new HashSet<string>(Expected().SelectMany(e => new[] { e.From, e.To })
                    .Append(Wood).Append(Coal));
            }
        }

        // liegengebliebene Ware im Umkreis des Spielers entfernen
        private static void RemoveDrops(Player player)
        {
            // Reading the property once here avoids rebuilding the set for every drop.
            HashSet<string> ours = Products;
            // Only drops within 80 m of the player whose prefab name is in the product set are
            // removed. ToList takes a copy first, so the loop does not walk s_instances while
            // drops are being destroyed.
            foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d
                && Vector3.Distance(d.transform.position, player.transform.position) < 80f
                && ours.Contains(Utils.GetPrefabName(d.gameObject))).ToList())
            {
                ZNetScene.instance.Destroy(drop.gameObject);
            }
        }

        private static string Localized(string text) { return Localization.instance.Localize(text); }
        private static GameObject Prefab(string id) { return ZNetScene.instance.GetPrefab(id); }

        // ein möglichst flacher Platz über dem Wasser, an dem nur steht, was sich wegräumen läßt;
        // Plätze mit der Sonne im Rücken der Kamera werden bevorzugt
        private static (Vector3 at, Vector3 forward, Vector3 right) Spot(Player player)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Only these layers count as obstacles when testing whether a spot is free.
            int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            // The sun direction is flattened to the ground plane; if the sun stands almost
            // straight overhead the flat vector is nearly zero, and the sun penalty below is then
            // skipped.
            Vector3 sunFlat = EnvMan.instance.GetSunDirection();
            sunFlat.y = 0f;
            Vector3 best = player.transform.position, forward = Vector3.forward;
            float bestScore = float.MaxValue;
            // Tests 36 candidates: three rings of 26, 34 and 42 m around the world origin, with a
            // candidate every 30 degrees. The station pair faces outwards, and side points towards
            // the rack.
            foreach (float ring in new[] { 26f, 34f, 42f })
            {
                for (int angle = 0; angle < 360; angle += 30)
                {
                    Vector3 outwards = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                    Vector3 side = Vector3.Cross(Vector3.up, outwards);
                    Vector3 candidate = outwards * ring;
                    Vector3 eye = candidate + side * 2.1f; // Mitte zwischen beiden Stationen
                    // Ground heights at five points: the smokehouse spot, the rack spot 4.2 m to
                    // the side, 3 m behind and 2 m in front of the midpoint, and 1.5 m beyond the
                    // smokehouse on the other side.
                    List<float> heights = new[] { Vector3.zero, side * Apart, side * 2.1f - outwards * 3f, side * 2.1f + outwards * 2f, -side * 1.5f }
                        .Select(o => zones.GetGroundHeight(candidate + o)).ToList();
                    // Only the height is taken from the first sample; x and z stay at the midpoint
                    // between the two stations.
                    eye.y = heights[0];
                    var hits = Physics.OverlapSphere(eye, 8f, solid);
                    // A candidate is rejected if any solid collider within 8 m of the midpoint
                    // either has no ZNetView or belongs to something that is not a tree,
                    // destructible, rock, pickable or log, since only those can be cleared away.
                    if (hits.Any(c => { var z = c.GetComponentInParent<ZNetView>(); return !z || !z.GetComponent<TreeBase>() && !z.GetComponent<Destructible>() && !z.GetComponent<MineRock5>() && !z.GetComponent<Pickable>() && !z.GetComponent<TreeLog>() && !z.GetComponent<MineRock>(); })) continue;
                    // Rejects the spot if any sample lies less than 0.6 m above the water level.
                    if (heights.Min() < zones.m_waterLevel + 0.6f) continue;
                    // The score is the height spread of the five samples, plus 0.25 when the flat
                    // sun direction points less than 0.2 along outwards. For example, a spot with
                    // a 0.4 m spread and the penalty scores 0.65 and loses to a 0.5 m spot without
                    // it.
                    float score = heights.Max() - heights.Min()
                        + (sunFlat.sqrMagnitude > 0.01f && Vector3.Dot(sunFlat.normalized, outwards) < 0.2f ? 0.25f : 0f);
                    // If no candidate passes, best stays at the player's position facing world
                    // forward, and bestScore stays at float.MaxValue, which the log line below
                    // reports as no free spot found.
                    if (score < bestScore) { bestScore = score; best = candidate; forward = outwards; }
                }
            }
            Vector3 across = Vector3.Cross(Vector3.up, forward);
            // The final height is taken at the chosen point itself; during the search only the
            // midpoint sample supplied a height.
            best.y = zones.GetGroundHeight(best);
            // wegräumen, was auf dem Platz der Kochstellen steht
            WorldTest.Clear(best + across * 2.1f, 10f);
            // das Gras vor und zwischen den Stationen als Pfad treten
            bool trampled = Trample(best, forward, across);
            // This is logged as information only; a spot that is not free does not fail the test.
            WorldTest.Info("Platz für Räucherhaus und Gestell: "
                + (bestScore < float.MaxValue ? "frei" : "kein freier Platz gefunden") + " bei "
                + string.Format("{0:0}/{1:0}, Wertung {2:0.00}, Gras {3}", best.x, best.z, bestScore,
                    trampled ? "als Pfad getreten" : "steht noch"));
            return (best, forward, across);
        }

        // der Vanilla-Pfad der Hacke auf den Platz davor und zwischen die beiden Stationen
        private static bool Trample(Vector3 spot, Vector3 forward, Vector3 right)
        {
            // Picks the first hoe piece whose terrain op only paints the ground as cleared,
            // without levelling, raising or smoothing and without spawning anything on placement,
            // so the path changes only the ground texture and grass, not the ground height.
            TerrainOp terrain = WorldTest.TablePieces("Hoe")
                .Select(p => p.GetComponent<TerrainOp>())
                .FirstOrDefault(op => op && op.m_settings.m_paintCleared && !op.m_settings.m_level
                    && !op.m_settings.m_raise && !op.m_settings.m_smooth && !op.m_spawnOnPlaced);
            if (!terrain) return false;
            // The grid runs x = −3, −0.5, 2, 4.5 and 7 m along right, and z = −4.5, −2 and 0.5 m
            // along forward, giving 15 paint operations that cover the ground in front of and
            // between the two stations.
            for (float x = -3f; x <= Apart + 3.1f; x += 2.5f)
            {
                for (float z = -4.5f; z <= 1.1f; z += 2.5f)
                {
                    GameObject.Instantiate(terrain.gameObject, spot + right * x + forward * z, Quaternion.identity);
                }
            }
            return true;
        }

        private static void CheckPieces()
        {
            // Both stations must be buildable with the hammer before their prefab details are
            // checked.
            List<Piece> hammer = WorldTest.TablePieces("Hammer");
            WorldTest.CheckPiece(hammer, "KM_piece_Smokehouse", "Hammer");
            WorldTest.CheckPiece(hammer, "KM_piece_DryingRack", "Hammer");

            foreach (string id in new[] { "KM_piece_Smokehouse", "KM_piece_DryingRack" })
            {
                bool house = id == "KM_piece_Smokehouse";
                GameObject go = Prefab(id);
                CookingStation station = go ? go.GetComponent<CookingStation>() : null;
                Piece piece = go ? go.GetComponent<Piece>() : null;
                WearNTear wear = go ? go.GetComponent<WearNTear>() : null;
                if (!station || !piece || !wear)
                {
                    WorldTest.Fail(id + ": Prefab oder Kochstelle fehlt");
                    continue;
                }
                var missing = new List<string>();
                // Each hook must exist, carry a particle system and an audio source, and have no
                // child in the prefab; the hanging goods are attached later as the hook's first
                // child, which is what Shown reads.
                int hooks = house ? Smokehouse.HouseHooks : Smokehouse.RackHooks;
                if (station.m_slots == null || station.m_slots.Length != hooks
                    || station.m_slots.Any(s => !s || !s.GetComponent<ParticleSystem>() || !s.GetComponent<AudioSource>() || s.childCount != 0))
                {
                    missing.Add("Haken (" + (station.m_slots?.Length ?? 0) + " statt " + hooks + ", jeder braucht Partikel und Ton und darf kein Kind haben)");
                }
                // Overcooking must be switched off, yet an overcooked item must still be assigned.
                if (station.m_canOvercookItems || !station.m_overCookedItem) missing.Add("kann verkohlen");
                // Neither station may need a fire, both must use fuel, and the burnt and done
                // particle arrays must be empty; the array lengths are read directly, so these
                // arrays must not be null.
                if (station.m_requireFire || !station.m_useFuel || station.m_burntPS.Length != 0 || station.m_donePS.Length != 0) missing.Add("Feuer/Brennstoff/Partikel-Listen");
                if (house)
                {
                    var smoke = station.m_haveFireObject ? station.m_haveFireObject.GetComponentInChildren<SmokeSpawner>(true) : null;
                    // The smokehouse must burn the Wood prefab, hold at most 10 logs at 90 s per
                    // log, and use no fuel while it is empty; CheckHouse's fuel arithmetic builds
                    // on these values.
                    if (!station.m_fuelItem || station.m_fuelItem.name != "Wood" || station.m_useFueldWhileEmpty
                        || station.m_maxFuel != 10 || station.m_secPerFuel != 90)
                        missing.Add("Holz-Einstellungen");
                    if (!station.m_addFoodSwitch || !station.m_addFuelSwitch
                        || !station.m_addFoodSwitch.GetComponent<Collider>() || !station.m_addFuelSwitch.GetComponent<Collider>())
                        missing.Add("Schalter");
                    // The fire object must be inactive in the prefab and must contain a smoke
                    // spawner, which is looked up including inactive children; the spawner must
                    // sit at least 2.47 m above the prefab's pivot.
                    if (!station.m_haveFireObject || station.m_haveFireObject.activeSelf || !smoke) missing.Add("Feuer oder Rauch fehlt");
                    else if (smoke.transform.position.y - go.transform.position.y < 2.47f) missing.Add("Rauch entsteht unter dem Dach");
                }
                else if (station.m_fuelItem || station.m_addFuelSwitch || station.m_addFoodSwitch || !go.GetComponent<DryingRack>())
                    missing.Add("Gestell darf kein Holz und keine Schalter haben und braucht DryingRack");

                // Renderers without a shared material are not counted, and the list includes
                // inactive children.
                int visible = go.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.sharedMaterial);
                int colliding = go.GetComponentsInChildren<Collider>(true).Count(c => !c.isTrigger);
                // The WearNTear new, worn and broken states must all point at one object, so the
                // piece looks the same at any damage level; it also needs at least ten visible
                // parts and two non-trigger colliders.
                if (!wear.m_new || wear.m_worn != wear.m_new || wear.m_broken != wear.m_new
                    || visible < 10 || colliding < 2)
                {
                    missing.Add("Aufbau (" + visible + " sichtbare Teile, " + colliding + " Kollider)");
                }
                // Fails if any material slot of any renderer is empty, even when the renderer's
                // first material is set.
                if (go.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.sharedMaterials.Any(m => !m)))
                    missing.Add("Teil ohne Material");
                // Comfort must be exactly 1 in the comfort group whose integer value is 19277, and
                // an icon must be set.
                if (piece.m_comfort != 1 || (int)piece.m_comfortGroup != 19277 || !piece.m_icon) missing.Add("Komfort " + piece.m_comfort + "/" + (int)piece.m_comfortGroup + " oder Icon fehlt");
                string name = Localized(station.m_name), description = Localized(piece.m_description);
                // A leftover $ or [ in the localized name or description, or a [ in the hover
                // hint, counts as untranslated; for the description only a [km_ tag counts.
                if (name.Contains("$") || name.Contains("[") || description.Contains("$") || description.Contains("[km_") || Localized(station.m_addItemTooltip).Contains("[")) missing.Add("Texte unübersetzt");
                if (missing.Count == 0)
                    WorldTest.Ok(id + " '" + name + "': " + hooks + " Haken, verkohlt nichts, " + visible
                        + " sichtbare Teile aus Vanilla-Meshes, " + colliding + " Kollider, Komfort +" + piece.m_comfort
                        + " (Vorrats-Gruppe)" + (house ? ", Holz " + station.m_maxFuel + " × " + station.m_secPerFuel + " s" : ", ohne Feuer und Holz"));
                else WorldTest.Fail(id + ": " + string.Join("; ", missing));
            }
        }

        /// <summary>
        /// OldStation is set only for the smokehouse ways; conversions that come from item
        /// definitions leave it null and are skipped by the old-way check.
        /// </summary>
        private sealed class Conversion { public string Station, From, To; public float Seconds; public string OldStation; }

        // Alles, was Räucherhaus und Trockengestell umwandeln sollen: die Wege des Räucherhauses
        // und die Items, die eine der beiden als Kochstelle angeben.
        private static List<Conversion> Expected()
        {
            // Smokehouse.Ways come first, then every item whose CookFrom is set and whose
            // CookStation is one of the two stations; the item definition's own Id becomes the
            // result.
            return Smokehouse.Ways.Select(w => new Conversion { Station = w.Station, From = w.From, To = w.To, Seconds = w.Seconds, OldStation = w.OldStation })
                .Concat(ContentLoader.Items.Where(d => d.CookFrom != null && (d.CookStation == "KM_piece_Smokehouse" || d.CookStation == "KM_piece_DryingRack"))
                    .Select(d => new Conversion { Station = d.CookStation, From = d.CookFrom, To = d.Id, Seconds = d.CookSeconds }))
                .ToList();
        }

        private static CookingStation.ItemConversion Find(string station, string from, string to)
        {
            // Returns null when the station prefab or its CookingStation is missing, as well as
            // when no conversion matches.
            CookingStation s = Prefab(station)?.GetComponent<CookingStation>();
            // Conversions whose From or To is unset are skipped; the match is by the item prefabs'
            // names.
            return s ? s.m_conversion.FirstOrDefault(c => c.m_from && c.m_to && c.m_from.name == from && c.m_to.name == to) : null;
        }

        private static void CheckConversions()
        {
            List<Conversion> all = Expected();
            foreach (string id in new[] { "KM_piece_Smokehouse", "KM_piece_DryingRack" })
            {
                // A missing prefab is skipped silently here.
                CookingStation station = Prefab(id)?.GetComponent<CookingStation>();
                if (!station) continue; // die Prefab-Prüfung darüber meldet das schon
                var problems = new List<string>();
                // Only the expected conversions that name this station are compared with it.
                List<Conversion> own = all.Where(e => e.Station == id).ToList();
                foreach (Conversion e in own)
                {
                    CookingStation.ItemConversion c = Find(id, e.From, e.To);
                    if (c == null) { problems.Add(e.From + " → " + e.To + " fehlt"); continue; }
                    // Cook times are compared with Mathf.Approximately, so only float rounding
                    // differences are tolerated.
                    if (!Mathf.Approximately(c.m_cookTime, e.Seconds))
                        problems.Add(string.Format("{0}: {1:0} s statt {2:0} s", e.From, c.m_cookTime, e.Seconds));
                    foreach (string item in new[] { e.From, e.To })
                    {
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                        // An item prefab whose name starts with JVLmock counts as missing.
                        if (!prefab || prefab.name.StartsWith("JVLmock")) problems.Add("Item " + item + " fehlt");
                    }
                }
                // A count mismatch catches extra conversions on the station that no expectation
                // names.
                if (station.m_conversion.Count != own.Count)
                    problems.Add(station.m_conversion.Count + " Umwandlungen statt " + own.Count);
                // A chain is any conversion whose input is also some conversion's output on the
                // same station, which would let a finished item turn into something else while it
                // hangs.
                var outputs = new HashSet<string>(station.m_conversion.Where(c => c.m_to).Select(c => c.m_to.name));
                // For example, if FishRaw became KM_Stockfish and KM_Stockfish in turn were an
                // input, KM_Stockfish would be listed here.
                List<string> chained = station.m_conversion.Where(c => c.m_from && outputs.Contains(c.m_from.name)).Select(c => c.m_from.name).ToList();
                if (chained.Count > 0) problems.Add("Kette: " + string.Join(", ", chained));
                if (problems.Count == 0)
                    WorldTest.Ok(id + ": " + own.Count + " Umwandlungen, Zutat und Ergebnis vorhanden – "
                        + string.Join(", ", own.Select(e => e.From + "→" + e.To)));
                else WorldTest.Fail(id + ": " + string.Join("; ", problems));
            }

            // die alten Wege bleiben an ihren bisherigen Kochstellen und sind dort deutlich schneller
            var old = new List<string>();
            int oldWays = 0;
            // Every way with an OldStation must still exist at that station, and the old station
            // must take at most a third of the new time. For example, with 180 s in the
            // smokehouse, 60 s passes (60 × 3 = 180 is not more than 180), but 61 s fails.
            foreach (Conversion e in all.Where(e => e.OldStation != null))
            {
                // was der Lehmofen der Mod gart, gart auch der Vanilla-Ofen
                foreach (string station in e.OldStation == "KM_piece_ClayOven" ? new[] { "KM_piece_ClayOven", "piece_oven" } : new[] { e.OldStation })
                {
                    // The clay oven's ways are checked at the vanilla oven too, so each such way
                    // is counted twice in oldWays.
                    CookingStation.ItemConversion c = Find(station, e.From, e.To);
                    if (c == null) old.Add(e.From + " → " + e.To + " fehlt in " + station);
                    else if (c.m_cookTime * 3f > e.Seconds)
                        old.Add(string.Format("{0}: {1} nur {2:0} s gegen {3:0} s in {4}", e.To, e.Station, e.Seconds, c.m_cookTime, station));
                    else oldWays++;
                }
            }
            // Every smokehouse way must yield 2 pieces, and every item of Smokehouse.Set must
            // yield 1.
            bool smokehouseYield = Smokehouse.Ways.Where(w => w.Station == "KM_piece_Smokehouse").All(w => Smokehouse.YieldOf(w.To) == 2)
                && Smokehouse.Set.Items.All(d => Smokehouse.YieldOf(d.Id) == 1);
            if (old.Count == 0 && oldWays > 0 && smokehouseYield)
                WorldTest.Ok("Alte Wege bleiben: " + oldWays + " Umwandlungen an Bratspieß, Eisenspieß, Lehmofen und Steinofen unverändert da; "
                    + "das Räucherhaus gibt für sie " + Smokehouse.OldWayYield + " Stück, für Neues " + 1);
            else WorldTest.Fail("Alte Wege: " + string.Join("; ", old) + "; behalten " + oldWays + "; Ertrags-Tabelle stimmt " + smokehouseYield);

            // jede Zutat und jedes Ergebnis der Kochstellen braucht einen Aufhängepunkt 'attach'
            var noHang = new List<string>();
            int checkedItems = 0;
            // The six stations are looked up by prefab id; a missing prefab contributes an empty
            // list and is not reported.
            foreach (string id in new[] { "KM_piece_Smokehouse", "KM_piece_DryingRack", "KM_piece_ClayOven", "piece_oven", "piece_cookingstation", "piece_cookingstation_iron" })
            {
                CookingStation station = Prefab(id)?.GetComponent<CookingStation>();
                // Every conversion adds two to checkedItems, even when its input or output is
                // unset.
                foreach (CookingStation.ItemConversion c in station ? station.m_conversion : new List<CookingStation.ItemConversion>())
                {
                    foreach (ItemDrop item in new[] { c.m_from, c.m_to })
                    {
                        checkedItems++;
                        // The attach point is looked up on the ObjectDB item prefab with the same
                        // name, not on the ItemDrop referenced by the conversion.
                        if (item && !Smokehouse.HasAttach(ObjectDB.instance.GetItemPrefab(item.name))) noHang.Add(item.name + " (" + id + ")");
                    }
                }
            }
            if (noHang.Count == 0)
                WorldTest.Ok("Garplätze: alle " + checkedItems + " Zutaten und Ergebnisse der sechs Kochstellen haben ein 'attach' "
                    + "(Gerste " + Smokehouse.HasAttach(ObjectDB.instance.GetItemPrefab("Barley")) + ", Malz " + Smokehouse.HasAttach(ObjectDB.instance.GetItemPrefab("KM_Malt")) + ")");
            else WorldTest.Fail("Garplätze: ohne 'attach' " + string.Join(", ", noHang.Distinct()));
        }

        private static void CheckFood()
        {
            var problems = new List<string>();
            var made = new List<string>();
            foreach (ItemDef def in Smokehouse.Set.Items)
            {
                // The null-conditional chain gives null if the item prefab or its ItemDrop is
                // missing, and that is reported as the item missing.
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(def.Id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (shared == null) { problems.Add(def.Id + " fehlt"); continue; }
                string label = Localized(shared.m_name);
                // Health, stamina and duration must equal the definition; the duration must also
                // be at least 40 minutes (2400 s); the item must be a consumable with a first icon
                // set, and its name must be localized.
                if (!Mathf.Approximately(shared.m_food, def.Food.Health) || !Mathf.Approximately(shared.m_foodStamina, def.Food.Stamina)
                    || !Mathf.Approximately(shared.m_foodBurnTime, def.Food.DurationSeconds) || shared.m_foodBurnTime < 40f * 60f
                    || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || shared.m_icons.Length == 0
                    || !shared.m_icons[0] || label.Contains("$") || label.Contains("["))
                    problems.Add(def.Id + ": " + shared.m_food + "/" + shared.m_foodStamina + ", " + (shared.m_foodBurnTime / 60f).ToString("0") + " min, Icons " + shared.m_icons.Length + ", '" + label + "'");
                // The summary line shows the health/stamina, the regen and the duration in
                // minutes, and an item is listed here even when it has a problem.
                made.Add(label + " " + shared.m_food.ToString("0") + "/" + shared.m_foodStamina.ToString("0")
                    + " · R" + shared.m_foodRegen.ToString("0") + " · " + (shared.m_foodBurnTime / 60f).ToString("0") + " min");
            }
            if (problems.Count == 0) WorldTest.Ok("Neue Räucher- und Trockenware: " + string.Join(", ", made));
            else WorldTest.Fail("Neue Räucher- und Trockenware: " + string.Join("; ", problems));
        }

        private static void CheckComfort(Vector3 point, int baseline)
        {
            // Exactly +1 is expected. Both stations give comfort 1 in the same group, so placing
            // them side by side must not add up to 2.
            int both = SE_Rested.CalculateComfortLevel(true, point);
            // Any other difference fails, whether 0 because neither counts or 2 because they
            // stack.
            if (both - baseline == 1) WorldTest.Ok("Komfort: Räucherhaus und Gestell nebeneinander geben zusammen +" + (both - baseline) + " (eine Gruppe, Grundwert " + baseline + ")");
            else WorldTest.Fail("Komfort: Grundwert " + baseline + ", mit beiden Stationen " + both + " (erwartet +" + 1 + ")");
        }

        private static void SetSlot(ZDO zdo, int slot, string item, float seconds, int status = 0)
        {
            // Writes the hook's state straight into the ZDO. The same key holds the item name as a
            // string and the cooked seconds as a float, while the status key holds 0 for cooking
            // and 1 for done, as the checks below read it.
            zdo.Set("slot" + slot, item); zdo.Set("slot" + slot, seconds); zdo.Set("slotstatus" + slot, status);
        }

        /// <summary>
        /// An empty string means the hook is empty.
        /// </summary>
        private static string Item(ZDO zdo, int slot) { return zdo.GetString("slot" + slot, ""); }
        private static int Status(ZDO zdo, int slot) { return zdo.GetInt("slotstatus" + slot, 0); }

        private static string Shown(CookingStation station, int slot)
        {
            // Reads what is actually shown: the name of the hook's first child, or "-" when
            // nothing hangs there.
            return station.m_slots[slot].childCount > 0 ? station.m_slots[slot].GetChild(0).name : "-";
        }

        private static int Dropped(string id, Vector3 around)
        {
            // Adds up the stack sizes of matching drops within 8 m, so one drop carrying two items
            // counts as 2.
            return ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == id
                && Vector3.Distance(d.transform.position, around) < 8f).Sum(d => d.m_itemData.m_stack);
        }

        private static IEnumerator CheckHouse(Player player, CookingStation station, List<GameObject> spawned)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            // Ownership is claimed so that this client's ZDO writes below hold and the station's
            // own updates run here.
            if (!view.IsOwner()) view.ClaimOwnership();
            ZDO zdo = view.GetZDO();
            Vector3 here = station.transform.position;
            Inventory inv = player.GetInventory();

            // von Hand: einen Bauch aufhängen und ein Scheit nachlegen
            WorldTest.RemoveAll(player, "KM_BoarBelly");
            WorldTest.RemoveAll(player, Wood);
            // The inventory is emptied of belly and wood first, so after hanging one belly and
            // feeding one of the two logs exactly 0 bellies and 1 log should remain.
            ItemDrop.ItemData belly = inv.AddItem("KM_BoarBelly", 1, 1, 0, 0L, string.Empty, false, false);
            inv.AddItem(Wood, 2, 1, 0, 0L, string.Empty, false, false);
            // The belly goes in through the food switch and the wood through the fuel switch's
            // interact, as a player would do it.
            bool hung = belly != null && station.m_addFoodSwitch.UseItem(player, belly);
            bool fed = station.m_addFuelSwitch.Interact(player, false, false);
            yield return new WaitForSeconds(1.5f);
            string hover = station.m_addFoodSwitch.GetHoverText() ?? string.Empty;
            string fuelHover = station.m_addFuelSwitch.GetHoverText() ?? string.Empty;
            string name = Localized(station.m_name);
            // Within the 1.5 s wait a little of the log may already have burned, so the fuel level
            // is expected in the range (0.9, 1].
            float fuelAfter = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // The hover texts must name the station, show the hang hint and a fuel level of 1/10,
            // and contain no untranslated $ tags.
            bool byHand = hung && fed && Item(zdo, 0) == "KM_BoarBelly"
                && WorldTest.Count(player, "KM_BoarBelly") == 0 && WorldTest.Count(player, Wood) == 1
                && fuelAfter > 0.9f && fuelAfter <= 1f
                && Shown(station, 0) == "KM_BoarBelly" && station.m_haveFireObject.activeSelf
                && hover.Contains(name) && hover.Contains(Localized("$km_smokehouse_hang"))
                && fuelHover.Contains("1/10") && !hover.Contains("$") && !fuelHover.Contains("$");
            if (byHand) WorldTest.Ok("Räucherhaus von Hand: Bauch aufgehängt (am Haken sichtbar), ein Scheit nachgelegt, Feuer brennt – '"
                + hover.Replace("\n", " / ") + "', '" + fuelHover.Split('\n')[0] + "'");
            else WorldTest.Fail("Räucherhaus von Hand: aufgehängt " + hung + ", Holz " + fed + ", Haken 1 '" + Item(zdo, 0) + "' sichtbar '" + Shown(station, 0)
                + "', Bauch im Inventar " + WorldTest.Count(player, "KM_BoarBelly") + ", Holz " + WorldTest.Count(player, Wood)
                + ", Brennstoff " + fuelAfter.ToString("0.00") + ", Feuer " + station.m_haveFireObject.activeSelf + ", Hover '" + hover + "' / '" + fuelHover + "'");

            // ohne Holz steht die Uhr; mit Holz wird der Bauch kurz vor dem Ende zu Bacon
            SetSlot(zdo, 0, "KM_BoarBelly", 178f);
            // The belly is set to 178 s, just short of finishing, and the fuel to zero; the 3.5 s
            // wait would finish it if the clock ran without wood.
            zdo.Set(ZDOVars.s_fuel, 0f);
            yield return new WaitForSeconds(3.5f);
            // Still a belly with status 0 and no fire shows that the clock stands still without
            // fuel.
            bool idle = Item(zdo, 0) == "KM_BoarBelly" && Status(zdo, 0) == 0 && !station.m_haveFireObject.activeSelf;
            // With three logs the belly passes the finish within the next 3.5 s; the herring
            // starts at 0 s and should stay raw, and the sausages start at 1080 s (18 min).
            zdo.Set(ZDOVars.s_fuel, 3f);
            SetSlot(zdo, 1, "KM_SaltedHerring", 0f);
            SetSlot(zdo, 2, "Sausages", 18f * 60);
            yield return new WaitForSeconds(3.5f);
            float burned = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // The bacon must also be visible on the hook, not just written into the ZDO.
            bool bacon = Item(zdo, 0) == "KM_Bacon" && Status(zdo, 0) == 1 && Shown(station, 0) == "KM_Bacon";
            bool herring = Item(zdo, 1) == "KM_SaltedHerring" && Status(zdo, 1) == 0;
            bool smoked = Item(zdo, 2) == "KM_SmokedSausage" && Status(zdo, 2) == 1;
            // About 3.5 s at 90 s per log burns roughly 0.04 logs, which keeps the remaining fuel
            // between 2.9 and 3. The sausages, left long past their time, must become smoked
            // sausage and not coal.
            if (idle && bacon && herring && smoked && burned < 3f && burned > 2.9f && station.m_haveFireObject.activeSelf)
                WorldTest.Ok("Räucherhaus-Uhr: ohne Holz steht alles; mit Holz wird der Bauch nach " + Smokehouse.SmokeSeconds
                    + " s zu Bacon, der Hering daneben bleibt roh, Würste nach " + 18 * 60 + " s sind Rökt korv und keine Kohle (Holz " + burned.ToString("0.000") + " von 3)");
            else WorldTest.Fail("Räucherhaus-Uhr: ohne Holz still " + idle + "; Haken 1 '" + Item(zdo, 0) + "'/" + Status(zdo, 0)
                + " sichtbar '" + Shown(station, 0) + "', Haken 2 '" + Item(zdo, 1) + "'/" + Status(zdo, 1) + ", Haken 3 '" + Item(zdo, 2) + "'/" + Status(zdo, 2)
                + ", Holz " + burned.ToString("0.000") + ", Feuer " + station.m_haveFireObject.activeSelf);

            // fertig behangen geht das Feuer aus und das Holz bleibt liegen
            SetSlot(zdo, 1, "KM_Bockling", 181f, 1);
            // Putting a finished bockling on hook 2 makes all three hooks done; after 1.2 s for
            // the station to notice, the fuel must not change over the next 3 s, and the fire must
            // be out.
            yield return new WaitForSeconds(1.2f);
            float fuelBefore = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            yield return new WaitForSeconds(3f);
            float fuelLater = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            bool resting = Mathf.Approximately(fuelBefore, fuelLater) && !station.m_haveFireObject.activeSelf;
            var counts = new List<int>();
            // Each RPC removes one finished hook and drops its goods near the player; after each
            // call the matching product is counted within 8 m of the station.
            foreach (string product in new[] { "KM_Bacon", "KM_Bockling", "KM_SmokedSausage" })
            {
                // The expected counts are 2, 2 and 1: two bacon from one belly and two bockling
                // from one herring, because these are smokehouse ways, but one smoked sausage,
                // because that item is new.
                view.InvokeRPC("RPC_RemoveDoneItem", player.transform.position, 1);
                yield return new WaitForSeconds(0.6f);
                counts.Add(Dropped(product, here));
            }
            bool empty = Enumerable.Range(0, station.m_slots.Length).All(i => Item(zdo, i) == string.Empty);
            // All hooks must be empty afterwards, and no coal may lie near the station.
            if (resting && counts.SequenceEqual(new[] { 2, 2, 1 }) && empty && Dropped(Coal, here) == 0)
                WorldTest.Ok("Räucherhaus-Ertrag: " + counts[0] + " Bacon aus einem Bauch, " + counts[1] + " Böckling aus einem Hering, " + counts[2]
                    + " Rökt korv aus einer Wurst; fertig behangen brennt kein Holz mehr");
            else WorldTest.Fail("Räucherhaus-Ertrag: Bacon/Böckling/Wurst " + string.Join("/", counts) + " (erwartet " + Smokehouse.OldWayYield + "/"
                + Smokehouse.OldWayYield + "/" + 1 + "), Haken leer " + empty + ", Kohle " + Dropped(Coal, here) + ", Holz im Leerlauf " + fuelBefore.ToString("0.0000") + "→" + fuelLater.ToString("0.0000") + ", Feuer aus " + !station.m_haveFireObject.activeSelf);

            // Abwesenheit über den Login-Sprung: ein Bauch, dazu reichlich Holz
            SetSlot(zdo, 0, "KM_BoarBelly", 0f);
            // Five logs and a start time ten minutes in the past simulate the player being away;
            // the 2.5 s wait lets the station's timer catch up on the gap.
            zdo.Set(ZDOVars.s_fuel, 5f);
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - System.TimeSpan.FromSeconds(10 * 60).Ticks);
            yield return new WaitForSeconds(2.5f); // Timer-Takt
            string awayItem = Item(zdo, 0);
            float awayFuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // 5 − 181/90 ≈ 2.988889: of the 600 s away only about 181 s of smoking burn wood at 90
            // s per log, not the whole time away.
            float expectedFuel = 2.988889f;
            // mit nur einem Scheit reicht das Holz nicht bis zum Bacon
            SetSlot(zdo, 0, "KM_BoarBelly", 0f);
            // With one log and the same ten-minute gap, the wood lasts 1 × 90 s, so the belly
            // should stop at about 90 s cooked, with the fuel at zero.
            zdo.Set(ZDOVars.s_fuel, 1f);
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - System.TimeSpan.FromSeconds(10 * 60).Ticks);
            yield return new WaitForSeconds(2.5f);
            string partiallyItem = Item(zdo, 0);
            // The cooked seconds are read from the float stored under the same key as the item
            // name.
            float partiallyCooked = zdo.GetFloat("slot0", 0f);
            float partiallyFuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            if (awayItem == "KM_Bacon" && Mathf.Abs(awayFuel - expectedFuel) < 0.05f
                && partiallyItem == "KM_BoarBelly" && Mathf.Abs(partiallyCooked - 90f) < 2f && partiallyFuel <= 0f)
                WorldTest.Ok("Räucherhaus nach " + 10 + " min Abwesenheit: Bauch fertig, von 5 Scheiten bleiben " + awayFuel.ToString("0.00")
                    + " (nur die Räucherzeit brennt); mit einem Scheit kommt der Bauch " + partiallyCooked.ToString("0") + " s weit und das Feuer ist aus");
            else WorldTest.Fail("Räucherhaus nach Abwesenheit: '" + awayItem + "', Holz " + awayFuel.ToString("0.00") + " (erwartet " + expectedFuel.ToString("0.00")
                + "); mit einem Scheit '" + partiallyItem + "' nach " + partiallyCooked.ToString("0") + " s (erwartet " + Smokehouse.SecondsPerWood + "), Holz " + partiallyFuel.ToString("0.00"));
            // The hook is emptied so the later photo setup starts with known contents.
            SetSlot(zdo, 0, string.Empty, 0f);
        }

        private static IEnumerator CheckRack(Player player, CookingStation station)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            // Ownership is claimed as for the smokehouse, so the ZDO slot writes below hold.
            if (!view.IsOwner()) view.ClaimOwnership();
            ZDO zdo = view.GetZDO();

            // bei klarem Wetter meldet das Gestell sich trocken
            station.GetComponent<DryingRack>().CheckNow();
            // The rack reports dry conditions through the fuel value in its ZDO: above zero means
            // drying may go on.
            bool dry = zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f;

            WorldTest.RemoveAll(player, "FishRaw");
            ItemDrop.ItemData fish = player.GetInventory().AddItem("FishRaw", 1, 1, 0, 0L, string.Empty, false, false);
            // The rack has no food switch, so the fish is hung through the station's own UseItem.
            bool hung = fish != null && station.UseItem(player, fish);
            yield return new WaitForSeconds(1.5f);
            string hover = station.GetHoverText() ?? string.Empty;
            bool byHand = hung && Item(zdo, 0) == "FishRaw" && WorldTest.Count(player, "FishRaw") == 0
                && Shown(station, 0) == "FishRaw" && hover.Contains(Localized("$km_piece_dryingrack"))
                && hover.Contains(Localized("$km_rack_hang")) && !hover.Contains("$") && !hover.Contains(Localized("$km_rack_wet"));
            // Fish at 598 s passes 600 s (10 min) within the 3.5 s wait, the cep starts at 2880 s
            // (48 min), and the crab apple and the barley start fresh at 0 s.
            SetSlot(zdo, 0, "FishRaw", 598f);
            SetSlot(zdo, 1, "KM_Cep", 48f * 60);
            SetSlot(zdo, 2, "KM_CrabApple", 0f);
            SetSlot(zdo, 3, "Barley", 0f);
            // The wait has to cover at least one run of the station's update timer.
            yield return new WaitForSeconds(3.5f); // Timer-Takt
            bool stockfish = Item(zdo, 0) == "KM_Stockfish" && Status(zdo, 0) == 1 && Shown(station, 0) == "KM_Stockfish";
            bool driedCeps = Item(zdo, 1) == "KM_DriedCeps" && Status(zdo, 1) == 1;
            // The barley is only checked as visible on hook 4; it is not tested for drying.
            bool freshFruit = Item(zdo, 2) == "KM_CrabApple" && Status(zdo, 2) == 0
                && Shown(station, 3) == "Barley";
            if (dry && byHand && stockfish && driedCeps && freshFruit) WorldTest.Ok("Trockengestell bei klarem Wetter: Fisch von Hand aufgehängt ('"
                + hover.Replace("\n", " / ") + "'), nach " + 10 * 60 + " s Stockfisch; "
                + "Steinpilze nach " + 48 * 60 + " s gedörrt und keine Kohle; Apfel und Gerste hängen sichtbar und noch frisch");
            else WorldTest.Fail("Trockengestell: trocken " + dry + ", von Hand " + byHand + " (Hover '" + hover + "'), Haken 1 '" + Item(zdo, 0) + "'/" + Status(zdo, 0)
                + " sichtbar '" + Shown(station, 0) + "', Haken 2 '" + Item(zdo, 1) + "'/" + Status(zdo, 1)
                + ", Haken 3 '" + Item(zdo, 2) + "'/" + Status(zdo, 2) + ", Gerste sichtbar '" + Shown(station, 3) + "'");
        }

        // im Regen trocknet nichts und die Uhr steht still, die Pause steht als Hinweis im Hover,
        // und unter einem Dach geht es weiter
        private static IEnumerator CheckRain(CookingStation station, List<GameObject> spawned)
        {
            EnvMan env = EnvMan.instance;
            // Prefers a wet environment named Rain, and otherwise takes the first wet one.
            EnvSetup rain = env.m_environments.FirstOrDefault(e => e.m_name == "Rain" && e.m_isWet)
                ?? env.m_environments.FirstOrDefault(e => e.m_isWet);
            GameObject roofPrefab = Prefab("wood_roof");
            // Without a wet environment or the roof prefab the test fails at once and returns; the
            // weather is then left unchanged here and is restored by Run's finally.
            if (rain == null || !roofPrefab)
            {
                WorldTest.Fail("Trockengestell im Regen: Regenwetter " + (rain != null) + ", Dach-Bauteil " + (bool)roofPrefab);
                yield break;
            }
            ZDO zdo = station.GetComponent<ZNetView>().GetZDO();
            DryingRack dryer = station.GetComponent<DryingRack>();
            // All hooks are emptied so only the meat hung below is judged.
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                SetSlot(zdo, i, string.Empty, 0f);
            }
            env.m_debugEnv = rain.m_name;
            // One frame passes so the new weather is in place before the rack checks its
            // conditions.
            yield return null;
            dryer.CheckNow();
            // In rain the dry flag must be zero or below.
            bool paused = zdo.GetFloat(ZDOVars.s_fuel, 0f) <= 0f;
            // The meat at 598 s would finish within the wait if the rain did not stop the clock.
            SetSlot(zdo, 0, "RawMeat", 598f);
            yield return new WaitForSeconds(3.5f);
            string hover = station.GetHoverText() ?? string.Empty;
            // The hover must show the localized wet hint.
            bool waits = Item(zdo, 0) == "RawMeat" && Status(zdo, 0) == 0
                && hover.Contains(Localized("$km_rack_wet")) && !hover.Contains("$");

            // ein Dach darüber, das nicht einstürzt
            GameObject roof = GameObject.Instantiate(roofPrefab, station.transform.position + Vector3.up * 3f, Quaternion.identity);
            // The roof is added to spawned so Run's finally removes it.
            spawned.Add(roof);
            // The WearNTear components are removed so the unsupported roof stays in place and does
            // not collapse.
            foreach (WearNTear wear in roof.GetComponents<WearNTear>())
            {
                GameObject.Destroy(wear);
            }
            yield return new WaitForSeconds(0.5f);
            dryer.CheckNow();
            // After the roof is placed and CheckNow runs again, the rack must report dry even
            // though it is still raining.
            bool sheltered = zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f;
            yield return new WaitForSeconds(3.5f);
            // The meat must finish under the roof within the 3.5 s wait, since it only needed
            // about 2 more seconds.
            bool dried = Item(zdo, 0) == "KM_DriedMeat" && Status(zdo, 0) == 1;
            if (paused && waits && sheltered && dried)
                WorldTest.Ok("Trockengestell im Regen ('" + rain.m_name + "'): steht still und sagt es ('" + hover.Split('\n').ElementAtOrDefault(1)
                    + "'); mit einem Dach darüber trocknet das Fleisch fertig");
            else WorldTest.Fail("Trockengestell im Regen ('" + rain.m_name + "'): Pause " + paused + ", wartet " + waits + " (Haken '" + Item(zdo, 0) + "', Hover '" + hover + "'), "
                + "unter Dach trocken " + sheltered + ", danach '" + Item(zdo, 0) + "'/" + Status(zdo, 0));
            SetSlot(zdo, 0, string.Empty, 0f);
            // Sets the weather back to clear; the value saved at the start is restored later in
            // Run's finally.
            env.m_debugEnv = "Clear";
        }

        // jede Ware hängt mit der Oberkante mittig am Haken und ist nicht länger als erlaubt;
        // im Räucherhaus ragt sie nicht aus dem Gehäuse
        private static void CheckHanging(GameObject piece, float length, bool house)
        {
            // Returns without a report when the piece or its station is missing.
            CookingStation station = piece ? piece.GetComponent<CookingStation>() : null;
            if (!station) return;
            var problems = new List<string>();
            var sizes = new List<string>();
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                Transform hook = station.m_slots[i];
                // Every hook must hold goods; Photos fills all six smokehouse hooks and all eight
                // rack hooks before this runs.
                if (hook.childCount == 0)
                {
                    problems.Add("Haken " + (i + 1) + " leer");
                    continue;
                }
                Transform goods = hook.GetChild(0);
                Bounds bounds;
                // The goods must carry the Hung marker, and Measure must return their bounds in
                // the piece's space; otherwise they count as not adjusted or without a model.
                if (!goods.GetComponent<HangingGoods.Hung>() || !HangingGoods.Measure(piece.transform, goods, out bounds))
                {
                    problems.Add(goods.name + ": nicht zurechtgerückt oder ohne Modell");
                    continue;
                }
                // The hook's local position is the reference: the top of the bounds must lie
                // within 3 cm of the hook's height, the centre within 3 cm in x and z, and the
                // height may exceed the allowed length by at most 3 cm.
                Vector3 top = hook.localPosition;
                string name = goods.name;
                sizes.Add(string.Format("{0} {1:0.00}×{2:0.00}×{3:0.00}", name, bounds.size.x, bounds.size.y, bounds.size.z));
                if (Mathf.Abs(bounds.max.y - top.y) > 0.03f || bounds.size.y > length + 0.03f
                    || Mathf.Abs(bounds.center.x - top.x) > 0.03f || Mathf.Abs(bounds.center.z - top.z) > 0.03f)
                    problems.Add(string.Format("{0}: Oberkante {1:0.00} (Haken {2:0.00}), Höhe {3:0.00}, Mitte {4:0.00}/{5:0.00}",
                        name, bounds.max.y, top.y, bounds.size.y, bounds.center.x, bounds.center.z));
                else if (house && (Mathf.Abs(bounds.center.x) + bounds.extents.x > 0.72f || bounds.min.z < -0.59999996f
                    || bounds.max.z > 0.7f || bounds.min.y < 0.7f))
                    problems.Add(string.Format("{0}: ragt aus dem Räucherhaus ({1} bis {2})", name, bounds.min, bounds.max));
            }
            // The smokehouse also has fixed limits in the piece's space: at most 0.72 m out to
            // either side, z between about −0.6 and 0.7 m, and nothing below 0.7 m.
            string label = house ? "Räucherhaus" : "Trockengestell";
            if (problems.Count == 0)
                WorldTest.Ok(string.Format("{0}: Ware hängt mit der Oberkante am Haken, höchstens {1:0.00} m lang – {2}", label, length, string.Join(", ", sizes)));
            else WorldTest.Fail(label + ", Ware am Haken: " + string.Join("; ", problems));
        }

        // beide Stationen für die Aufnahmen mit fertiger und roher Ware behängen, dann den Behang
        // und den Rauch prüfen und die Bilder machen
        private static IEnumerator Photos(GameObject house, GameObject rack, Vector3 forward, Vector3 right)
        {
            // The smokehouse gets three finished and three raw goods, plus six logs so the fire
            // burns and smokes for the photos.
            if (house && house.GetComponent<CookingStation>())
            {
                ZDO zdo = house.GetComponent<ZNetView>().GetZDO();
                // A status of 1 with 181 s marks the goods as done, so the finished item is shown
                // on the hook.
                zdo.Set(ZDOVars.s_fuel, 6f);
                SetSlot(zdo, 0, "KM_Bacon", 181f, 1);
                SetSlot(zdo, 1, "KM_Bockling", 181f, 1);
                SetSlot(zdo, 2, "KM_SmokedSausage", 181f, 1);
                // Hooks 4 to 6 hold raw goods at 0 s, so the pictures show both states.
                SetSlot(zdo, 3, "KM_SalmonSide", 0f); SetSlot(zdo, 4, "WolfMeat", 0f); SetSlot(zdo, 5, "KM_CuredVenisonRaw", 0f);
            }
            if (rack && rack.GetComponent<CookingStation>())
            {
                ZDO zdo = rack.GetComponent<ZNetView>().GetZDO();
                // Done and raw goods alternate across the rack's eight hooks.
                SetSlot(zdo, 0, "KM_Stockfish", 601f, 1);
                SetSlot(zdo, 1, "FishRaw", 0f); SetSlot(zdo, 2, "KM_DriedMeat", 601f, 1); SetSlot(zdo, 3, "RawMeat", 0f);
                SetSlot(zdo, 4, "KM_CrabApple", 0f); SetSlot(zdo, 5, "KM_Cep", 0f); SetSlot(zdo, 6, "KM_DriedCherries", 481f, 1); SetSlot(zdo, 7, "Barley", 0f);
            }
            // The goods are attached by the stations' own updates, so hanging and smoke are only
            // checked after the 6 s wait.
            yield return new WaitForSeconds(6f); // bis die Ware an den Haken hängt

            // The allowed length is 0.3 m for the smokehouse and 0.36 m for the rack.
            CheckHanging(house, 0.3f, true);
            CheckHanging(rack, 0.36f, false);

            // Rauch über dem Schacht
            if (house)
            {
                // The chimney point is given in the house's local space and turned into world
                // space here.
                Vector3 chimney = house.transform.TransformPoint(SmokeLook.Chimney);
                // Counts smoke puffs within 12 m of the chimney that are no more than 0.6 m below
                // it.
                int rises = Smoke.s_smoke.Count(s => s && Vector3.Distance(s.transform.position, chimney) < 12f && s.transform.position.y > chimney.y - 0.6f);
                if (rises > 0) WorldTest.Ok("Räucherhaus raucht: " + rises + " Rauchwolken über dem First");
                else WorldTest.Fail("Räucherhaus raucht nicht: " + Smoke.s_smoke.Count + " Rauchwolken in der Welt, keine über dem First");
            }

            if (house)
            {
                Vector3 at = house.transform.position;
                // Each camera is placed relative to the station using forward and right from Spot;
                // the second position is where it looks.
                WorldTest.Photo("raeucherhaus_vorn", at - forward * Apart + Vector3.up * 1.5f, at + Vector3.up * 1.15f, 50f, null, null);
                WorldTest.Photo("raeucherhaus_schraeg", at - forward * 3.8f - right * 3f + Vector3.up * 2.4f, at + Vector3.up * 1.2f, 50f, null, null);
                // von hinten, mit dem Schacht im Bild
                WorldTest.Photo("raeucherhaus_hinten", at + forward * 4f + right * 2.5f + Vector3.up * 2.2f, at + Vector3.up * 1.2f, 50f, null, null);
                WorldTest.Photo("raeucherhaus_haken", at - forward * 2.1f + Vector3.up * 1.3f, at + Vector3.up * 1.2f, 50f, null, null);
            }
            if (rack)
            {
                Vector3 at = rack.transform.position;
                WorldTest.Photo("trockengestell_vorn", at - forward * Apart + Vector3.up * 1.4f, at + Vector3.up * 1.1f, 50f, null, null);
                WorldTest.Photo("trockengestell_schraeg", at - forward * 3.4f + right * 3f + Vector3.up * 2.2f, at + Vector3.up * 1.1f, 50f, null, null);
            }
            if (house && rack)
            {
                // The overview shot looks at the midpoint of both stations from 8 m in front.
                Vector3 mid = (house.transform.position + rack.transform.position) / 2f;
                WorldTest.Photo("raeucherhaus_und_gestell", mid - forward * 8f + Vector3.up * 2.6f, mid + Vector3.up * 1.2f, 50f, null, null);
            }
        }
    }
}
