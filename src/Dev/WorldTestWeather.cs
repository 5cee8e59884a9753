/*
 * Runs an in-game check of the weather-dependent plants and reports each result through
 * WorldTest.Ok, Fail or Info. Run drives the steps in a fixed order: three synchronous checks of
 * the weather table, the regrowth factors and the Harmony patches come first. Then coroutines read
 * the local weather, pick a dry spot in front of the player, and place real plants there to test
 * regrowth and night finds. All steps share EnvMan's debug fields and the Loot chance overrides.
 * Run saves or resets those in its finally block and destroys everything recorded in the spawned
 * list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    // Bauprobe der Wetter-Pflanzen: steht jede Wildpflanze der Mod und jeder Obstbaum in der
    // Tabelle, stimmen die Nachwachsfaktoren je Umgebung, und auf einem freigelegten Platz wachsen
    // Steinpilz und Holunder im Regen bzw. in der Sonne nach, der Vanilla-Pilz unverändert;
    // Nachtfunde zeigen sich nur bei Nacht.
    internal static class WorldTestWeather
    {
        private const string Prefix = "Wetter";

        /// <summary>
        /// Prefab ids of the mod plants used below. Cep and Elder serve the regrowth test. Moss and
        /// Crayfish are the night finds, and the table check also expects Moss to carry a Glow
        /// entry.
        /// </summary>
        private const string Cep = "KM_Pickable_Cep";
        private const string Elder = "KM_ElderBush";
        private const string Moss = "KM_Pickable_GlowMoss";
        private const string Crayfish = "KM_Pickable_Crayfish";

        /// <summary>
        /// Plants are backdated to 14 minutes picked with a 20 minute respawn time. The checks
        /// expect that to leave an unfavoured plant and the vanilla mushroom picked, while a plant
        /// the weather favours regrows. Later the mushroom is aged 21 minutes, past its 20, and
        /// must regrow in any case.
        /// </summary>
        private const float TestRespawn = 20f;
        private const float TestAge = 14f;

        public static IEnumerator Run(Player player)
        {
            // The checks overwrite the time-of-day and environment debug fields. These three
            // values are captured first so the finally block can put them back.
            EnvMan man = EnvMan.instance;
            bool oldDebug = man.m_debugTimeOfDay;
            float oldTime = man.m_debugTime;
            string oldEnv = man.m_debugEnv;
            List<GameObject> spawned = new List<GameObject>();
            // In an iterator, the finally block runs when the iteration completes or the
            // enumerator is disposed, including after a yield break in a nested step.
            try
            {
                // These three checks only read prefabs, tables and patches, so they run before
                // anything is spawned.
                CheckTable();
                CheckFactors();
                CheckPatches();
                // Yielding a nested IEnumerator makes Unity run that coroutine to its end before
                // Run continues, so the steps never overlap.
                yield return CheckLocalWeather(player);
                (Vector3 spot, Vector3 right) = Spot(player);
                // Regrowth runs before the night test. Both share the same spot, and each destroys
                // its own plants at its end.
                yield return CheckRegrowth(player, spot, right, spawned);
                yield return CheckNight(player, spot, right, spawned);
            }
            finally
            {
                man.m_debugTimeOfDay = oldDebug;
                man.m_debugTime = oldTime;
                man.m_debugEnv = oldEnv;
                // CheckNight sets these three overrides to 0. Setting them back to null here
                // clears them again even if a step aborted.
                Loot.BountyChanceOverride = null;
                Loot.KeepsakeChanceOverride = null;
                Loot.RareChanceOverride = null;

                // The Where clause uses Unity's object-to-bool conversion to skip objects the
                // steps have already destroyed, so nothing is destroyed twice.
                foreach (GameObject go in spawned.Where(go => go))
                    ZNetScene.instance.Destroy(go);
            }
        }

        /// <summary>
        /// Hover texts come back localized, so every token such as "$km_weather_night" is localized
        /// the same way before a Contains comparison.
        /// </summary>
        private static string Localized(string text)
        {
            return Localization.instance.Localize(text);
        }

        // Standort: Boden, nicht im Wasser.
        private static (Vector3 spot, Vector3 right) Spot(Player player)
        {
            // Forward is flattened to the ground plane before normalizing, so a tilted view does
            // not shorten the offsets. Cross(up, forward) then gives the player's right. For
            // example, forward (0,0,1) yields right (1,0,0).
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 origin = player.transform.position;
            // Four candidate offsets around the player are tried in order. The first whose ground
            // lies more than 0.6 above the water level wins.
            Vector3[] offsets = { right * 14f + forward * 4f, right * 12f - forward * 6f,
                                  -right * 12f - forward * 8f, -forward * 16f };

            // If no candidate is dry enough, the first offset is used anyway.
            Vector3 spot = origin + offsets[0];
            foreach (Vector3 offset in offsets)
            {
                Vector3 candidate = origin + offset;
                if (ZoneSystem.instance.GetGroundHeight(candidate) >
                    ZoneSystem.instance.m_waterLevel + 0.6f)
                {
                    spot = candidate;
                    break;
                }
            }
            // The chosen point is dropped onto the ground height so placed plants sit on the
            // terrain.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            WorldTest.Clear(spot, 5f);
            return (spot, right);
        }

        /// <summary>
        /// Collects every mismatch in bad and reports them together. Species are the mod's plants,
        /// its trees and the OrchardGiants ids. Each species must have a table entry, and each
        /// table key must be one of these species with a Pickable prefab.
        /// </summary>
        private static void CheckTable()
        {
            List<string> bad = new List<string>();
            List<string> species = ContentLoader.Plants.Select(p => p.Id)
                .Concat(ContentLoader.Trees.Select(t => t.Id)).Concat(OrchardGiants.Ids).ToList();
            foreach (string id in species.Where(id => !Weather.Table.ContainsKey(id)))
                bad.Add($"{id}: steht nicht in Weather.Table");

            foreach (KeyValuePair<string, Weather.Entry> kv in Weather.Table)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(kv.Key);
                Pickable pickable = prefab ? prefab.GetComponent<Pickable>() : null;
                if (!species.Contains(kv.Key) || !pickable)
                { bad.Add($"{kv.Key}: keine Pflanze der Mod oder Prefab fehlt"); continue; }
                // A plant needs the WeatherPlant component when it belongs to a weather group or
                // is a night find. The comparison uses Unity's component-to-bool conversion, so
                // both a missing component and a surplus one are reported.
                bool needed = kv.Value.Group != WeatherGroup.None || kv.Value.Night;
                if (prefab.GetComponent<WeatherPlant>() != needed)
                    bad.Add($"{kv.Key}: WeatherPlant {(needed ? "fehlt" : "hängt an einer gleichgültigen Pflanze")}");
                // A weather plant with a respawn time of zero or less would never regrow, so its
                // weather rules could never show.
                if (needed && pickable.m_respawnTimeMinutes <= 0f)
                    bad.Add($"{kv.Key}: wächst nicht nach");

                // Der Nachtfund-Hinweis braucht ein sichtbares Ding und einen eigenen Hover-Platz.
                GameObject visual = pickable.m_hideWhenPicked;
                Transform prefabHint = prefab.transform.Find("km_weather_hint");
                if (kv.Value.Night)
                {
                    // A night find needs a hide-when-picked object distinct from the prefab root.
                    // It also needs a "km_weather_hint" child that starts inactive in the prefab
                    // and has a Collider, so the hint can be hovered while the find is hidden.
                    if (!visual || visual == prefab || !prefabHint || prefabHint.gameObject.activeSelf ||
                        !prefabHint.GetComponent<Collider>())
                        bad.Add($"{kv.Key}: Nachtfund ohne Sichtbares oder ohne Hover-Platz");
                    // For a glowing entry, the visual must contain a "km_weather_glow" child and a
                    // Light. The Light may be inactive, since inactive children are included in
                    // the search.
                    if (kv.Value.Glow != null &&
                        (!visual || !visual.transform.Find("km_weather_glow") ||
                         !visual.GetComponentInChildren<Light>(true)))
                        bad.Add($"{kv.Key}: Leuchten fehlt");
                }
                // Gepflückt muss außerhalb des Sichtbaren etwas bleiben, das den Hinweis zeigen kann.
                if (needed && visual && !prefabHint &&
                    !prefab.GetComponentsInChildren<Collider>(true).Any(c => !c.transform.IsChildOf(visual.transform)))
                    bad.Add($"{kv.Key}: gepflückt bleibt nichts zum Anzeigen des Hinweises");
            }

            // Vanilla-Pflanzen und Gewölbe-Funde tragen weder WeatherPlant noch Hover-Platz.
            List<string> strangers = new[] { "Pickable_Mushroom", "Pickable_Dandelion", "RaspberryBush",
                "BlueberryBush", "CloudberryBush", "Pickable_Thistle" }
                .Concat(HabitatFinds.Finds.Select(f => f.Id))
                .Where(id => { GameObject p = ZNetScene.instance.GetPrefab(id); return p && (p.GetComponent<WeatherPlant>() || p.transform.Find("km_weather_hint")); })
                .ToList();
            if (strangers.Count > 0)
                bad.Add("WeatherPlant an fremden Pflanzen: " + string.Join(", ", strangers));

            // Every name listed in Weather.SunnyEnvs must resolve to an environment the game
            // knows.
            List<string> envs = Weather.SunnyEnvs.Where(name => EnvMan.instance.GetEnv(name) == null).ToList();
            if (envs.Count > 0)
                bad.Add("Sonnen-Umgebungen gibt es nicht: " + string.Join(", ", envs));

            // Crayfish and glow moss must be night finds, and the moss must also glow, to match
            // the hint text quoted in the message.
            if (!Weather.Table[Crayfish].Night || !Weather.Table[Moss].Night ||
                Weather.Table[Moss].Glow == null)
                bad.Add("Hugins Tipp nennt Flusskrebse und Leuchtmoos als Nachtfunde – die Tabelle nicht");

            // Counts table entries whose prefab carries its own hint child. The count is for the
            // success message only.
            int placed = Weather.Table.Keys.Count(id => ZNetScene.instance.GetPrefab(id) &&
                ZNetScene.instance.GetPrefab(id).transform.Find("km_weather_hint"));
            // Reports one Ok with the per-group counts when nothing was collected, or a single
            // Fail listing every problem.
            if (bad.Count == 0)
                WorldTest.Ok($"{Prefix}: alle {species.Count} Wildpflanzen und Obstbäume stehen in der Tabelle – {CountGroup(WeatherGroup.Damp)} feucht, " +
                    $"{CountGroup(WeatherGroup.Sunny)} sonnig, {CountGroup(WeatherGroup.Bog)} Sumpf, {CountGroup(WeatherGroup.None)} gleichgültig; " +
                    $"{Weather.Table.Values.Count(e => e.Hardy)} frosthart, Nachtfunde: " +
                    $"{string.Join(", ", Weather.Table.Where(p => p.Value.Night).Select(p => p.Key))}; " +
                    $"{placed} mit eigenem Hover-Platz; " +
                    "Vanilla-Pflanzen und Gewölbe-Funde unberührt");
            else
                WorldTest.Fail("Wetter – Tabelle: " + string.Join("; ", bad));
            // Lists every game environment with its daytime sky reading and a "+Frost" mark, as
            // information regardless of the outcome.
            WorldTest.Info("Wetter: Umgebungen im Spiel: " + string.Join(", ",
                EnvMan.instance.m_environments.Select(e => $"{e.m_name}={Weather.Read(e, true).Sky}{(Weather.Read(e, true).Frost ? "+Frost" : string.Empty)}")));
        }

        /// <summary>
        /// Counts the table entries in one weather group. It feeds the group totals in the table
        /// report.
        /// </summary>
        internal static int CountGroup(WeatherGroup group)
        {
            return Weather.Table.Values.Count(e => e.Group == group);
        }

        /// <summary>
        /// Checks how Weather.Read maps named environments to a sky and frost flag by day and by
        /// night. For example, "Clear" reads as Sun by day but Dull by night, and "Snow" reads as
        /// Sun with frost by day. An environment the game lacks is reported as missing.
        /// </summary>
        private static void CheckFactors()
        {
            EnvMan man = EnvMan.instance;
            List<string> bad = new List<string>();

            // Jede Umgebung muss so gelesen werden, wie sie das Spiel schaltet.
            (string env, bool day, Sky sky, bool frost)[] expect =
            {
                ("Clear", true, Sky.Sun, false), ("Clear", false, Sky.Dull, false),
                ("Heath clear", true, Sky.Sun, false), ("Rain", true, Sky.Rain, false),
                ("LightRain", false, Sky.Rain, false), ("ThunderStorm", true, Sky.Rain, false),
                ("SwampRain", true, Sky.Rain, false), ("Misty", true, Sky.Mist, false),
                ("DeepForest Mist", true, Sky.Dull, false), ("Snow", true, Sky.Sun, true),
                ("Snow", false, Sky.Dull, true), ("SnowStorm", true, Sky.Blizzard, true),
                ("Mistlands_clear", true, Sky.Dull, false), ("Mistlands_rain", true, Sky.Rain, false),
                ("Crypt", true, Sky.Dull, false)
            };
            foreach ((string env, bool day, Sky sky, bool frost) in expect)
            {
                EnvSetup setup = man.GetEnv(env);
                Weather.Reading seen = Weather.Read(setup, day);
                if (setup == null || seen.Sky != sky || seen.Frost != frost)
                    bad.Add($"{env} ({(day ? "Tag" : "Nacht")}): " +
                        $"{(setup == null ? "fehlt" : $"{seen.Sky}, Frost {seen.Frost}")} statt {sky}, Frost {frost}");
            }

            // Looks up the table entry and the reading for one environment and time of day. It
            // returns the regrowth factor Weather.Factor derives from them.
            float FactorIn(string id, string env, bool day = true) =>
                Weather.Factor(Weather.Table[id], Weather.Read(man.GetEnv(env), day));

            float cepRain = FactorIn(Cep, "Rain"), cepMist = FactorIn(Cep, "Misty"), cepClear = FactorIn(Cep, "Clear"),
                  cepNight = FactorIn(Cep, "Clear", false), elderSun = FactorIn(Elder, "Clear"),
                  elderNight = FactorIn(Elder, "Clear", false), elderRain = FactorIn(Elder, "Rain");
            // The cep must rank rain above mist above 1, stay exactly 1 at night, and fall below 1
            // in sun. The elder must exceed 1 in sun, stay 1 at night, and fall below 1 in rain.
            if (!(cepRain > cepMist && cepMist > 1f && cepNight == 1f && cepClear < 1f))
                bad.Add($"Steinpilz: Regen {cepRain}, Nebel {cepMist}, Nacht {cepNight}, Sonne {cepClear}");
            if (!(elderSun > 1f && elderNight == 1f && elderRain < 1f))
                bad.Add($"Holunder: Sonne {elderSun}, Nacht {elderNight}, Regen {elderRain}");

            // Frost halbiert den Faktor, frostharte Pflanzen bleiben davon unberührt.
            float elderSnow = FactorIn(Elder, "Snow");
            float crowDay = FactorIn("KM_CrowberryBush", "Snow");
            float icelandStorm = FactorIn("KM_Pickable_IcelandMoss", "SnowStorm"), cepStorm = FactorIn(Cep, "SnowStorm");
            if (!Mathf.Approximately(elderSnow, elderSun * 0.5f) ||
                !Mathf.Approximately(crowDay, elderSun) || !(icelandStorm > 1f) ||
                !Mathf.Approximately(cepStorm, icelandStorm * 0.5f))
                bad.Add($"Frost: Holunder im Schnee {elderSnow}, Krähenbeere {crowDay}, Islandmoos im Sturm {icelandStorm}, Steinpilz {cepStorm}");

            // Sumpf: der Rohrkolben lebt vom Sumpfregen, den Muscheln ist jedes Wetter gleich.
            float catRain = FactorIn("KM_Pickable_Cattail", "SwampRain"), catClear = FactorIn("KM_Pickable_Cattail", "Clear");
            // The mussels are read in four environments. Distinct must leave a single value, and
            // it must be exactly 1. The cattail must be exactly 1 in swamp rain and below 1 in
            // clear weather.
            List<float> mussels = new[] { "Rain", "Clear", "Snow", "Misty" }
                .Select(env => FactorIn("KM_Pickable_Mussels", env)).Distinct().ToList();
            if (catRain != 1f || !(catClear < 1f) || mussels.Count != 1 || mussels[0] != 1f)
                bad.Add($"Sumpf/Muscheln: Rohrkolben im Sumpfregen {catRain}, in der Sonne {catClear}, Muscheln {string.Join("/", mussels)}");

            // Nacht-Grenzen: Tag von 0,25 bis 0,75, mit Kulanz zur Nacht hin.
            if (Weather.IsNightAt(0.255f, 0f) || !Weather.IsNightAt(0.255f, 0.01f) ||
                Weather.IsNightAt(0.5f, 0.01f) || !Weather.IsNightAt(0.9f, 0f) ||
                !Weather.IsNightAt(0.1f, 0f) || !Weather.IsNightAt(0.745f, 0.01f))
                bad.Add("Nacht-Grenzen (0,25/0,75 mit Kulanz) stimmen nicht");

            if (bad.Count == 0)
                WorldTest.Ok($"{Prefix}: Faktoren – Steinpilz Regen ×{cepRain}, Nebel ×{cepMist}, Nacht ×{cepNight}, Sonne ×{cepClear}; " +
                    $"Holunder Sonne ×{elderSun}, Nacht ×{elderNight}, Regen ×{elderRain}; im Schnee Holunder ×{elderSnow}, " +
                    $"Krähenbeere ×{crowDay}; Islandmoos im Schneesturm ×{icelandStorm}; Rohrkolben Sumpfregen ×{catRain}, Sonne ×{catClear}; " +
                    $"{expect.Length} Umgebungen richtig gelesen");
            else
                WorldTest.Fail("Wetter – Faktoren: " + string.Join("; ", bad));
        }

        /// <summary>
        /// For each of seven Pickable methods, Harmony's patch info is fetched. A null result
        /// counts as unpatched. A method passes only if some prefix, postfix or finalizer is
        /// declared in WeatherPatches.
        /// </summary>
        private static void CheckPatches()
        {
            string[] methods = { "Awake", "SetPicked", "ShouldRespawn", "GetHoverText", "Interact",
                                 "CanBePicked", "RPC_Pick" };
            List<string> missing = methods.Where(name =>
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Pickable), name));
                return !(info == null ? Enumerable.Empty<Patch>() : info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                    .Any(p => p.PatchMethod.DeclaringType == typeof(WeatherPatches));
            }).ToList();
            if (missing.Count == 0)
                WorldTest.Ok($"{Prefix}: {methods.Length} Eingriffe in Pickable sitzen");
            else
                WorldTest.Fail("Wetter – Eingriffe fehlen: " + string.Join(", ", missing));
        }

        /// <summary>
        /// Compares the weather the mod reads at the player's position with the environment the
        /// game itself is using.
        /// </summary>
        private static IEnumerator CheckLocalWeather(Player player)
        {
            EnvMan man = EnvMan.instance;
            // The debug environment is cleared so the real weather applies. The wait gives the
            // game time to switch before the cache is dropped and read again.
            man.m_debugEnv = string.Empty;
            yield return new WaitForSeconds(3.5f);
            Weather.ForgetCache();

            // The random state is saved, EnvAt is called, and one value is drawn. Then the state
            // is restored and one value is drawn again. Both draws match when EnvAt consumed no
            // random numbers. Restoring also leaves the sequence advanced by exactly one draw
            // either way.
            Random.State before = Random.state;
            EnvSetup local = Weather.EnvAt(player.transform.position);
            float hit = Random.value;
            Random.state = before;
            bool drawUnchanged = Mathf.Approximately(hit, Random.value);
            // A pending next environment takes precedence over the current one.
            EnvSetup server = man.m_nextEnv ?? man.m_currentEnv;

            BiomeSector sector = WorldGenerator.instance.GetBiomeSector(player.transform.position, false);
            // The offset of 3000 on both x and z puts the far point about 4243 units away. Its
            // result is only reported and does not affect pass or fail.
            Vector3 far = player.transform.position + new Vector3(3000f, 0f, 3000f);
            EnvSetup distant = Weather.EnvAt(far);
            BiomeSector otherSector = WorldGenerator.instance.GetBiomeSector(far, false);

            if (local != null && server != null && local.m_name == server.m_name && drawUnchanged)
                WorldTest.Ok($"{Prefix}: Wetter am Standort = Wetter des Spielers ({local.m_name}, {sector?.Biome}), der Zufall des Spiels " +
                    $"bleibt unberührt; 4 km weiter ({otherSector?.Biome}): {distant?.m_name ?? "nichts"}");
            else
                WorldTest.Fail($"{Prefix}: Wetter am Standort '{local?.m_name}', das Spiel zeigt '{server?.m_name}' ({sector?.Biome}); " +
                    $"Zufall unberührt {drawUnchanged}");

        }

        /// <summary>
        /// Places a prefab through WorldTest.Place and records it in spawned, so Run's finally
        /// removes it even if a step aborts. Returns null when placement fails or the object has no
        /// Pickable.
        /// </summary>
        private static Pickable Stand(string prefabName, Vector3 position, List<GameObject> spawned)
        {
            GameObject go = WorldTest.Place(prefabName, position, Quaternion.identity);
            if (go) spawned.Add(go);
            return go ? go.GetComponent<Pickable>() : null;
        }

        // Gepflückt, und zwar vor der angegebenen Zahl von Minuten.
        private static void Age(Pickable pickable, float minutes)
        {
            pickable.SetPicked(true);
            long stamp = ZNet.instance.GetTime().Ticks - System.TimeSpan.FromMinutes(minutes).Ticks;
            pickable.m_pickedTime = stamp;
            pickable.m_nview.GetZDO().Set(ZDOVars.s_pickedTime, stamp);
        }

        /// <summary>
        /// Counts as visible only when the plant has a hide-when-picked object and that object is
        /// active in the hierarchy. A plant without one always reads as invisible.
        /// </summary>
        private static bool Visible(Pickable pickable)
        {
            return pickable.m_hideWhenPicked && pickable.m_hideWhenPicked.activeInHierarchy;
        }

        private static bool HintOn(Pickable pickable)
        {
            Transform hint = pickable.transform.Find("km_weather_hint");
            return hint && hint.gameObject.activeInHierarchy;
        }

        // Was ein Strahl von oben über dem Hover-Platz (oder der Pflanze) als Ziel findet.
        private static Pickable Hovered(Player player, Pickable pickable)
        {
            Transform hint = pickable.transform.Find("km_weather_hint");
            RaycastHit[] hits = Physics.RaycastAll(
                (hint ? hint.position : pickable.transform.position + Vector3.up * 0.2f) + Vector3.up * 2f,
                Vector3.down, 4f, player.m_interactMask);
            if (hits.Length == 0) return null;
            RaycastHit top = hits.OrderBy(h => h.distance).First();
            return top.collider.GetComponentInParent<Hoverable>() as Pickable;
        }

        /// <summary>
        /// Returns networked item drops within 5 units. Callers take one snapshot before an action
        /// and one after, then use Except to keep only the drops the action created.
        /// </summary>
        private static List<ItemDrop> DropsNear(Vector3 position)
        {
            return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d =>
                d && d.m_nview && d.m_nview.IsValid() &&
                Vector3.Distance(d.transform.position, position) < 5f).ToList();
        }

        // Mit dem Pfad der Hacke wird der Foto-Platz frei von Gras getreten.
        private static bool Trample(Vector3 spot, Vector3 right)
        {
            TerrainOp op = WorldTest.TablePieces("Hoe").Select(p => p.GetComponent<TerrainOp>())
                .FirstOrDefault(candidate => candidate && candidate.m_settings.m_paintCleared &&
                    !candidate.m_settings.m_level && !candidate.m_settings.m_raise && !candidate.m_settings.m_smooth &&
                    !candidate.m_spawnOnPlaced);
            if (!op) return false;
            foreach (float side in new[] { -1.2f, 0f, 1.2f })
                Object.Instantiate(op.gameObject, spot + right * side, Quaternion.identity);
            return true;
        }

        // Die Nachtfunde: am Mittag unsichtbar, nicht zu pflücken (auch nicht über das RPC), der
        // Hover-Platz nennt die Nacht; bei Nacht sichtbar, das Moos leuchtet, genau einmal zu
        // pflücken; am Tag Nachgewachsenes bleibt bis zur Nacht verborgen.
        private static IEnumerator CheckNight(Player player, Vector3 spot, Vector3 right, List<GameObject> spawned)
        {
            EnvMan man = EnvMan.instance;
            // Starts at noon in clear weather. The three loot chances are zeroed for the rest of
            // the run, and Run's finally resets them.
            man.m_debugTimeOfDay = true;
            man.m_debugTime = 0.5f;
            man.m_debugEnv = "Clear";
            Loot.BountyChanceOverride = 0f;
            Loot.KeepsakeChanceOverride = 0f;
            Loot.RareChanceOverride = 0f;

            // Blickrichtung für die Fotos.
            Vector3 photoDir = Vector3.Cross(right, Vector3.up);
            bool tramped = Trample(spot, right);
            yield return new WaitForSeconds(2f);
            // The message depends on Physics.queriesHitTriggers, which decides whether ray queries
            // report trigger colliders.
            WorldTest.Info("Wetter: Foto-Platz " + (tramped ? "als Pfad getreten (ohne Gras)" : "im Gras, Hacken-Pfad nicht gefunden")
                + "; Hover-Plätze sind " + (Physics.queriesHitTriggers ? "Auslöser (nichts Festes)" : "feste Kugeln in der Ebene 'item'"));

            // The moss is placed 0.7 left of the spot and the crayfish 0.7 right, both inside the
            // trampled strip.
            Pickable moss = Stand(Moss, spot - right * 0.7f, spawned);
            Pickable crayfish = Stand(Crayfish, spot + right * 0.7f, spawned);
            if (!moss || !crayfish)
            {
                WorldTest.Fail("Wetter: Nachtfunde ließen sich nicht aufstellen");
                yield break;
            }
            // Ein Nachtfund darf am Tag nicht einmal beim Entstehen sichtbar sein.
            bool flicker = Visible(moss) || Visible(crayfish);
            yield return new WaitForSeconds(2f);
            Pickable[] nightPickables = { moss, crayfish };
            foreach (Pickable pk in nightPickables)
                pk.m_pickRaiseSkill = Skills.SkillType.None;

            Vector3 viewPoint = spot - photoDir * 1.7f + Vector3.up * 1.1f;
            List<string> results = new List<string>();
            List<ItemDrop> before = DropsNear(spot);
            // Hover texts and states are captured at noon before any pick attempt, so they
            // describe the untouched finds.
            List<string> dayHovers = nightPickables.Select(f => f.GetHoverText()).ToList();
            var dayState = nightPickables.Select(f => (
                visible: Visible(f), hint: HintOn(f), pick: f.CanBePicked(), hover: Hovered(player, f) == f)).ToList();
            // Am Mittag pflücken – über Interact und direkt über das RPC.
            foreach (Pickable pk in nightPickables)
            { pk.Interact(player, false, false); pk.RPC_Pick(0L, 0); }
            yield return new WaitForSeconds(0.3f);

            List<ItemDrop> noonDrops = DropsNear(spot).Except(before).ToList();
            WorldTest.Photo("wetter_nachtfunde_tag", viewPoint, spot + Vector3.up * 0.15f);
            if (flicker)
                results.Add("Nachtfund blitzt beim Entstehen am Tag auf");
            for (int i = 0; i < nightPickables.Length; i++)
            {
                var ds = dayState[i];
                // At noon a find must be invisible, with its hint active and not pickable. The ray
                // must hit the find itself. Its hover must name the find and the night token but
                // offer no pickup prompt.
                if (ds.visible || !ds.hint || ds.pick || !ds.hover ||
                    !dayHovers[i].Contains(Localized("$km_weather_night")) ||
                    !dayHovers[i].Contains(Localized(nightPickables[i].GetHoverName())) ||
                    dayHovers[i].Contains(Localized("$inventory_pickup")))
                    results.Add($"{nightPickables[i].name} am Mittag: sichtbar {ds.visible}, Hover-Platz {ds.hint}, " +
                        $"erntbar {ds.pick}, anvisierbar {ds.hover}, Hover '{Flat(dayHovers[i])}'");
            }
            if (noonDrops.Count > 0 || nightPickables.Any(f => f.GetPicked()))
                results.Add($"am Mittag gepflückt: {noonDrops.Count} Stücke, gepflückt {string.Join("/", nightPickables.Select(f => f.GetPicked()))}");
            foreach (ItemDrop d in noonDrops) ZNetScene.instance.Destroy(d.gameObject);

            // Time 0.95 is night. The three second wait lets the finds react before they are
            // sampled.
            man.m_debugTime = 0.95f;
            yield return new WaitForSeconds(3f);
            bool night = EnvMan.IsNight();
            Light glowLight = moss.GetComponentInChildren<Light>(true);
            var nightState = nightPickables.Select(f => (
                visible: Visible(f), hint: HintOn(f), pick: f.CanBePicked(), hover: f.GetHoverText())).ToList();
            // The moss counts as glowing only if its light is active, enabled and reaches more
            // than 0.5. The crayfish must carry no Light at all.
            bool hoverGlows = glowLight && glowLight.gameObject.activeInHierarchy && glowLight.enabled && glowLight.range > 0.5f;
            WorldTest.Photo("wetter_nachtfunde_nacht", viewPoint, spot + Vector3.up * 0.15f);
            for (int i = 0; i < nightPickables.Length; i++)
            {
                var ns = nightState[i];
                // The night checks reverse the noon ones. Each find must be visible, without a
                // hint, pickable, and show the pickup prompt without the night token.
                if (!ns.visible || ns.hint || !ns.pick || !ns.hover.Contains(Localized("$inventory_pickup")) ||
                    ns.hover.Contains(Localized("$km_weather_night")))
                    results.Add($"{nightPickables[i].name} bei Nacht: sichtbar {ns.visible}, Hover-Platz {ns.hint}, " +
                        $"erntbar {ns.pick}, Hover '{Flat(ns.hover)}'");
            }
            if (!night || !hoverGlows || crayfish.GetComponentInChildren<Light>(true))
                results.Add($"Nacht {night}, Moos leuchtet {hoverGlows} (Reichweite {(glowLight ? glowLight.range : 0f):0.0}), " +
                    $"Krebse mit Licht {(bool)crayfish.GetComponentInChildren<Light>(true)}");

            // Bei Nacht pflücken – der zweite Griff darf nichts mehr bringen.
            before = DropsNear(spot);
            // Each find is used twice. The count check below demands exactly m_amount items, so
            // the second use must yield nothing.
            foreach (Pickable f in nightPickables) { f.Interact(player, false, false); f.Interact(player, false, false); }
            yield return new WaitForSeconds(0.3f);
            List<ItemDrop> nightDrops = DropsNear(spot).Except(before).ToList();

            // Sums the stacks of new drops whose name starts with the find's item prefab name.
            // Instantiated copies carry a suffix after that name.
            List<int> plucked = nightPickables.Select(f => nightDrops.Where(d => d.name.StartsWith(f.m_itemPrefab.name, System.StringComparison.Ordinal))
                .Sum(d => d.m_itemData.m_stack)).ToList();
            List<string> nightHovers = nightPickables.Select(f => f.GetHoverText()).ToList();
            for (int i = 0; i < nightPickables.Length; i++)
                if (plucked[i] != nightPickables[i].m_amount || !nightPickables[i].GetPicked() ||
                    Visible(nightPickables[i]) || !HintOn(nightPickables[i]))
                    results.Add($"{nightPickables[i].name} nachts gepflückt: {plucked[i]} statt {nightPickables[i].m_amount} Stück, gepflückt {nightPickables[i].GetPicked()}, " +
                        $"sichtbar {Visible(nightPickables[i])}, Hover-Platz {HintOn(nightPickables[i])}");
            // Index 0 is the moss and index 1 the crayfish. After picking, the moss must point to
            // rain and the crayfish to night.
            if (!nightHovers[0].Contains(Localized("$km_weather_wait_rain")) ||
                !nightHovers[1].Contains(Localized("$km_weather_night")))
                results.Add($"Hover nach dem Pflücken: Moos '{Flat(nightHovers[0])}', Krebse '{Flat(nightHovers[1])}'");
            foreach (ItemDrop d in nightDrops) ZNetScene.instance.Destroy(d.gameObject);

            man.m_debugTime = 0.5f;
            yield return new WaitForSeconds(0.5f);

            // Im Regen wächst das Moos am Mittag nach.
            man.m_debugEnv = "Rain";
            moss.m_respawnTimeMinutes = TestRespawn;
            Age(moss, TestAge);
            moss.UpdateRespawn();
            man.m_debugEnv = "Clear";
            yield return new WaitForSeconds(1.5f);
            // At noon the regrown moss must be unpicked yet hidden, with its hint active and a
            // hover naming night. Time 0.05 then switches to night, where it must appear.
            bool mossBack = !moss.GetPicked() && !Visible(moss) && HintOn(moss)
                && moss.GetHoverText().Contains(Localized("$km_weather_night"));
            man.m_debugTime = 0.05f; // Nacht
            yield return new WaitForSeconds(2f);
            bool mossHidden = !moss.GetPicked() && Visible(moss) && !HintOn(moss);
            if (!mossBack || !mossHidden)
                results.Add($"am Tag nachgewachsenes Moos: verborgen bis zur Nacht {mossBack}, nachts da {mossHidden} " +
                    $"(gepflückt {moss.GetPicked()}, sichtbar {Visible(moss)})");

            if (results.Count == 0)
            {
                WorldTest.Ok($"Wetter: Nachtfunde am Mittag unsichtbar und nicht zu pflücken (auch nicht am Besitzer vorbei), der Platz sagt " +
                    $"'{Flat(dayHovers[0])}' und '{Flat(dayHovers[1])}'");
                WorldTest.Ok($"{Prefix}: Nachtfunde bei Nacht da – Moos leuchtet (Licht {glowLight.range:0.0} m), {plucked[0]}× {moss.m_itemPrefab.name} und " +
                    $"{plucked[1]}× {crayfish.m_itemPrefab.name} gepflückt, genau einmal; am Tag Nachgewachsenes bleibt bis zur Nacht verborgen");
            }
            else
                WorldTest.Fail("Wetter – Nachtfunde: " + string.Join(" | ", results));

            foreach (Pickable f in nightPickables) ZNetScene.instance.Destroy(f.gameObject);
            yield return null;
        }

        // Steinpilz, Holunder und Vanilla-Pilz, vor einer Weile gepflückt: in der Sonne reift nur
        // der Holunder, im Regen sprießt nur der Steinpilz, der Vanilla-Pilz hält seine Zeit.
        private static IEnumerator CheckRegrowth(Player player, Vector3 spot, Vector3 right, List<GameObject> spawned)
        {
            EnvMan man = EnvMan.instance;
            man.m_debugTimeOfDay = true;
            man.m_debugTime = 0.5f;
            man.m_debugEnv = "Clear";

            Pickable cep = Stand(Cep, spot, spawned);
            Pickable elder = Stand(Elder, spot + right * 3f, spawned);
            Pickable mushroom = Stand("Pickable_Mushroom", spot - right * 2f, spawned);
            yield return new WaitForSeconds(1.5f);

            // The net view must also be valid, since Age and the picked state work through the
            // ZDO.
            if (!cep || !elder || !mushroom ||
                !cep.m_nview.IsValid() || !elder.m_nview.IsValid() || !mushroom.m_nview.IsValid())
            {
                WorldTest.Fail("Wetter: Test-Pflanzen ließen sich nicht aufstellen");
                yield break;
            }
            // Die Weltzeit muss weiter zurückreichen als das Zurückdatieren der Ernte.
            if (ZNet.instance.GetTimeSeconds() < 900d)
            {
                WorldTest.Fail($"{Prefix}: Weltzeit zu jung für die Probe ({ZNet.instance.GetTimeSeconds():0} s)");
                yield break;
            }
            // Das Spiel soll während der Probe nicht selbst nachwachsen lassen.
            foreach (Pickable pk in new[] { cep, elder, mushroom })
                pk.CancelInvoke("UpdateRespawn");

            List<string> results = new List<string>();
            float originalRespawn = cep.m_respawnTimeMinutes;
            foreach (Pickable pk in new[] { cep, elder, mushroom })
            {
                pk.m_respawnTimeMinutes = TestRespawn;
                Age(pk, TestAge);
            }

            // Factors, hover text, aim and hint state are read before UpdateRespawn, while the cep
            // is still picked.
            yield return new WaitForSeconds(0.3f);
            bool mid = EnvMan.IsDay();
            Weather.Reading midRead = Weather.At(cep.transform.position);
            float midCep = Weather.FactorOf(cep), midElder = Weather.FactorOf(elder);
            string cepHover = cep.GetHoverText();
            Pickable cepHit = Hovered(player, cep);
            bool holeHint = HintOn(cep);
            foreach (Pickable pk in new[] { cep, elder, mushroom })
                pk.UpdateRespawn();
            // In sun, only the elder may regrow, while the cep and the vanilla mushroom stay
            // picked after 14 of 20 minutes.
            if (!mid || midRead.Sky != Sky.Sun)
                results.Add($"Mittag bei 'Clear' gelesen als {midRead.Sky} (Tag {mid}, Umgebung {midRead.Env})");
            if (!cep.GetPicked() || elder.GetPicked() || !mushroom.GetPicked())
                results.Add($"Sonne nach {TestAge} von {TestRespawn} min: Pilz gepflückt {cep.GetPicked()} (soll true), " +
                    $"Holunder {elder.GetPicked()} (soll false), Vanilla-Pilz {mushroom.GetPicked()} (soll true)");
            if (!cepHover.Contains(Localized("$km_weather_wait_rain")) || !cepHover.Contains(Localized(cep.GetHoverName())))
                results.Add("Hover am gepflückten Pilz in der Sonne: '" + cepHover + "'");
            // The picked cep's hint must be the object the ray hits, and it must be active.
            if (cepHit != cep || !holeHint)
                results.Add($"der leere Platz des Pilzes ist nicht anzuvisieren (Hover-Platz an {holeHint}, getroffen {(cepHit ? cepHit.name : "nichts")})");
            string elderHover = elder.GetHoverText();
            if (elderHover.Contains(Localized("$km_weather_sun")) || elderHover.Contains(Localized("$km_weather_wait_sun")) ||
                !Visible(elder))
                results.Add($"reifer Holunder zeigt einen Hinweis oder keine Beeren: '{elderHover}'");

            // The elder regrew in sun, so it is aged again to be picked before the rain round.
            Age(elder, TestAge);
            man.m_debugEnv = "Rain";
            yield return new WaitForSeconds(0.5f);

            Weather.Reading rain = Weather.At(cep.transform.position);
            float rainCep = Weather.FactorOf(cep), rainElder = Weather.FactorOf(elder);
            string cepRain = cep.GetHoverText(), elderRain = elder.GetHoverText();
            string vanillaHover = mushroom.GetHoverText();
            foreach (Pickable pk in new[] { cep, elder, mushroom })
                pk.UpdateRespawn();
            yield return null;

            if (rain.Sky != Sky.Rain)
                results.Add($"'Rain' gelesen als {rain.Sky}");
            // The rain round reverses the sun round: the cep must regrow, and the elder and
            // vanilla mushroom stay picked.
            if (cep.GetPicked() || !elder.GetPicked() || !mushroom.GetPicked())
                results.Add($"Regen nach {TestAge} von {TestRespawn} min: Pilz gepflückt {cep.GetPicked()} (soll false), " +
                    $"Holunder {elder.GetPicked()} (soll true), Vanilla-Pilz {mushroom.GetPicked()} (soll true)");
            if (!cepRain.Contains(Localized("$km_weather_rain")) || !elderRain.Contains(Localized("$km_weather_wait_sun")))
                results.Add("Hover im Regen: Pilz '" + cepRain + "', Holunder '" + elderRain + "'");

            // Der abgeerntete Holunder hat keinen eigenen Hover-Platz – anvisiert wird die Pflanze selbst.
            Pickable elderHit = Hovered(player, elder);
            if (elderHit != elder || elder.transform.Find("km_weather_hint"))
                results.Add($"abgeernteter Holunder: anvisiert {(elderHit ? elderHit.name : "nichts")}, eigener Hover-Platz {(bool)elder.transform.Find("km_weather_hint")}");
            string[] tipSet = { "$km_weather_rain", "$km_weather_mist", "$km_weather_sun", "$km_weather_snow",
                                "$km_weather_frost", "$km_weather_wait_rain", "$km_weather_wait_sun",
                                "$km_weather_night" };
            // An empty vanilla hover is allowed. A non-empty one must contain none of the weather
            // tokens.
            if (!string.IsNullOrEmpty(vanillaHover) && tipSet.Any(h => vanillaHover.Contains(Localized(h))))
                results.Add("gepflückter Vanilla-Pilz hat einen Hover-Text: '" + vanillaHover + "'");

            if (!Visible(cep) || HintOn(cep))
                results.Add($"nachgewachsener Pilz: sichtbar {Visible(cep)}, Hover-Platz noch an {HintOn(cep)}");
            // The weather factor must not be baked into the respawn field. After both rounds, each
            // plant still holds the 20 minutes set above.
            if (cep.m_respawnTimeMinutes != TestRespawn || elder.m_respawnTimeMinutes != TestRespawn
                || mushroom.m_respawnTimeMinutes != TestRespawn)
                results.Add($"Nachwachszeit nach der Prüfung verstellt: {cep.m_respawnTimeMinutes}/{elder.m_respawnTimeMinutes}/{mushroom.m_respawnTimeMinutes}");

            // Aged 21 minutes, past its 20, the vanilla mushroom must regrow even under rain.
            Age(mushroom, 21f);
            mushroom.UpdateRespawn();
            if (mushroom.GetPicked())
                results.Add("Vanilla-Pilz wächst nach Ablauf seiner Zeit nicht nach");

            if (results.Count == 0)
            {
                WorldTest.Ok($"{Prefix}: Nachwachsen (Probe mit {TestRespawn} statt {originalRespawn} min, gepflückt vor {TestAge} min) – " +
                    $"in der Sonne (Pilz ×{midCep}, Holunder ×{midElder}) reift nur der Holunder, im Regen " +
                    $"(Pilz ×{rainCep}, Holunder ×{rainElder}) sprießt nur der Pilz; der Vanilla-Pilz bleibt bei beidem bei seiner Zeit");

                WorldTest.Ok("Wetter: Hover – gepflückter Pilz '" + Flat(cepHover) + "' in der Sonne, '" + Flat(cepRain) + "' im Regen, Holunder '" + Flat(elderRain) + "'; " +
                    "der leere Platz des Pilzes lässt sich anvisieren, reife Pflanzen zeigen nichts Neues");
            }
            else
                WorldTest.Fail("Wetter – Nachwachsen: " + string.Join(" | ", results));

            foreach (Pickable pk in new[] { cep, elder, mushroom })
                ZNetScene.instance.Destroy(pk.gameObject);
            yield return null;
        }

        /// <summary>
        /// Strips rich-text tags and turns line breaks into " / " so texts fit one report line. For
        /// example, "&lt;b&gt;Moos&lt;/b&gt;\nWarte" becomes "Moos / Warte". A null text yields an
        /// empty string.
        /// </summary>
        private static string Flat(string text)
        {
            return Regex.Replace(text ?? string.Empty, "<[^>]+>", string.Empty).Replace("\n", " / ");
        }
    }
}
