/*
 * Runs in-game checks on the beehive content and reports each result through WorldTest.Ok, Fail or
 * Info. Run first performs four synchronous checks: build pieces on the hammer table, the values
 * on each hive prefab, the variety honey items, and the recipes that use them. It then runs two
 * coroutines. One places the hives behind the player, takes photos and fast-forwards production
 * through the hive's ZDO. The other checks that the BogWitch trader offers the queen bee only once
 * the defeated_bonemass global key is set. Each step is wrapped so that an exception becomes a
 * failure instead of stopping the remaining checks.
 */
using Jotunn.Managers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    internal static class WorldTestHoney
    {
        /// <summary>
        /// The honey item ids checked by CheckHoneys. Index 1 is quoted in the summary message of
        /// CheckRecipes.
        /// </summary>
        private static readonly string[] Honeys = new[]
        {
            "KM_HoneyBog", "KM_HoneyHeather", "KM_HoneyHoneydew", "KM_FireweedHoney", "KM_HoneyFrost"
        };

        // Rezept, verlangter Sortenhonig, Menge.
        private static readonly (string Recipe, string Honey, int Amount)[] HoneyRecipes =
        {
            ("KM_MeadBaseLoxBearer", "KM_HoneyHeather", 5),
            ("KM_MeadBaseSkadi", "KM_HoneyHeather", 5),
            ("KM_MeadBaseHermod", "KM_HoneyHeather", 5),
            ("KM_MeadBaseMisthare", "KM_HoneyHoneydew", 5),
            ("KM_MeadBaseMimir", "KM_HoneyHoneydew", 5),
            ("KM_MeadBaseGaldr", "KM_HoneyHoneydew", 5),
            ("KM_MeadBaseValhalla", "KM_HoneyHoneydew", 5),
            ("KM_MeadBaseEir", "KM_FireweedHoney", 5),
            ("KM_MeadBaseSurtr", "KM_FireweedHoney", 5),
            ("KM_MeadBaseEinherjar", "KM_FireweedHoney", 5),
            ("KM_MeadBaseSleipnir", "KM_FireweedHoney", 5),
            ("KM_MeadBaseYmir", "KM_HoneyFrost", 5),
            ("KM_MeadBaseGammeltroll", "KM_HoneyFrost", 5),
            ("KM_MeadBaseSaga", "KM_HoneyBog", 3),
            ("KM_MeadBaseVolva", "KM_HoneyBog", 3),
            ("KM_CandiedAngelica", "KM_HoneyFrost", 2),
            ("KM_AsksvinFireweed", "KM_FireweedHoney", 1),
            ("KM_GlazedTurnips", "KM_HoneyBog", 1),
            ("KM_HeatherGraut", "KM_HoneyHeather", 1),
            ("KM_HoneydewDrops", "KM_HoneyHoneydew", 2)
        };

        /// <summary>
        /// Coroutine entry point. The synchronous steps complete before the first yield, so the
        /// scene and trader checks always start after them.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            Step("Bienenstöcke im Baumenü", CheckPieces);
            Step("Bienenstock-Werte", CheckHives);
            Step("Sortenhonige", CheckHoneys);
            Step("Rezepte mit Sortenhonig", CheckRecipes);
            yield return Wrap(HiveScene(player));
            yield return Wrap(CheckBogWitch(player));
        }

        /// <summary>
        /// Runs one synchronous check and turns any exception into a named failure, so the
        /// following steps still run.
        /// </summary>
        private static void Step(string name, System.Action action)
        {
            try { action(); }
            catch (System.Exception e) { WorldTest.Fail($"Schritt '{name}' abgestürzt: {e}"); }
        }

        /// <summary>Ein abstürzender Schritt kostet dann nicht die Prüfung der anderen.</summary>
        private static IEnumerator Wrap(IEnumerator routine)
        {
            // The try cannot enclose the yield return, because C# forbids yield return inside a
            // try block that has a catch clause. MoveNext and Current are therefore read inside
            // the try, and the value is yielded outside it.
            while (true)
            {
                object current;
                try
                {
                    // When the inner routine finishes, the wrapper finishes with it.
                    if (!routine.MoveNext()) yield break;
                    current = routine.Current;
                }
                catch (System.Exception e)
                {
                    // The exception is reported and the wrapper ends normally instead of
                    // rethrowing, so whoever iterates it sees a completed routine.
                    WorldTest.Fail("Honig-Ablauf abgestürzt: " + e);
                    yield break;
                }
                yield return current;
            }
        }

        /// <summary>
        /// For every hive definition, compares the matching hammer-table piece against the
        /// definition's cost, its workbench requirement, full refund on deconstruction and its own
        /// icon.
        /// </summary>
        private static void CheckPieces()
        {
            List<Piece> table = WorldTest.TablePieces("Hammer");
            GameObject vanilla = ZNetScene.instance.GetPrefab("piece_beehive");
            // Holds the vanilla hive's icon so a hive that reuses it can be detected. If the
            // vanilla prefab or its Piece is missing, this is null and any non-null icon counts as
            // the hive's own.
            Sprite vanillaIcon = vanilla && vanilla.GetComponent<Piece>() ? vanilla.GetComponent<Piece>().m_icon : null;

            foreach (Apiary.HiveDef def in Apiary.Hives)
            {
                WorldTest.CheckPiece(table, def.Id, "Hammer");
                // A piece not found on the table gets no further checks here.
                Piece piece = table.FirstOrDefault(p => p.name == def.Id);
                if (piece == null) continue;
                // Costs are compared as joined "name xN" strings, so the same items listed in a
                // different order still fail the comparison.
                string have = string.Join(", ", piece.m_resources
                    .Select(r => $"{(r.m_resItem ? r.m_resItem.name : "?")} x{r.m_amount}"));
                string want = string.Join(", ", def.Cost.Select(c => $"{c.Item1} x{c.Item2}"));
                string station = piece.m_craftingStation ? piece.m_craftingStation.name : "-";
                bool ownIcon = piece.m_icon && piece.m_icon != vanillaIcon;
                // All four conditions must hold; m_recover has to be set on every resource entry,
                // not just some of them.
                if (have == want && piece.m_resources.All(r => r.m_recover) && station == "piece_workbench" && ownIcon)
                    continue;
                WorldTest.Fail($"Bienenstock {def.Id}: kostet {have} (soll {want}, alles erstattet), Station {station}, eigenes Icon {(ownIcon ? "ja" : "nein")}");
            }
        }

        /// <summary>
        /// Treats a localized string as missing when it is empty or still starts with "$" or "[".
        /// </summary>
        private static bool Untranslated(string text) => string.IsNullOrEmpty(text)
            || text.StartsWith("$", System.StringComparison.Ordinal)
            || text.StartsWith("[", System.StringComparison.Ordinal);

        /// <summary>
        /// Checks each hive prefab against its definition, then confirms that the vanilla
        /// piece_beehive still has its plain settings.
        /// </summary>
        private static void CheckHives()
        {
            foreach (Apiary.HiveDef def in Apiary.Hives)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(def.Id);
                Beehive hive = prefab ? prefab.GetComponent<Beehive>() : null;
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                WearNTear wear = prefab ? prefab.GetComponent<WearNTear>() : null;
                // A prefab lacking any of the three components gets a single failure and is
                // skipped, because the checks below dereference all three.
                if (!hive || !piece || !wear) { WorldTest.Fail($"Bienenstock {def.Id}: Prefab, Beehive, Piece oder WearNTear fehlt"); continue; }

                // Mismatches are collected so each hive produces at most one Fail listing every
                // problem.
                List<string> problems = new List<string>();
                string honey = hive.m_honeyItem ? hive.m_honeyItem.name : "-";
                if (honey != def.Honey) problems.Add($"Honig {honey} (soll {def.Honey})");
                // Biome flags must be equal exactly. A hive that also works in an extra biome
                // fails just as one that is missing a biome.
                if (hive.m_biome != def.Biomes) problems.Add($"arbeitet in {hive.m_biome} (soll {def.Biomes})");
                if (piece.m_onlyInBiome != def.Biomes) problems.Add($"baubar in {piece.m_onlyInBiome} (soll {def.Biomes})");
                // The float fields use Mathf.Approximately so rounding in the stored values does
                // not cause false failures.
                if (!Mathf.Approximately(hive.m_secPerUnit, def.SecondsPerHoney) || hive.m_maxHoney != def.MaxHoney)
                    problems.Add($"1 alle {hive.m_secPerUnit:0} s, höchstens {hive.m_maxHoney} (soll {def.SecondsPerHoney:0} s, {def.MaxHoney})");
                if (!Mathf.Approximately(hive.m_maxCover, def.MaxCover))
                    problems.Add($"Deckung bis {hive.m_maxCover:0.##} (soll {def.MaxCover:0.##})");
                string name = Localization.instance.Localize(hive.m_name);
                string area = Localization.instance.Localize(hive.m_areaText);
                if (Untranslated(name) || Untranslated(area) || Untranslated(Localization.instance.Localize(piece.m_description)))
                    problems.Add($"Texte fehlen ('{name}', '{area}')");
                // An ash-proof hive must be ash-immune and not burnable; a non-ash-proof hive must
                // be burnable and not immune. The second test fails whenever m_burnable equals
                // AshProof.
                if (wear.m_ashDamageImmune != def.AshProof || wear.m_burnable == def.AshProof)
                    problems.Add($"Asche: immun {wear.m_ashDamageImmune}, brennbar {wear.m_burnable}");
                if (wear.m_snowDamageImmune != def.SnowProof)
                    problems.Add($"Schnee: immun {wear.m_snowDamageImmune}");
                // A definition with an ornament requires a child transform named km_model.
                if (def.Ornament != null && !prefab.transform.Find("km_model"))
                    problems.Add("ohne Kronenschmuck");
                // Counts material slots whose name ends in "_km" across all mesh renderers,
                // inactive ones included. Each slot counts separately, so one material used in two
                // slots counts twice.
                int tinted = prefab.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Count(m => m && m.name.EndsWith("_km", System.StringComparison.Ordinal));
                if (tinted < 3) problems.Add($"nur {tinted} von 3 Korb-Materialien eingefärbt");
                if (problems.Count > 0) { WorldTest.Fail($"Bienenstock {def.Id}: " + string.Join("; ", problems)); continue; }
                // Production time is shown in minutes (seconds divided by 60), and cover is shown
                // as a percentage through the P0 format; for example, 0.5 appears as 50 %.
                WorldTest.Ok($"Bienenstock {def.Id} '{name}': {honey} nur in {hive.m_biome}, 1 alle {hive.m_secPerUnit / 60f:0} min, "
                    + $"höchstens {hive.m_maxHoney}, Deckung bis {hive.m_maxCover:P0}"
                    + (def.AshProof ? ", aschefest" : string.Empty) + (def.SnowProof ? ", schneefest" : string.Empty));
            }

            // Der Stock des Grundspiels muss unverändert bleiben.
            GameObject vanilla = ZNetScene.instance.GetPrefab("piece_beehive");
            // All three components must exist before the vanilla fields are read; otherwise one
            // failure is reported and the method returns.
            Beehive vanillaHive = vanilla ? vanilla.GetComponent<Beehive>() : null;
            Piece vanillaPiece = vanilla ? vanilla.GetComponent<Piece>() : null;
            WearNTear vanillaWear = vanilla ? vanilla.GetComponent<WearNTear>() : null;
            if (!vanillaHive || !vanillaPiece || !vanillaWear) { WorldTest.Fail("Vanilla-Bienenstock piece_beehive fehlt"); return; }
            bool recolored = vanilla.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(r => r.sharedMaterials).Any(m => m && m.name.EndsWith("_km", System.StringComparison.Ordinal));
            string vanillaHoney = vanillaHive.m_honeyItem ? vanillaHive.m_honeyItem.name : "-";
            // The vanilla hive counts as untouched only when it produces "Honey", keeps the raw
            // token $piece_beehive, has no biome restriction (0), has neither immunity, has no
            // "_km" material and has no km_model child. Its m_biome is printed but not compared.
            bool plain = vanillaHoney == "Honey" && vanillaHive.m_name == "$piece_beehive"
                && vanillaPiece.m_onlyInBiome == 0 && !vanillaWear.m_ashDamageImmune && !vanillaWear.m_snowDamageImmune
                && !recolored && !vanilla.transform.Find("km_model");
            if (plain) WorldTest.Ok($"Vanilla-Bienenstock unverändert: {vanillaHoney} in {vanillaHive.m_biome}, 1 alle {vanillaHive.m_secPerUnit / 60f:0} min, "
                + $"höchstens {vanillaHive.m_maxHoney}, überall baubar");
            else WorldTest.Fail($"Vanilla-Bienenstock verändert: Honig {vanillaHoney}, Name {vanillaHive.m_name}, baubar in {vanillaPiece.m_onlyInBiome}, "
                + $"umgefärbt {recolored}, aschefest {vanillaWear.m_ashDamageImmune}, schneefest {vanillaWear.m_snowDamageImmune}");
        }

        /// <summary>
        /// Checks each honey id in Honeys, then checks that no recipe produces KM_FireweedHoney any
        /// more.
        /// </summary>
        private static void CheckHoneys()
        {
            foreach (string id in Honeys)
            {
                // A missing prefab, ItemDrop or shared data ends in null here and is reported as
                // absent from the ObjectDB.
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (shared == null) { WorldTest.Fail($"Honig {id} fehlt in der ObjectDB"); continue; }
                // Exactly one hive definition must produce each honey. Zero or two or more hives
                // both fail, and the Ok message relies on hives[0].
                List<string> hives = Apiary.Hives.Where(h => h.Honey == id).Select(h => h.Id).ToList();
                // An icon counts only if the array exists, is non-empty and its first sprite is
                // set.
                bool icon = shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0];
                if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || shared.m_food <= 0f
                    || shared.m_foodBurnTime <= 0f || !icon || hives.Count != 1
                    || Untranslated(Localization.instance.Localize(shared.m_name)))
                {
                    WorldTest.Fail($"Honig {id}: Typ {shared.m_itemType}, HP {shared.m_food:0}, Dauer {shared.m_foodBurnTime:0} s, "
                        + $"Icon {(icon ? "ja" : "fehlt")}, Stöcke {hives.Count}");
                    continue;
                }
                // The Eitr value is appended only when it is positive.
                WorldTest.Ok($"Honig {id} '{Localization.instance.Localize(shared.m_name)}': essbar ({shared.m_food:0} HP / {shared.m_foodStamina:0} Ausdauer"
                    + (shared.m_foodEitr > 0f ? $" / {shared.m_foodEitr:0} Eitr" : string.Empty) + $"), aus {hives[0]}");
            }

            // Feldblume ist aus dem Stock, nicht mehr aus dem Kessel: kein Rezept mehr vorhanden.
            int kept = ObjectDB.instance.m_recipes.Count(r => r && r.m_item && r.m_item.name == "KM_FireweedHoney");
            // Any recipe whose result item is named KM_FireweedHoney counts, regardless of its
            // crafting station.
            if (kept == 0) WorldTest.Ok("KM_FireweedHoney: kein Kessel-Rezept mehr, nur noch aus dem Stock");
            else WorldTest.Fail($"{"KM_FireweedHoney"}: noch {kept} Rezept(e) in der ObjectDB");
        }

        /// <summary>
        /// Checks that each listed recipe asks for its variety honey in the listed amount and does
        /// not use plain Honey.
        /// </summary>
        private static void CheckRecipes()
        {
            // Indexes recipes by result item name. GroupBy with First keeps the first recipe when
            // several produce the same item, so ToDictionary cannot throw on duplicate keys.
            Dictionary<string, Recipe> byResult = ObjectDB.instance.m_recipes
                .Where(r => r && r.m_item).GroupBy(r => r.m_item.name).ToDictionary(g => g.Key, g => g.First());
            int matched = 0;
            foreach (var entry in HoneyRecipes)
            {
                if (!byResult.TryGetValue(entry.Recipe, out Recipe recipe))
                { WorldTest.Fail($"Rezept {entry.Recipe} fehlt"); continue; }
                // Sums every resource entry of that honey, so split entries such as 3 and 2 still
                // match an expected 5.
                int need = recipe.m_resources.Where(r => r.m_resItem && r.m_resItem.name == entry.Honey).Sum(r => r.m_amount);
                // Any use of the plain Honey item fails the recipe, even when the variety honey
                // amount is correct.
                bool anyHoney = recipe.m_resources.Any(r => r.m_resItem && r.m_resItem.name == "Honey");
                if (need != entry.Amount || anyHoney)
                {
                    string have = string.Join(", ", recipe.m_resources.Select(r => $"{(r.m_resItem ? r.m_resItem.name : "?")} x{r.m_amount}"));
                    WorldTest.Fail($"Rezept {entry.Recipe}: {have} (soll {entry.Honey} x{entry.Amount} und keinen Honey)");
                    continue;
                }
                matched++;
            }
            // The summary Ok appears only when every entry matched; otherwise only the individual
            // failures are reported.
            if (matched == HoneyRecipes.Length)
                WorldTest.Ok($"{matched} Rezepte mit Sortenhonig statt Honig (z. B. KM_MeadBaseLoxBearer mit {Honeys[1]} x5)");
        }

        // ------------------------------------------------------------------
        // Stöcke hinter dem Spieler aufstellen.
        // ------------------------------------------------------------------

        private static IEnumerator HiveScene(Player player)
        {
            // Pins the time of day and the environment so the photos taken below are taken under
            // fixed lighting.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            EnvMan.instance.m_debugEnv = "Clear";
            // The facing direction is flattened to the ground plane so the row of hives stays
            // level even when the player looks up or down.
            Vector3 forward = player.transform.forward; forward.y = 0f; forward.Normalize();
            // Up crossed with forward gives the horizontal direction to the player's right, used
            // to lay out the row.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // The scene center lies 20 m behind the player, and a 12 m radius around it is cleared
            // first.
            Vector3 center = player.transform.position - forward * 20f;
            WorldTest.Clear(center, 12f);
            yield return new WaitForSeconds(1f);

            // The vanilla hive comes first, followed by the mod hives in definition order.
            var prefabs = new[] { "piece_beehive" }.Concat(Apiary.Hives.Select(h => h.Id)).ToList();
            var placed = new Dictionary<string, GameObject>();
            // Positions are centered on the row: with four prefabs the offsets are -1.5, -0.5, 0.5
            // and 1.5 times 2.6 m, that is -3.9 m to 3.9 m.
            for (int i = 0; i < prefabs.Count; i++)
                placed[prefabs[i]] = WorldTest.Place(prefabs[i], center + right * ((i - (prefabs.Count - 1) / 2f) * 2.6f), Quaternion.LookRotation(forward));
            yield return new WaitForSeconds(3f);

            // Bezugshöhe der Kamera ist der Boden am Standort.
            center.y = ZoneSystem.instance.GetGroundHeight(center);
            // The camera stands 9 m toward the player's side and 2.6 m above the ground, aimed at
            // 1 m above the center, with a 55 degree field of view.
            WorldTest.Photo("bienenstock", center + forward * 9f + Vector3.up * 2.6f, center + Vector3.up, 55f);

            // The hive at index 1 serves as the crowned example for the close-up photo and the
            // hover check. Placement may have returned nothing, hence the bool test.
            GameObject crowned = placed[Apiary.Hives[1].Id];
            if (crowned)
            {
                Vector3 p = crowned.transform.position;
                WorldTest.Photo("bienenstock_krone", p + forward * 2.2f + Vector3.up * 2.5f, p + Vector3.up * 1.55f, 45f);
                CheckHover(crowned.GetComponent<Beehive>());
            }

            // The hive at index 0 is used for the production measurement.
            GameObject tempered = placed[Apiary.Hives[0].Id];
            if (tempered && tempered.GetComponent<Beehive>())
                yield return Production(player, tempered.GetComponent<Beehive>(), Apiary.Hives[0]);
            else WorldTest.Fail($"{Apiary.Hives[0].Id} ließ sich nicht aufstellen, Honig-Takt nicht geprüft");

            // Destroyed objects still show up in the dictionary as Unity null; the bool test
            // filters them out.
            foreach (GameObject go in placed.Values.Where(go => go)) ZNetScene.instance.Destroy(go);
        }

        // Hover-Text des leeren Stocks: übersetzt und ohne offene Schlüssel.
        private static void CheckHover(Beehive hive)
        {
            // A hive without a Beehive component produces no result at all.
            if (!hive) return;
            string hover = hive.GetHoverText() ?? string.Empty;
            string text = Localization.instance.Localize(hive.m_name);
            // Only the first line of the hover text is quoted in the messages.
            string first = hover.Split('\n')[0];
            // Passes only when the localized name is translated, appears in the hover text, and no
            // "$" token remains anywhere in it.
            if (!Untranslated(text) && hover.Contains(text) && !hover.Contains("$")) WorldTest.Ok($"Hover-Text des leeren Stocks: '{first}'");
            else WorldTest.Fail($"Hover-Text des Stocks: '{first}' (Name '{text}')");
        }

        /// <summary>
        /// Holds the hive, its ZDO, its definition and its position, shared by the repeated Age
        /// calls and by the OwnHoney filter.
        /// </summary>
        private sealed class HiveProbe
        {
            public ZDO zdo;
            public Beehive hive;
            public Apiary.HiveDef def;
            public Vector3 position;

            /// <summary>
            /// Simulates a hive left alone for the given number of seconds. It backdates the last
            /// update time, clears progress and stored level, lets the hive update, and returns the
            /// resulting level. Because each call resets the level, consecutive calls do not
            /// accumulate.
            /// </summary>
            public int Age(double seconds)
            {
                // Die Serverzeit muss weiter sein als der Zeitsprung, sonst läge der letzte Takt vor dem Start.
                if (ZNet.instance.GetTimeSeconds() < seconds + 60d) ZNet.instance.SetNetTime(seconds + 600d);
                // The last time is set to the current network time minus the requested span,
                // expressed in ticks.
                zdo.Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks - System.TimeSpan.FromSeconds(seconds).Ticks);
                zdo.Set(ZDOVars.s_product, 0f);
                zdo.Set(ZDOVars.s_level, 0);
                // UpdateBees is called directly so the aged state is evaluated at once instead of
                // on the hive's own schedule.
                hive.UpdateBees();
                return zdo.GetInt(ZDOVars.s_level);
            }

            /// <summary>
            /// Matches drops by name prefix, so spawned copies with suffixed names still count, and
            /// only within 10 m of the hive (a squared distance below 100).
            /// </summary>
            public bool OwnHoney(ItemDrop d) => d && d.name.StartsWith(def.Honey, System.StringComparison.Ordinal)
                && (d.transform.position - position).sqrMagnitude < 100f;
        }

        /// <summary>
        /// Measures honey production on a placed hive by aging its ZDO, then harvests once and
        /// counts the drops lying around it.
        /// </summary>
        private static IEnumerator Production(Player player, Beehive hive, Apiary.HiveDef def)
        {
            var probe = new HiveProbe { hive = hive, def = def };
            ZNetView view = probe.hive.GetComponent<ZNetView>();
            probe.zdo = view ? view.GetZDO() : null;
            // Without a ZDO the times cannot be rewritten, so the measurement is abandoned with a
            // failure.
            if (probe.zdo == null) { WorldTest.Fail($"{probe.def.Id}: aufgestellter Stock ohne ZDO"); yield break; }
            probe.position = probe.hive.transform.position;
            Heightmap.Biome start = Heightmap.FindBiome(probe.position);
            // The cover at the hive's cover point is only reported here; it takes no part in the
            // pass condition.
            Cover.GetCoverForPoint(probe.hive.m_coverPoint.position, out float cover, out _, 0.5f);
            WorldTest.Info($"{probe.def.Id} steht in {start}, Deckung am Platz {cover:P0} (erlaubt bis {probe.def.MaxCover:P0})");

            // Steht der Stock außerhalb seines Bioms, darf nach drei Stunden kein Honig entstehen.
            bool wrongBiome = (start & probe.def.Biomes) == 0;
            // 10800 s is the three hours named in the comment above. The test runs only when the
            // spot lies outside the hive's biomes; otherwise the value stays 0.
            int wrongSpot = wrongBiome ? probe.Age(10800) : 0;

            // Für die Messung gilt das Biom des Platzes als erlaubt, die Deckungsgrenze wird auf 0 gesetzt.
            probe.hive.m_biome |= start;
            probe.hive.m_maxCover = 0f;
            // Two production intervals plus a 60 s margin should give a level of exactly 2. For
            // example, 1200 s per honey gives 2460 s, reported as 41 min.
            float twoIntervals = probe.def.SecondsPerHoney * 2 + 60f;
            int normal = probe.Age(twoIntervals);
            // MaxHoney plus 14 intervals is far longer than needed to fill the hive, so the level
            // must be capped at MaxHoney. With 1200 s and a maximum of 4, this is 21600 s.
            int full = probe.Age(probe.def.SecondsPerHoney * (probe.def.MaxHoney + 14));

            // Einmal ernten; gezählt wird der Honig, der um den Stock herum liegt.
            probe.hive.Interact(player, false, false);
            // The wait gives the harvested items time to spawn as drops before they are searched.
            yield return new WaitForSeconds(1f);
            var left = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(probe.OwnHoney).ToList();
            int harvested = left.Sum(d => d.m_itemData.m_stack);
            // After the harvest the stored level must be back at 0.
            int leftover = probe.zdo.GetInt(ZDOVars.s_level);
            // The counted drops are removed so they cannot be counted again by a later run.
            foreach (ItemDrop drop in left) ZNetScene.instance.Destroy(drop.gameObject);

            // Every part must hold: no honey in the wrong biome, 2 after two intervals, full at
            // the maximum, the full amount harvested and an empty hive afterwards.
            if (wrongSpot == 0 && normal == 2 && full == probe.def.MaxHoney && harvested == probe.def.MaxHoney && leftover == 0)
                WorldTest.Ok($"{probe.def.Id}: {(wrongBiome ? $"in {start} nach 3 h kein Honig, " : string.Empty)}im eigenen Biom nach {twoIntervals / 60f:0} min 2, "
                    + $"nach langer Abwesenheit {full} (voll), geerntet {harvested}× {probe.def.Honey}");
            else WorldTest.Fail($"{probe.def.Id}: im falschen Biom {wrongSpot} (soll 0), nach {twoIntervals / 60f:0} min {normal} (soll 2), "
                + $"voll {full} (soll {probe.def.MaxHoney}), geerntet {harvested} (soll {probe.def.MaxHoney}), danach im Stock {leftover}");
        }

        // ------------------------------------------------------------------
        // Moorhexe: die Bienenkönigin erst mit dem Bonemass
        // ------------------------------------------------------------------

        private static Trader.TradeItem QueenOffer(Trader trader) =>
            trader.GetAvailableItems().FirstOrDefault(t => t.m_prefab && t.m_prefab.name == "QueenBee");

        /// <summary>
        /// Spawns a bog witch 30 m to the player's left and compares her offer list with the
        /// defeated_bonemass key removed and then set. Afterwards it restores the key state and
        /// destroys the trader.
        /// </summary>
        private static IEnumerator CheckBogWitch(Player player)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("BogWitch");
            if (!prefab || !prefab.GetComponent<Trader>()) { WorldTest.Fail("Moorhexe: Händler-Prefab BogWitch fehlt"); yield break; }
            GameObject go = Object.Instantiate(prefab, player.transform.position - player.transform.right * 30f, Quaternion.identity);
            // One frame passes so the freshly instantiated trader is set up before it is queried.
            yield return null;
            Trader witch = go.GetComponent<Trader>();
            ZoneSystem zones = ZoneSystem.instance;
            // The original key state is remembered so the world is left as it was found.
            bool hadKey = zones.GetGlobalKey("defeated_bonemass");
            zones.RemoveGlobalKey("defeated_bonemass");
            yield return new WaitForSeconds(0.5f);
            Trader.TradeItem before = QueenOffer(witch);
            zones.SetGlobalKey("defeated_bonemass");
            yield return new WaitForSeconds(0.5f);
            bool key = zones.GetGlobalKey("defeated_bonemass");
            Trader.TradeItem after = QueenOffer(witch);
            // The key is removed again only if it was originally absent. If it was present, the
            // SetGlobalKey call above has already restored it.
            if (!hadKey) zones.RemoveGlobalKey("defeated_bonemass");
            ZNetScene.instance.Destroy(go);
            // Passes only when the queen bee is missing without the key and present with it, at a
            // price of 150, a stack of 1, and with both a tooltip and buy effects set.
            if (key && before == null && after != null && after.m_price == 150 && after.m_stack == 1
                && after.m_tooltip != null && after.m_buyPlayerEffects != null)
                WorldTest.Ok($"Moorhexe: Bienenkönigin erst mit {"defeated_bonemass"}, {after.m_price} Gold");
            else WorldTest.Fail($"Moorhexe: Bienenkönigin ohne Schlüssel im Laden {before != null}, mit Schlüssel {after != null} "
                + $"(Schlüssel gesetzt {key}), Preis {after?.m_price}, Stapel {after?.m_stack}");
        }
    }
}
