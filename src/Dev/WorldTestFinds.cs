/*
 * Runs an in-game self-test of the wild-grown hiding spots and dungeon finds, and reports each
 * result through WorldTest.Ok, Fail or Info. It first makes synchronous checks of the habitat
 * table, the Harmony patches, the find prefabs and the troll cave template. It then runs three
 * coroutines in turn that spawn a pine, a rock, candidates, a makeshift room and a larder near the
 * player, and judge where those objects end up. Every spawned GameObject and ghost ZDO goes into
 * two shared lists, which a finally block hands to Cleanup. Step isolates each synchronous check
 * and Guard each coroutine, so one crash ends only that part.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    // Welt-Test für Verstecke und Funde: Standort-Tabelle, Eingriffe, Fund-Prefabs, Trollhöhle,
    // Platzierung an Baum und Fels, Funde in Räumen und der Troll-Vorrat.
    internal static class WorldTestFinds
    {
        /// <summary>
        /// Put in front of every report line so that these results can be told apart in the
        /// WorldTest output.
        /// </summary>
        private const string Prefix = "Verstecke";
        /// <summary>
        /// The pickable bark that the placement test uses as a candidate, and the item name it
        /// searches for on the ground after the pine is felled.
        /// </summary>
        private const string Bark = "KM_Pickable_PineBark", BarkItem = "KM_PineBark";

        /// <summary>
        /// Entry coroutine. Every later step dereferences ZNetScene.instance and
        /// ZoneSystem.instance, so without a player or a world it reports one failure and stops.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            if (!player || !ZNetScene.instance || !ZoneSystem.instance)
            {
                WorldTest.Fail(Prefix + ": Spieler oder Welt fehlt");
                yield break;
            }
            // The table, patch, prefab and cave checks run synchronously before anything is
            // spawned, so their results do not depend on the spawned test objects.
            Step("Tabelle", CheckTable);
            Step("Eingriffe", CheckPatches);
            Step("Fund-Prefabs", CheckFindPrefabs);
            Step("Trollhöhle", CheckTrollCave);
            // Both lists are filled by the coroutines below, even with objects that are destroyed
            // later. Cleanup skips destroyed or invalid entries.
            var spawned = new List<GameObject>();
            var ghosts = new List<ZDO>();
            try
            {
                // A yielded IEnumerator runs as a nested coroutine, so the three checks run one
                // after another. Guard turns an exception in one of them into a failure report and
                // then lets the next one start.
                yield return Guard(CheckPlacement(player, spawned, ghosts));
                yield return Guard(CheckDungeon(player, spawned, ghosts));
                yield return Guard(CheckLarder(player, spawned));
            }
            finally
            {
                Step("Aufräumen", () => Cleanup(spawned, ghosts));
            }

            // Reported after the cleanup, so the statistics include the candidates this test
            // created.
            WorldTest.Info(Prefix + " – Wildwuchs-Kandidaten seit Spielstart: " + Habitat.StatsText());
        }

        // Ein Schritt, der abstürzt, beendet nur sich selbst; das Aufräumen danach läuft.
        private static void Step(string name, System.Action action)
        {
            // The exception's full text, stack trace included, goes into the failure line. Then
            // control returns to the caller, which carries on with the next step.
            try { action(); }
            catch (System.Exception e) { WorldTest.Fail(Prefix + " – Schritt '" + name + "' abgestürzt: " + e); }
        }

        /// <summary>
        /// Steps the inner routine by hand because C# forbids a yield return inside a try block
        /// that has a catch clause. MoveNext is therefore called inside the try and its Current is
        /// yielded outside it. Whatever the inner routine yields, such as WaitForSeconds, is passed
        /// on to Unity unchanged.
        /// </summary>
        private static IEnumerator Guard(IEnumerator routine)
        {
            while (true)
            {
                bool ok;
                try { ok = routine.MoveNext(); }
                catch (System.Exception e) { WorldTest.Fail(Prefix + " – Ablauf abgestürzt: " + e); break; }
                // MoveNext returning false means the inner routine has run to its end.
                if (!ok) break;
                yield return routine.Current;
            }
        }

        /// <summary>
        /// Keeps x and z and replaces y with the terrain height, so every test object starts
        /// exactly on the ground.
        /// </summary>
        private static Vector3 OnGround(Vector3 position)
        {
            position.y = ZoneSystem.instance.GetGroundHeight(position);
            return position;
        }

        // Legt einen Kandidaten an: im Wildwuchs-Durchgang (mit Setzen) oder wie ein normales
        // Instantiate außerhalb des Durchgangs.
        private static GameObject Candidate(List<GameObject> spawned, string id, Vector3 position, bool inPass, int seed)
        {
            // A missing prefab is reported and gives null. With inPass the Instantiate and
            // SettlePending run between BeginPass and EndPass, and the finally makes sure the pass
            // is closed even if either call throws. The returned object may already be destroyed
            // by the settling, which the checks detect through Unity's bool conversion.
            GameObject prefab = ZNetScene.instance.GetPrefab(id);
            if (!prefab) { WorldTest.Fail(Prefix + ": Prefab " + id + " fehlt"); return null; }
            GameObject go;
            if (inPass)
            {
                Habitat.BeginPass();
                try { go = Object.Instantiate(prefab, OnGround(position), Quaternion.identity); Habitat.SettlePending(seed); }
                finally { Habitat.EndPass(); }
            }
            else
                go = Object.Instantiate(prefab, OnGround(position), Quaternion.identity);
            // Added before the caller inspects it. A candidate that the settling removed stays in
            // the list as a destroyed reference, and Cleanup filters it out.
            spawned.Add(go);
            return go;
        }

        // Wie der Durchgang einen Geister-Kandidaten anlegt: das Objekt lebt nur für das Setzen,
        // der ZDO bleibt zur Prüfung beim Laden übrig.
        private static ZDO GhostCandidate(string id, Vector3 position, int seed)
        {
            // Returns null without a report when the prefab is missing. Ghost init brackets the
            // whole pass, and FinishGhostInit runs after EndPass in the same finally. The ZDO is
            // read while the object still exists. After Object.Destroy only that ZDO is kept, and
            // the test later expects ZNetScene to load an instance from it.
            GameObject prefab = ZNetScene.instance.GetPrefab(id);
            if (!prefab) return null;
            GameObject go = null;
            ZNetView.StartGhostInit();
            try { Habitat.BeginPass(); go = Object.Instantiate(prefab, OnGround(position), Quaternion.identity); Habitat.SettlePending(seed); }
            finally { Habitat.EndPass(); ZNetView.FinishGhostInit(); }
            ZNetView zn = go.GetComponent<ZNetView>();
            ZDO zdo = zn ? zn.GetZDO() : null;
            Object.Destroy(go);
            return zdo;
        }

        /// <summary>
        /// Ghost ZDOs go first. If ZNetScene has already loaded an instance, that instance is
        /// destroyed through ZNetScene; otherwise the bare ZDO is destroyed through ZDOMan.
        /// Networked spawned objects go through ZNetScene.Destroy, and plain ones, such as the test
        /// room, through Object.Destroy.
        /// </summary>
        private static void Cleanup(List<GameObject> spawned, List<ZDO> ghosts)
        {
            foreach (ZDO ghost in ghosts.Where(z => z != null && z.IsValid()))
            {
                ZNetView zn = ZNetScene.instance.FindInstance(ghost);
                if (zn) ZNetScene.instance.Destroy(zn.gameObject); else ZDOMan.instance.DestroyZDO(ghost);
            }
            foreach (GameObject go in spawned.Where(g => g))
            {
                if (go.GetComponent<ZNetView>()) ZNetScene.instance.Destroy(go);
                else Object.Destroy(go);
            }
        }

        // Für jede Pflanze mit Standort die Standort-Tabelle mit Pflanzen und Prefabs abgleichen.
        private static void CheckTable()
        {
            // Checks every table entry against the plant definitions and the registered prefabs. A
            // plant counts as plantable if its PouchCost is above zero or any crop uses its item
            // as seed, and a plantable plant must have no entry. The HabitatSnap component and the
            // table rule must also agree: the rule that TryGetRule returns must equal the entry's
            // rule.
            var plants = ContentLoader.Plants.ToList();
            var bad = new List<string>();
            foreach (var pair in Habitat.Table)
            {
                PlantDef def = plants.FirstOrDefault(p => p.Id == pair.Key);
                GameObject prefab = ZNetScene.instance.GetPrefab(pair.Key);
                if (def == null || !prefab) { bad.Add(pair.Key + ": Pflanze oder Prefab fehlt"); continue; }
                bool pouch = def.PouchCost > 0 || ContentLoader.Crops.Any(c => c.Seed == def.Item);
                if (pouch) { bad.Add(pair.Key + ": pflanzbar, darf kein Versteck haben"); continue; }
                // Komponente am Prefab und Regel in der Tabelle müssen übereinstimmen.
                if (!prefab.GetComponent<HabitatSnap>()
                    || !Habitat.TryGetRule(pair.Key, out HabitatRule rule) || rule != pair.Value.Rule)
                    bad.Add(pair.Key + ": Standort-Regel hängt nicht am Prefab");
                // Spawn values must allow at least one group. Max 0, GroupSizeMin 0, or Min 3 with
                // Max 2 all count as unusable.
                if (def.Spawn.Max <= 0f || def.Spawn.GroupSizeMin < 1 || def.Spawn.GroupSizeMax < def.Spawn.GroupSizeMin)
                    bad.Add(pair.Key + ": Wildwuchs-Werte unbrauchbar (Max " + def.Spawn.Max
                        + ", Gruppe " + def.Spawn.GroupSizeMin + "–" + def.Spawn.GroupSizeMax + ")");
            }
            // The reverse check: plantable plants whose prefab carries HabitatSnap. Any such count
            // above zero fails the whole table check, even when no entry was bad.
            int pouchable = plants.Where(p => p.PouchCost > 0).Select(p => ZNetScene.instance.GetPrefab(p.Id))
                .Count(prefab => prefab && prefab.GetComponent<HabitatSnap>());
            if (bad.Count == 0 && pouchable == 0)
                WorldTest.Ok(Prefix + ": " + Habitat.Table.Count + " von " + plants.Count + " Wildpflanzen haben einen Standort "
                    + "(" + Habitat.Table.Count(p => p.Value.Rule.Kind == HabitatKind.TreeTrunk) + " am Stamm, "
                    + Habitat.Table.Count(p => p.Value.Rule.Kind == HabitatKind.TreeFoot) + " am Baumfuß, "
                    + Habitat.Table.Count(p => p.Value.Rule.Kind == HabitatKind.RockSide) + " am Fels), keine pflanzbare darunter");
            else
                WorldTest.Fail(Prefix + " – Tabelle: " + string.Join("; ", bad) + "; pflanzbare Sträucher mit Regel: " + pouchable);
        }

        /// <summary>
        /// With no argument types the method is looked up by name only; otherwise the exact
        /// overload is looked up. A method that cannot be found, or one with no patch owned by
        /// "elvatec.valheim", gives false.
        /// </summary>
        private static bool Patched(System.Type type, string method, params System.Type[] arguments)
        {
            MethodInfo target = arguments.Length == 0
                ? AccessTools.Method(type, method)
                : AccessTools.Method(type, method, arguments);
            HarmonyLib.Patches patches = target != null ? Harmony.GetPatchInfo(target) : null;
            return patches != null && patches.Owners.Contains("elvatec.valheim");
        }

        private static void CheckPatches()
        {
            var missing = new List<string>();
            // Wildwuchs, Orte und Gewölbe.
            if (!Patched(typeof(ZoneSystem), "PlaceVegetation")) missing.Add("ZoneSystem.PlaceVegetation");
            if (!Patched(typeof(ZoneSystem), "SpawnLocation")) missing.Add("ZoneSystem.SpawnLocation");
            // DungeonGenerator.Generate is looked up by its (int, SpawnMode) signature, so the
            // check applies to that overload.
            if (!Patched(typeof(DungeonGenerator), "Generate", typeof(int), typeof(ZoneSystem.SpawnMode)))
                missing.Add("DungeonGenerator.Generate");
            if (!Patched(typeof(DungeonGenerator), "Save")) missing.Add("DungeonGenerator.Save");
            // Der Wildwuchs-Durchgang darf hier nicht mehr offen stehen.
            if (missing.Count == 0 && !Habitat.InVegetationPass)
                WorldTest.Ok(Prefix + ": Eingriffe in Wildwuchs, Orte und Gewölbe sitzen");
            else WorldTest.Fail(Prefix + " – Eingriffe fehlen: " + string.Join(", ", missing)
                + " (Durchgang offen: " + Habitat.InVegetationPass + ")");
        }

        // Ein Fund-Prefab muss pflückbar, mit Item, Nachwachsen und Ausblende-Objekt, dauerhaft
        // und ohne StaticPhysics oder Standort-Regel sein.
        private static string FindProblem(GameObject prefab, string id)
        {
            // The prefab argument is only tested for null. The object actually checked is the one
            // ZNetScene has registered under the id. Returns null when every rule holds, otherwise
            // the first failing rule as a short text.
            GameObject child = prefab ? ZNetScene.instance.GetPrefab(id) : null;
            Pickable pick = child ? child.GetComponent<Pickable>() : null;
            ZNetView zn = child ? child.GetComponent<ZNetView>() : null;
            if (!pick || !zn) return id + ": Prefab fehlt";
            if (!pick.m_itemPrefab || !pick.m_itemPrefab.GetComponent<ItemDrop>() || pick.m_respawnTimeMinutes <= 0f
                || !pick.m_hideWhenPicked)
                return id + ": Item, Nachwachsen oder Ausblende-Objekt fehlt";
            if (!zn.m_persistent || child.GetComponent<StaticPhysics>() || child.GetComponent<HabitatSnap>())
                return id + ": nicht dauerhaft, oder StaticPhysics/Standort-Regel noch dran";
            return null;
        }

        private static void CheckFindPrefabs()
        {
            // Collects one problem text per find definition that breaks a rule. Finds that pass
            // add nothing.
            var bad = HabitatFinds.Finds.Select(f => FindProblem(f.Prefab, f.Id)).Where(p => p != null).ToList();
            // Der Troll-Vorrat: Bärenfett als Item, Boden-Helfer und ein übersetzter Name.
            string problem = FindProblem(HabitatFinds.Larder, "KM_Find_TrollLarder");
            // The larder's item, floor helper and name are checked only when its basic prefab
            // check passed. A localized name starting with "[" counts as untranslated.
            if (problem != null) bad.Add(problem);
            else if (HabitatFinds.Larder.GetComponent<Pickable>().m_itemPrefab.name != "KM_BearFat"
                || !HabitatFinds.Larder.GetComponent<HabitatFloorSnap>()
                || Localization.instance.Localize("$" + ContentLoader.Token("KM_Find_TrollLarder")).StartsWith("["))
                bad.Add("Troll-Vorrat: Item, Name oder Boden-Helfer falsch");
            // FindFor on a definition's own themes must return that same definition. Wanted must
            // cap at Max for 1000, and for 0 it must give at most 1.
            foreach (var def in HabitatFinds.Finds)
            {
                if (HabitatFinds.FindFor(def.Themes) != def || HabitatFinds.Wanted(def, 1000) != def.Max
                    || HabitatFinds.Wanted(def, 0) > 1)
                    bad.Add(def.Id + ": Thema oder Anzahl falsch");
            }
            // The goblin camp and meadows village themes, combined into one value, must match no
            // find at all.
            if (HabitatFinds.FindFor(Room.Theme.GoblinCamp | Room.Theme.MeadowsVillage) != null)
                bad.Add("Lager und Dörfer dürfen keine Funde bekommen");
            if (bad.Count == 0)
                WorldTest.Ok(Prefix + ": Fund-Prefabs vorhanden – "
                    + string.Join(", ", HabitatFinds.Finds.Select(f => f.Themes + " → " + f.Prefab.GetComponent<Pickable>().m_itemPrefab.name))
                    + ", Trollhöhle → KM_BearFat");
            else WorldTest.Fail(Prefix + " – Fund-Prefabs: " + string.Join("; ", bad));
        }

        // Die Trollhöhle selbst: in ihrer Vorlage müssen sich Stellen für den Vorrat finden.
        private static void CheckTrollCave()
        {
            // Takes the first enabled location that IsTrollCave accepts. Markers are read at the
            // zero position with no rotation, so the reported spots and centre are in the
            // template's own coordinates.
            ZoneSystem.ZoneLocation loc = ZoneSystem.instance.m_locations.FirstOrDefault(l => l != null && l.m_enable
                && HabitatFinds.IsTrollCave(l));
            if (loc == null) { WorldTest.Fail(Prefix + ": kein Ort namens TrollCave… in der Ortsliste"); return; }
            var spots = HabitatFinds.LarderMarkers(loc, Vector3.zero, Quaternion.identity, out Vector3 centre);
            if (spots.Count > 0)
                WorldTest.Ok(Prefix + ": Trollhöhle '" + loc.m_prefabName + "' hat " + spots.Count + " Stellen für den Vorrat "
                    + "(erste bei " + spots[0].ToString("0.0") + ", Schwerpunkt " + centre.ToString("0.0") + ")");
            else WorldTest.Fail(Prefix + ": Trollhöhle '" + loc.m_prefabName + "' – weder Truhen noch Pflückbares in der Vorlage gefunden");
        }

        // Kiefer und Fels vor dem Spieler: Rinde am Stamm, Steinpilz am Baumfuß, Moos am Fels,
        // Kandidaten ohne Baum oder ohne Durchgang, ein Geister-Kandidat und zum Schluss das Fällen.
        private static IEnumerator CheckPlacement(Player player, List<GameObject> spawned, List<ZDO> ghosts)
        {
            // forward is flattened and normalized so that all offsets stay horizontal. Cross(up,
            // forward) points to the player's right. The test area is centred 30 m behind the
            // player and cleared within 24 m.
            Vector3 forward = player.transform.forward; forward.y = 0f; forward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            Vector3 origin = player.transform.position - forward * 30f;
            WorldTest.Clear(origin, 24f);
            yield return new WaitForSeconds(1f);

            GameObject tree = WorldTest.Place("Pinetree_01", origin - side * 6f, Quaternion.identity);
            // Uses the first of three rock prefabs that the scene knows, or no rock at all. The
            // moss check then reports a failure.
            string rockId = new[] { "Rock_3", "Rock_4", "Rock_7" }.FirstOrDefault(n => ZNetScene.instance.GetPrefab(n));
            GameObject rock = rockId != null ? WorldTest.Place(rockId, origin + side * 5f, Quaternion.identity) : null;
            // rock may be null here. Cleanup skips null entries.
            spawned.Add(tree);
            spawned.Add(rock);
            yield return new WaitForSeconds(0.5f);
            // Every later check measures against this TreeBase, so without it the whole routine
            // stops.
            TreeBase trunk = tree ? tree.GetComponent<TreeBase>() : null;
            if (!trunk) { WorldTest.Fail(Prefix + ": Testkiefer fehlt oder ist kein TreeBase"); yield break; }
            // Informational only: lists the collider layers of the pine and the rock, to help
            // diagnose a candidate that found no anchor.
            WorldTest.Info(Prefix + ": Kollider der Kiefer auf Ebene "
                + string.Join("/", tree.GetComponentsInChildren<Collider>().Select(c => LayerMask.LayerToName(c.gameObject.layer)).Distinct())
                + (rock ? ", " + rockId + " auf " + string.Join("/", rock.GetComponentsInChildren<Collider>().Select(c => LayerMask.LayerToName(c.gameObject.layer)).Distinct()) : ", kein Testfels"));

            // Candidates around the trunk foot, each with its own seed: bark 3 m to the right in a
            // pass (expected on the trunk), cep 3 m to the left (expected at the foot), bark 3 m
            // ahead without a pass (expected untouched), and bark 10.5 m behind in a pass
            // (expected removed, since no tree is in reach).
            Vector3 foot = tree.transform.position;
            HabitatRule barkRule = Habitat.Table[Bark].Rule;
            GameObject barkOnTrunk = Candidate(spawned, Bark, foot + side * 3f, true, 101);
            GameObject cepOnTrunk = Candidate(spawned, "KM_Pickable_Cep", foot - side * 3f, true, 102);
            // The grounded position is stored so the untouched candidate can be compared against
            // it within 1 cm.
            Vector3 barkSpot = OnGround(foot + forward * 3f);
            GameObject barkFree = Candidate(spawned, Bark, barkSpot, false, 0);
            GameObject barkFar = Candidate(spawned, Bark, foot - forward * 10.5f, true, 103);
            // Der Geister-Kandidat nah am Stamm: nur sein ZDO bleibt, geprüft wird, was daraus geladen wird.
            ZDO barkGhost = GhostCandidate(Bark, foot - side * 2f + forward * 2f, 104);
            ghosts.Add(barkGhost);
            // The moss starts 7 m to the right of the rock's centre. That is about 12 m right of
            // the test centre, and it has to move toward the rock to pass.
            Vector3 mossPoint = rock ? OnGround(rock.transform.position + side * 7f) : Vector3.zero;
            GameObject mossOnRock = rock ? Candidate(spawned, "KM_Pickable_IcelandMoss", mossPoint, true, 105) : null;

            // Baum und Kandidat im selben Durchgang erzeugt: die Rinde muss den eben erst
            // erzeugten Baum finden.
            GameObject createdTree, createdBark;
            // The tree and the bark are created inside one pass before SettlePending, so the bark
            // can only find a tree that was instantiated in the same frame.
            Habitat.BeginPass();
            try
            {
                Vector3 newTree = OnGround(origin + forward * 9f);
                createdTree = Object.Instantiate(ZNetScene.instance.GetPrefab("Pinetree_01"), newTree, Quaternion.identity);
                createdBark = Object.Instantiate(ZNetScene.instance.GetPrefab(Bark),
                    OnGround(newTree + side * 3f), Quaternion.identity);
                Habitat.SettlePending(106);
            }
            finally { Habitat.EndPass(); }
            spawned.Add(createdTree); spawned.Add(createdBark);
            // Gives the settling, and the loading of the ghost ZDO, time before anything is
            // measured.
            yield return new WaitForSeconds(2f);

            // Am Baum: Rinde an der Außenseite des Stamms, Ort im ZDO, fällt nicht.
            if (!barkOnTrunk) WorldTest.Fail(Prefix + ": Rinde am Stamm – Kandidat wurde entfernt (Kiefer nicht als Anker erkannt?)");
            else
            {
                // outward is the horizontal offset from the trunk axis, and height is the rise
                // above the foot. To pass, the bark needs state 2, a height inside the rule ±0.05
                // (for a rule of 0.8 to 1.5, a height of 1.55 passes and 1.56 fails), 0.05 to 1.5
                // m from the axis, the same TreeBase from TreeAt, an up vector within about 60° of
                // outward (dot above 0.5), a ZDO position within 1 cm, and no falling
                // StaticPhysics.
                Vector3 outward = barkOnTrunk.transform.position - foot;
                float height = outward.y;
                outward.y = 0f;
                bool onTheTree = HabitatPlacer.TreeAt(barkOnTrunk.transform.position) == trunk;
                float dot = Vector3.Dot(barkOnTrunk.transform.up, outward.normalized);
                Vector3 fixedSpot = barkOnTrunk.GetComponent<ZNetView>().GetZDO().GetPosition();
                StaticPhysics physics = barkOnTrunk.GetComponent<StaticPhysics>();
                if (HabitatSnap.StateOf(barkOnTrunk) == 2 && height >= barkRule.MinHeight - 0.05f && height <= barkRule.MaxHeight + 0.05f
                    && outward.magnitude > 0.05f && outward.magnitude < 1.5f && onTheTree && dot > 0.5f
                    && (fixedSpot - barkOnTrunk.transform.position).magnitude < 0.01f && (!physics || !physics.m_fall))
                    WorldTest.Ok(Prefix + ": Rinde sitzt am Kiefernstamm (Höhe " + height.ToString("0.00")
                        + " m, " + outward.magnitude.ToString("0.00") + " m von der Achse, zeigt nach außen, Ort im ZDO, fällt nicht)");
                else WorldTest.Fail(Prefix + ": Rinde am Stamm – Zustand " + HabitatSnap.StateOf(barkOnTrunk) + ", Höhe " + height.ToString("0.00")
                    + " (soll " + barkRule.MinHeight + "–" + barkRule.MaxHeight + "), Achsabstand " + outward.magnitude.ToString("0.00")
                    + ", am Baum " + onTheTree + ", nach außen " + dot.ToString("0.00")
                    + ", ZDO-Abweichung " + (fixedSpot - barkOnTrunk.transform.position).magnitude.ToString("0.00")
                    + ", StaticPhysics fällt " + (physics && physics.m_fall));
                // The camera sits 2.4 m out along the bark's up vector and 0.5 m higher, looking
                // back at the bark.
                WorldTest.Photo("versteck_stamm", barkOnTrunk.transform.position + barkOnTrunk.transform.up * 2.4f + Vector3.up * 0.5f,
                    barkOnTrunk.transform.position, 45f);
            }
            if (createdBark && HabitatSnap.StateOf(createdBark) == 2
                && HabitatPlacer.TreeAt(createdBark.transform.position) == createdTree.GetComponent<TreeBase>())
                WorldTest.Ok(Prefix + ": Baum und Kandidat aus demselben Durchgang – die Rinde findet den eben erst erzeugten Baum");
            else WorldTest.Fail(Prefix + ": Baum und Kandidat aus demselben Durchgang – Rinde vorhanden "
                + (bool)createdBark + ", Zustand " + (createdBark ? HabitatSnap.StateOf(createdBark) : -1)
                + ". Frisch erzeugte Kollider sind für die Umkreis-Abfrage dann noch nicht sichtbar: "
                + "in neuen Gebieten fänden die Kandidaten keine Anker");
            // Am Baumfuß: der Steinpilz, am Boden.
            if (!cepOnTrunk) WorldTest.Fail(Prefix + ": Steinpilz am Baumfuß – Kandidat wurde entfernt");
            else
            {
                // The cep must report state 1. It must also stand between 0.3 and 3 m from the
                // axis horizontally, and within 0.1 m of the terrain height.
                Vector3 outward = cepOnTrunk.transform.position - foot;
                outward.y = 0f;
                float gap = cepOnTrunk.transform.position.y - ZoneSystem.instance.GetGroundHeight(cepOnTrunk.transform.position);
                if (HabitatSnap.StateOf(cepOnTrunk) == 1 && outward.magnitude > 0.3f && outward.magnitude < 3f && Mathf.Abs(gap) < 0.1f)
                    WorldTest.Ok(Prefix + ": Steinpilz steht am Baumfuß (" + outward.magnitude.ToString("0.00") + " m von der Stammachse, am Boden)");
                else WorldTest.Fail(Prefix + ": Steinpilz am Baumfuß – Zustand " + HabitatSnap.StateOf(cepOnTrunk)
                    + ", Achsabstand " + outward.magnitude.ToString("0.00") + ", über dem Boden " + gap.ToString("0.00"));
            }
            // Ohne Baum in Reichweite, ohne Durchgang.
            if (barkFar) WorldTest.Fail(Prefix + ": Kandidat ohne Baum steht noch (Zustand " + HabitatSnap.StateOf(barkFar) + ")");
            else WorldTest.Ok(Prefix + ": Kandidat ohne Baum in Reichweite wurde entfernt");
            // Outside a pass the candidate must keep state 0 and stay within 1 cm of where it was
            // spawned.
            if (barkFree && HabitatSnap.StateOf(barkFree) == 0 && (barkFree.transform.position - barkSpot).magnitude < 0.01f)
                WorldTest.Ok(Prefix + ": Rinde ohne Wildwuchs-Durchgang (Konsole, Setzling, Spielstand) bleibt, wo sie ist");
            else WorldTest.Fail(Prefix + ": Rinde ohne Durchgang – vorhanden " + (bool)barkFree
                + ", Zustand " + (barkFree ? HabitatSnap.StateOf(barkFree) : -1) + ", bewegt "
                + (barkFree ? (barkFree.transform.position - barkSpot).magnitude : 0f).ToString("0.00") + " m");

            // Der Geister-Kandidat: was aus seinem ZDO geladen ist, muss am Stamm sitzen.
            ZNetView ghostView = barkGhost != null && barkGhost.IsValid() ? ZNetScene.instance.FindInstance(barkGhost) : null;
            // The instance that ZNetScene loaded from the ghost ZDO must report state 2, resolve
            // to the test pine, and stand at the ZDO's stored position.
            if (ghostView && HabitatSnap.StateOf(ghostView.gameObject) == 2
                && HabitatPlacer.TreeAt(ghostView.transform.position) == trunk
                && (ghostView.transform.position - barkGhost.GetPosition()).magnitude < 0.01f)
                WorldTest.Ok(Prefix + ": Geister-Kandidat – aus dem ZDO geladen sitzt die Rinde am Stamm und bleibt dort");
            else WorldTest.Fail(Prefix + ": Geister-Kandidat – ZDO " + (barkGhost != null && barkGhost.IsValid())
                + ", geladen " + (bool)ghostView + ", Zustand " + (ghostView ? HabitatSnap.StateOf(ghostView.gameObject) : -1));

            // This branch needs the test rock. Without one the moss check counts as a failure, not
            // as skipped.
            if (rock)
            {
                // Am Fels: das Moos wandert an den Fels und bleibt am Boden.
                if (!mossOnRock) WorldTest.Fail(Prefix + ": Moos am Fels – Kandidat wurde entfernt (" + rockId + " nicht als Fels erkannt?)");
                else
                {
                    // To pass, the moss must have moved more than 0.3 m from its start, and must
                    // lie within 2.5 m of a rock collider and within 0.1 m of the ground. RockGap
                    // returns float.MaxValue when no ray hits, which fails the gap test.
                    Vector3 shift = mossOnRock.transform.position - mossPoint;
                    float moved = shift.magnitude;
                    float gap = RockGap(rock, mossOnRock.transform.position);
                    float above = mossOnRock.transform.position.y - ZoneSystem.instance.GetGroundHeight(mossOnRock.transform.position);
                    if (HabitatSnap.StateOf(mossOnRock) == 1 && moved > 0.3f && gap < 2.5f && Mathf.Abs(above) < 0.1f)
                        WorldTest.Ok(Prefix + ": Moos schmiegt sich an " + rockId + " (" + moved.ToString("0.0")
                            + " m gewandert, " + gap.ToString("0.00") + " m vor dem Fels, am Boden)");
                    else WorldTest.Fail(Prefix + ": Moos am Fels – Zustand " + HabitatSnap.StateOf(mossOnRock) + ", gewandert "
                        + moved.ToString("0.0") + " m, Abstand zum Fels " + gap.ToString("0.00") + " m, über dem Boden " + above.ToString("0.00"));
                    // The photo is taken from 3 m outward from the rock and 1.3 m above the moss,
                    // looking at the moss.
                    Vector3 away = mossOnRock.transform.position - rock.transform.position; away.y = 0f;
                    WorldTest.Photo("versteck_fels", mossOnRock.transform.position + away.normalized * 3f + Vector3.up * 1.3f,
                        mossOnRock.transform.position, 45f);
                }
            }
            else WorldTest.Fail(Prefix + ": kein Fels-Prefab für den Test gefunden");

            // Die Kiefer fällen: die Rinden am Stamm fallen als Item herunter, vorher keine.
            var onTrunk = new List<GameObject>();
            // Only pieces that reached the trunk take part: the directly placed bark and the
            // instance loaded from the ghost ZDO.
            if (barkOnTrunk) onTrunk.Add(barkOnTrunk);
            if (ghostView) onTrunk.Add(ghostView.gameObject);
            if (onTrunk.Count <= 0) yield break;
            List<Vector3> trunkSpots = onTrunk.Select(b => b.transform.position).ToList();
            // Recorded only for the failure message.
            bool areaReady = ZNetScene.instance.IsAreaReady(trunkSpots[0]);
            // CheckTree is called twice on every piece while the pine still stands. One frame
            // later fellEarly counts pieces that are already gone, and that count must be zero.
            foreach (HabitatSnap snap in onTrunk.Select(b => b.GetComponent<HabitatSnap>()))
            {
                snap.CheckTree();
                snap.CheckTree();
            }
            yield return null;
            int fellEarly = onTrunk.Count(b => !b);
            // After the pine is destroyed, CheckTree is polled every 0.5 s for at most ten rounds,
            // about 5 s, until no piece remains.
            ZNetScene.instance.Destroy(tree);
            for (int i = 0; i < 10 && onTrunk.Any(b => b); i++)
            {
                yield return new WaitForSeconds(0.5f);
                foreach (GameObject piece in onTrunk.Where(b => b))
                    piece.GetComponent<HabitatSnap>().CheckTree();
            }
            yield return new WaitForSeconds(0.5f);
            // Collects bark item drops within 4 m of each former trunk spot. Distinct stops one
            // drop being counted several times when the spheres overlap or a drop has several
            // colliders. The drops are not in the spawned list, so they are destroyed here.
            List<ItemDrop> items = trunkSpots.SelectMany(p => Physics.OverlapSphere(p, 4f))
                .Select(c => c.GetComponentInParent<ItemDrop>())
                .Where(d => d && Utils.GetPrefabName(d.gameObject) == BarkItem).Distinct().ToList();
            int stillOnTrunk = onTrunk.Count(b => b);
            if (fellEarly == 0 && stillOnTrunk == 0 && items.Count >= onTrunk.Count)
                WorldTest.Ok(Prefix + ": Kiefer gefällt – " + onTrunk.Count + " Rindenstücke fallen als Item herunter, vorher keins");
            else WorldTest.Fail(Prefix + ": gefällter Baum – vor dem Fällen gefallen " + fellEarly + ", danach noch am Stamm " + stillOnTrunk
                + ", Items am Boden " + items.Count + " (erwartet " + onTrunk.Count + "), Umgebung fertig geladen: " + areaReady);
            foreach (ItemDrop item in items) ZNetScene.instance.Destroy(item.gameObject);
        }

        // Kürzester waagrechter Abstand der Pflanze zu den festen Kollidern des Felsens, in drei Höhen gemessen.
        private static float RockGap(GameObject rock, Vector3 plant)
        {
            // For every non-trigger collider of the rock, casts a horizontal ray from the plant
            // toward the collider's bounds centre at lifts of 0.3, 0.8 and 1.5 m, up to 10 m long.
            // Keeps the shortest hit. Stays float.MaxValue if nothing is hit.
            float best = float.MaxValue;
            foreach (Collider collider in rock.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger) continue;
                Vector3 toRock = collider.bounds.center - plant;
                toRock.y = 0f;
                foreach (float lift in new[] { 0.3f, 0.8f, 1.5f })
                {
                    if (collider.Raycast(new Ray(plant + Vector3.up * lift, toRock.normalized), out RaycastHit hit, 10f))
                        best = Mathf.Min(best, hit.distance);
                }
            }
            return best;
        }

        // Ein behelfsmäßiger Raum 250 m über dem Spieler mit Boden und Durchgang: der Fund liegt
        // auf dem Boden, nicht im Eingang, nicht im Lager, nicht beim Laden; der Geister-Modus
        // lädt ihn am selben Platz.
        private static IEnumerator CheckDungeon(Player player, List<GameObject> spawned, List<ZDO> ghosts)
        {
            // Uses the first find that has a prefab. The room is built 250 m above the player with
            // a size of 8×4×8. The floor is 0.2 m thick with its centre at local y -2.1, so its
            // top is at -2, which the checks below expect. The door sits at local (0, -2, 4), on
            // the room's edge.
            HabitatFinds.FindDef dungeonFind = HabitatFinds.Finds.FirstOrDefault(f => f.Prefab);
            if (dungeonFind == null) { WorldTest.Fail(Prefix + ": kein Fund-Prefab für den Raumtest"); yield break; }
            Vector3 roomCentre = player.transform.position + Vector3.up * 250f;
            GameObject room = new GameObject("km_testroom");
            spawned.Add(room);
            room.transform.position = roomCentre;
            Room testRoom = room.AddComponent<Room>();
            testRoom.m_size = new Vector3Int(8, 4, 8);
            // The floor collider is put on the static_solid layer.
            GameObject floor = new GameObject("floor") { layer = LayerMask.NameToLayer("static_solid") };
            floor.transform.SetParent(room.transform, false);
            floor.transform.localPosition = new Vector3(0f, -2.1f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(8f, 0.2f, 8f);
            GameObject door = new GameObject("door");
            door.transform.SetParent(room.transform, false);
            door.transform.localPosition = new Vector3(0f, -2f, 4f);
            door.AddComponent<RoomConnection>();
            // Die neuen Kollider erst nach einem Physik-Schritt abfragen.
            yield return new WaitForFixedUpdate();
            yield return null;
            GameObject onFloor = HabitatFinds.PlaceInRoom(testRoom, dungeonFind, ZoneSystem.SpawnMode.Full);
            spawned.Add(onFloor);
            if (!onFloor) { WorldTest.Fail(Prefix + ": Raumtest – kein Platz auf dem Boden gefunden"); yield break; }
            Vector3 local = room.transform.InverseTransformPoint(onFloor.transform.position);
            Vector3 toGate = onFloor.transform.position - door.transform.position; toGate.y = 0f;
            ZNetView onFloorView = onFloor.GetComponent<ZNetView>();
            // Auf der Grundfläche (-2), innerhalb des Raums, mit Abstand zum Durchgang und persistentem ZDO.
            bool onGround = Mathf.Abs(local.y + 2f) < 0.05f && Mathf.Abs(local.x) <= 2.81f && Mathf.Abs(local.z) <= 2.81f
                && toGate.magnitude >= 2.19f && onFloorView && onFloorView.IsValid() && onFloorView.GetZDO().Persistent;
            // The same room is repeated RoomsPerFind×2 times, rounded. With RoomsPerFind 3 that
            // gives six entries, and with full spawning exactly min(Max, 2) finds are expected.
            var empty = Enumerable.Repeat(testRoom, Mathf.RoundToInt(dungeonFind.RoomsPerFind * 2f)).ToList();
            int max = Mathf.Min(dungeonFind.Max, 2);
            int placed = HabitatFinds.PlaceInDungeon(dungeonFind.Themes, empty, ZoneSystem.SpawnMode.Full);
            // Client mode, the goblin camp theme and a room flagged as entrance must each place
            // nothing. The entrance flag is set only for its single call and is reset straight
            // after.
            int loaded = HabitatFinds.PlaceInDungeon(dungeonFind.Themes, empty, ZoneSystem.SpawnMode.Client);
            int theme = HabitatFinds.PlaceInDungeon(Room.Theme.GoblinCamp, empty, ZoneSystem.SpawnMode.Full);
            testRoom.m_entrance = true;
            int entrance = HabitatFinds.PlaceInDungeon(dungeonFind.Themes, empty, ZoneSystem.SpawnMode.Full);
            testRoom.m_entrance = false;
            // Geister-Modus: das Objekt fällt weg, der ZDO bleibt und wird am selben Platz geladen.
            GameObject ghost = HabitatFinds.PlaceInRoom(testRoom, dungeonFind, ZoneSystem.SpawnMode.Ghost);
            ZDO ghostZdo = ghost ? ghost.GetComponent<ZNetView>().GetZDO() : null;
            ghosts.Add(ghostZdo);
            yield return new WaitForSeconds(2f);
            ZNetView loadedNow = ghostZdo != null && ghostZdo.IsValid() ? ZNetScene.instance.FindInstance(ghostZdo) : null;
            bool ghostModeOk = !ghost && loadedNow
                && (loadedNow.transform.position - ghostZdo.GetPosition()).magnitude < 0.01f
                && Mathf.Abs(room.transform.InverseTransformPoint(loadedNow.transform.position).y + 2f) < 0.05f;
            // Counts distinct pickables of this find within 12 m of the room centre. Expected is
            // every full-mode placement plus the single floor find and the loaded ghost, which is
            // placed + 2. Every counted pickable is destroyed afterwards.
            List<Pickable> inside = Physics.OverlapSphere(roomCentre, 12f).Select(c => c.GetComponentInParent<Pickable>())
                .Where(p => p && Utils.GetPrefabName(p.gameObject) == dungeonFind.Id).Distinct().ToList();
            // Checked again after the 2 s wait, so a find that later fell through or moved off the
            // floor fails.
            bool stayed = onFloor && Mathf.Abs(room.transform.InverseTransformPoint(onFloor.transform.position).y + 2f) < 0.05f;
            bool ok = onGround && stayed && placed == max && loaded == 0 && theme == 0 && entrance == 0
                && ghostModeOk && inside.Count == placed + 2;
            if (ok)
                WorldTest.Ok(Prefix + ": Raumtest – " + dungeonFind.Id + " liegt auf dem Boden ("
                    + toGate.magnitude.ToString("0.0") + " m vom Durchgang), "
                    + placed + " Funde für " + empty.Count + " Räume, nichts im Eingang, im Lager oder beim Laden; Geister-Modus lädt am selben Platz");
            else WorldTest.Fail(Prefix + ": Raumtest – Platz " + onGround + " (lokal " + local.ToString("0.00")
                + ", Durchgang " + toGate.magnitude.ToString("0.00") + " m), geblieben " + stayed
                + ", Funde " + placed + " (erwartet " + max + "), Lade-Modus " + loaded + ", Lager " + theme + ", Eingang " + entrance
                + ", Geister-Modus " + ghostModeOk + ", im Raum gezählt " + inside.Count);
            foreach (Pickable found in inside) ZNetScene.instance.Destroy(found.gameObject);
        }

        // Der Troll-Vorrat: die Stelle neben der Truhe liegt zur Höhlenmitte hin auf gleicher Höhe;
        // in einem geladenen Ort setzt er sich auf den Boden und vermerkt das im ZDO.
        private static IEnumerator CheckLarder(Player player, List<GameObject> spawned)
        {
            // Without a larder prefab the routine ends without a report. LarderSpot is tried with
            // the chest at the player, the cave centre 5 m north and height 0. The offset must be
            // flat, 0.99 to 1.41 m long, and within about 45° of north (dot above 0.7).
            if (!HabitatFinds.Larder) yield break;
            Vector3 spot = player.transform.position;
            Vector3 off = HabitatFinds.LarderSpot(spot, spot + Vector3.forward * 5f, 0f) - spot;
            if (Mathf.Abs(off.y) < 0.001f && off.magnitude >= 0.99f && off.magnitude <= 1.41f
                && Vector3.Dot(off.normalized, Vector3.forward) > 0.7f)
                WorldTest.Ok(Prefix + ": Troll-Vorrat liegt " + off.magnitude.ToString("0.0") + " m neben der Truhe, zur Höhlenmitte hin, auf ihrer Höhe");
            else WorldTest.Fail(Prefix + ": Troll-Vorrat – Platz neben der Truhe falsch (Versatz " + off.ToString("0.00") + ")");
            // Die Boden-Probe braucht einen Ort im Gebiet des Spielers.
            if (!Location.GetZoneLocation(spot)) { WorldTest.Info(Prefix + ": Troll-Vorrat – kein Ort im Gebiet des Spielers, Boden-Probe übersprungen"); yield break; }
            // Tries up to eight directions 45° apart on a 2.5 m circle. The first solid hit that
            // is not networked, or belongs to a LocationProxy, and lies within 1.5 m of the
            // player's height is used. The start point is raised 0.8 m above that surface.
            Vector3 start = Vector3.zero;
            bool found = false;
            for (int i = 0; i < 8 && !found; i++)
            {
                start = spot + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 2.5f;
                if (ZoneSystem.instance.GetSolidHeight(start, out float solidHeight, out _, out GameObject hit) && hit)
                {
                    ZNetView zn = hit.GetComponentInParent<ZNetView>();
                    found = (!zn || zn.GetComponent<LocationProxy>()) && Mathf.Abs(solidHeight - spot.y) < 1.5f;
                    start.y = solidHeight + 0.8f;
                }
            }
            if (!found) { WorldTest.Info(Prefix + ": Troll-Vorrat – keine freie Stelle für die Boden-Probe"); yield break; }
            // After 4.5 s the larder must have dropped 0.8 m (±0.15), report IsDone, and have its
            // ZDO position within 1 cm of its transform.
            GameObject larder = Object.Instantiate(HabitatFinds.Larder, start, Quaternion.identity);
            spawned.Add(larder);
            yield return new WaitForSeconds(4.5f);
            if (!larder) { WorldTest.Fail(Prefix + ": Troll-Vorrat ist verschwunden"); yield break; }
            float sunk = start.y - larder.transform.position.y;
            Vector3 fixedSpot = larder.GetComponent<ZNetView>().GetZDO().GetPosition();
            bool floorOk = HabitatFloorSnap.IsDone(larder) && Mathf.Abs(sunk - 0.8f) < 0.15f
                && (fixedSpot - larder.transform.position).magnitude < 0.01f;
            if (floorOk)
                WorldTest.Ok(Prefix + ": Troll-Vorrat setzt sich auf den Boden, sobald der Ort geladen ist ("
                    + sunk.ToString("0.00") + " m gesunken, im ZDO vermerkt)");
            else WorldTest.Fail(Prefix + ": Troll-Vorrat – gesetzt " + HabitatFloorSnap.IsDone(larder)
                + ", gesunken " + sunk.ToString("0.00") + " m (erwartet 0,80), "
                + "ZDO-Abweichung " + (fixedSpot - larder.transform.position).magnitude.ToString("0.00"));
        }
    }
}
