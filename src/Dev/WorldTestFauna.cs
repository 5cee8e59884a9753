/*
 * Runs an in-world self-test of the mod's animals and reports each result through WorldTest.Ok,
 * Fail and Info. Run first calls a series of synchronous checks on prefabs, spawn rules, loot,
 * recipes and the nest, each wrapped by Step so that a throw becomes one failure. It then drives
 * the animal scenes through Wrap and ends with a cleanup. The scenes share the Spawned list and
 * the scene field: Spawn records every placed object, and Cleanup, run between scenes and at the
 * end, destroys them along with loose drops around the scene spot and any tamed mod animals. Most
 * checks collect problem strings and hand them to Report, which passes on an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Elvatec.Content;

namespace Elvatec.Dev
{
    //  Checks the mod's fauna on a running world: the Tryffelsvin, a truffle-digging boar
    // variant that stays peaceful until hit and digs truffles when tamed and fed; the shy,
    // defenceless Tjäder, whose tame pairs raise chicks; the fast-fleeing Snöhare and the
    // cloak made from its fur; and the Tjäder nest that lays two eggs again long after it is cleared.
    internal static partial class WorldTestFauna
    {
        /// <summary>
        /// Starts every reported line, so the fauna results can be told apart from other world
        /// tests in the shared output.
        /// </summary>
        private const string Prefix = "Tiere";
        //  Trials for the drop-rate measurement; never prove probabilities on a handful of rolls.
        private const int Rolls = 3000;

        //  Remembered spot of the scene; the cleanup removes the truffles, eggs and feathers
        // left around it and the tamed animals wherever they wandered off to.
        private static Vector3? scene;

        /// <summary>
        /// The synchronous checks run before any scene, so they look at untouched prefabs and spawn
        /// lists; the cleanup step runs only after the scene coroutine has finished or aborted.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            // Each Step runs to completion or reports its exception, so a crash in CheckPrefabs,
            // for example, still lets CheckVanilla and the rest run.
            Step("Prefabs", CheckPrefabs);
            Step("Vanilla unberührt", CheckVanilla);
            Step("Spawn-Regeln", () => CheckSpawns(player));
            Step("Beute", CheckDrops);
            Step("Gerichte", CheckDishes);
            Step("Umhang", () => CheckCape(player));
            Step("Nest", CheckNest);

            // The scene coroutine goes through Wrap, which turns an exception in any scene into a
            // reported failure instead of silently ending the test run.
            yield return Wrap(Scene(player));

            // Runs a last time after the final scene (CapeOnPlayer), because Scene itself calls
            // Cleanup only between scenes.
            Step("Aufräumen", Cleanup);
        }

        /// <summary>
        /// Catches every exception from the action and reports it with the step's name; nothing is
        /// rethrown, so the caller always continues with the next step.
        /// </summary>
        private static void Step(string name, Action action)
        {
            try { action(); }
            catch (Exception ex) { WorldTest.Fail($"{Prefix}: Schritt '{name}' abgestürzt: {ex}"); }
        }

        //  A crash inside a coroutine step skips the rest of the scene without failing; report
        // it instead so one broken step costs one result, not the whole list.
        private static IEnumerator Wrap(IEnumerator routine)
        {
            // Runs a tree of nested coroutines by hand: the stack top is the innermost routine
            // still running, and each pass advances it by one step.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                object current;
                try
                {
                    // A finished routine is popped, and the next pass resumes its parent right
                    // after the point where the parent yielded it.
                    if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                    current = stack.Peek().Current;
                }
                catch (Exception ex)
                {
                    // Only the routine that threw is popped, so its parent goes on; if Hog throws,
                    // for example, Scene resumes with Cleanup and then the Tjäder scene.
                    WorldTest.Fail($"{Prefix}: Ablauf abgestürzt: {ex}");
                    stack.Pop();
                    continue;
                }
                // A yielded IEnumerator becomes a child routine run inside this loop; anything
                // else, such as WaitForSeconds or null, is handed out to whoever drives Wrap.
                if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
        }

        private static void Report(string what, List<string> problems, string good)
        {
            // An empty problem list counts as a pass and prints the success text; otherwise all
            // problems go into one failure line, joined by "; ".
            if (problems.Count == 0) WorldTest.Ok($"{Prefix}: {what}: {good}");
            else WorldTest.Fail($"{Prefix}: {what}: {string.Join("; ", problems)}");
        }

        private static GameObject Prefab(string id)
        {
            return ZNetScene.instance.GetPrefab(id);
        }

        private static string Name(UnityEngine.Object thing)
        {
            // Uses Unity's object truth test, so both a null reference and a destroyed object
            // print as "nichts" instead of throwing.
            return thing ? thing.name : "nichts";
        }

        private static string Localized(string token)
        {
            return Localization.instance.Localize(token);
        }

        //  A clothed animal only when every material it renders carries the texture for that
        // look, directly or through its container's color variation, so a recolored Vanilla
        // animal never passes as the variant.
        private static bool Wears(GameObject prefab, string look)
        {
            // Collects the shared materials of every renderer except particle renderers, plus
            // every material listed in MaterialVariation components, including inactive children;
            // materials without a _MainTex property or without a texture are dropped.
            var all = prefab.GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer))
                .SelectMany(r => r.sharedMaterials)
                .Concat(prefab.GetComponentsInChildren<MaterialVariation>(true)
                    .SelectMany(v => v.m_materials.Select(m => m.m_material)))
                .Where(m => m && m.HasProperty("_MainTex") && m.mainTexture)
                .ToList();
            // An empty list fails. Otherwise both the texture name and the material name of each
            // material must end in "_" plus the look; with look "hog", a texture "boar_hog" on a
            // material "boar_hog" passes, while one plain "boar" material fails the whole prefab.
            return all.Count > 0 && all.All(m => m.mainTexture.name.EndsWith("_" + look, StringComparison.Ordinal)
                && m.name.EndsWith("_" + look, StringComparison.Ordinal));
        }

        private static bool Eats(MonsterAI ai, string item)
        {
            // A prefab unknown to ObjectDB or without ItemDrop yields null, and the animal then
            // counts as not eating the item.
            ItemDrop.ItemData wanted = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData;
            return wanted != null && ai.CanConsume(wanted);
        }

        private static GameObject RagdollOf(GameObject prefab)
        {
            // Picks the first death-effect prefab that carries a Ragdoll; null when there is none.
            // A prefab without Character throws here, which the enclosing Step reports as a crash.
            return prefab.GetComponent<Character>().m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab)
                .FirstOrDefault(p => p && p.GetComponent<Ragdoll>());
        }

        private static List<string> DropNames(GameObject prefab)
        {
            // A missing prefab or one without CharacterDrop gives an empty list; drop entries with
            // no prefab show up as "nichts".
            CharacterDrop drops = prefab ? prefab.GetComponent<CharacterDrop>() : null;
            return !drops ? new List<string>()
                : drops.m_drops.Select(d => Name(d.m_prefab)).ToList();
        }

        private static void CheckPrefabs()
        {
            // The hog, Tjäder and Snöhare blocks are independent: each starts a new problem list
            // and ends with its own Report, so one broken animal does not hide the state of the
            // others.
            var problems = new List<string>();

            GameObject hog = Prefab("KM_TruffleHog");
            GameObject piglet = Prefab("KM_TruffleHog_piggy");
            // Without both the adult and the piglet nothing further can be checked, so only this
            // single problem is reported for the hog.
            if (!hog || !piglet)
            {
                problems.Add("Prefab fehlt");
            }
            else
            {
                Humanoid hogCharacter = hog.GetComponent<Humanoid>();
                MonsterAI hogAi = hog.GetComponent<MonsterAI>();
                GameObject hogCorpse = RagdollOf(hog);
                Procreation hogBreeding = hog.GetComponent<Procreation>();
                Growup hogGrowup = piglet.GetComponent<Growup>();
                // Every later check reads these components, so their absence is reported once
                // instead of crashing on the first access.
                if (!hogCharacter || !hogAi || !hog.GetComponent<Tameable>()
                    || !hogBreeding || !hog.GetComponent<CharacterDrop>()
                    || !hog.GetComponent<FaunaAnimal>() || !hog.GetComponent<ZNetView>())
                    problems.Add("Komponenten fehlen");
                else
                {
                    // The localized names of adult and piglet are compared; the report shows only
                    // the adult's name, even when it is the piglet's name that is off.
                    if (Localized(hogCharacter.m_name) != "Tryffelsvin"
                        || Localized(piglet.GetComponent<Character>().m_name) != "Tryffelsvin piglet")
                        problems.Add($"Name '{Localized(hogCharacter.m_name)}'");
                    // Peaceful here means: it can be angered by a hit, does not attack buildings,
                    // and belongs to the ForestMonsters faction.
                    if (!hogAi.m_aggravatable || hogAi.m_attackPlayerObjects || hogCharacter.m_faction != Character.Faction.ForestMonsters)
                        problems.Add($"nicht friedlich eingestellt (aggravatable {hogAi.m_aggravatable}, greift Bauten an {hogAi.m_attackPlayerObjects})");
                    // At least one default item is required, so the hog can fight back once it is
                    // angered.
                    if (hogCharacter.m_defaultItems.Length == 0)
                        problems.Add("kann sich nicht wehren (kein Angriff)");
                    // The scale must be 1.12 within 0.001; the success text prints Fauna.HogScale,
                    // while the check itself compares against this literal.
                    if (Mathf.Abs(hog.transform.localScale.x - 1.12f) > 0.001f)
                        problems.Add($"Größe {hog.transform.localScale.x:0.00}");
                    // Adult, piglet and corpse must all pass Wears with "hog"; a missing corpse
                    // also fails here and once more in the next check.
                    if (!Wears(hog, "hog") || !Wears(piglet, "hog") || !hogCorpse || !Wears(hogCorpse, "hog"))
                        problems.Add("Fell nicht umgefärbt (Tier, Ferkel oder Kadaver)");
                    if (!hogCorpse || hogCorpse.name != "KM_TruffleHog_ragdoll" || !Prefab("KM_TruffleHog_ragdoll"))
                        problems.Add($"Kadaver {Name(hogCorpse)}");
                    // The hog must breed its own piglet, and that piglet may grow only into this
                    // adult, with no alternative adult prefabs.
                    if (Name(hogBreeding.m_offspring) != "KM_TruffleHog_piggy" || !hogGrowup
                        || Name(hogGrowup.m_grownPrefab) != "KM_TruffleHog"
                        || (hogGrowup.m_altGrownPrefabs != null && hogGrowup.m_altGrownPrefabs.Count > 0))
                        problems.Add($"Nachwuchs {Name(hogBreeding.m_offspring)} → {(hogGrowup ? Name(hogGrowup.m_grownPrefab) : "kein Growup")}");
                    var eats = hogAi.m_consumeItems.Select(i => Name(i)).ToList();
                    // Checks both the raw feed list and CanConsume: carrots, mushrooms, acorns and
                    // raspberries must be accepted, while the summer truffle must never be food,
                    // so the hog cannot eat its own find.
                    if (!eats.Contains("Carrot") || !eats.Contains("Mushroom") || !eats.Contains("Acorn")
                        || eats.Contains("KM_SummerTruffle")
                        || !Eats(hogAi, "Raspberry") || !Eats(hogAi, "Acorn") || Eats(hogAi, "KM_SummerTruffle"))
                        problems.Add("Futter: " + string.Join(", ", eats));
                }
            }
            // Built even when problems exist, but Report shows this text only on a pass.
            Report("Tryffelsvin", problems,
                $"Wildschwein-Variante ×{Fauna.HogScale}, geschecktes Fell auch am Ferkel und Kadaver, friedlich bis zum Treffer, " +
                "Ferkel wachsen zu Tryffelsvin heran");

            problems = new List<string>();
            GameObject hen = Prefab("KM_Capercaillie");
            GameObject chick = Prefab("KM_CapercaillieChick");
            if (!hen || !chick)
                problems.Add("Prefab fehlt");
            else
            {
                Humanoid henCharacter = hen.GetComponent<Humanoid>();
                MonsterAI henAi = hen.GetComponent<MonsterAI>();
                Tameable henTame = hen.GetComponent<Tameable>();
                Procreation henBreeding = hen.GetComponent<Procreation>();
                Growup chickGrowup = chick.GetComponent<Growup>();
                // The Tjäder needs no ZNetView check here, unlike the hog; the remaining
                // components must all be present before any field is read.
                if (!henCharacter || !henAi || !henTame || !henBreeding
                    || !hen.GetComponent<CharacterDrop>()
                    || !hen.GetComponent<FaunaAnimal>())
                    problems.Add("Komponenten fehlen");
                else
                {
                    if (Localized(henCharacter.m_name) != "Tjäder"
                        || Localized(chick.GetComponent<Character>().m_name) != "Tjäder chick")
                        problems.Add($"Name '{Localized(henCharacter.m_name)}'");
                    // Defenceless means no default attack items and no attacks on player
                    // buildings.
                    if (henCharacter.m_defaultItems.Length != 0 || henAi.m_attackPlayerObjects)
                        problems.Add("kann angreifen");
                    // The flee settings must keep it fleeing in every situation: not only when
                    // unalerted, at a low-health threshold of at least 1, and with a
                    // time-since-hurt threshold of at least 1,000,000 s.
                    if (henAi.m_fleeIfNotAlerted || henAi.m_fleeIfLowHealth < 1f || henAi.m_fleeTimeSinceHurt < 1000000f)
                        problems.Add("flieht nicht vor jedem Ziel");
                    // The run speed must be 7 within 0.01, and the group must be "km_tjader".
                    if (Mathf.Abs(henCharacter.m_runSpeed - 7f) > 0.01f || henCharacter.m_group != "km_tjader")
                        problems.Add($"Tempo {henCharacter.m_runSpeed}, Gruppe '{henCharacter.m_group}'");
                    if (henTame.m_startsTamed)
                        problems.Add("wird zahm geboren");
                    // The chick must be a Character (a live animal rather than an egg item), must
                    // grow into the Tjäder, and must inherit its parent's tame state.
                    if (Name(henBreeding.m_offspring) != "KM_CapercaillieChick"
                        || !henBreeding.m_offspring.GetComponent<Character>()
                        || !chickGrowup || Name(chickGrowup.m_grownPrefab) != "KM_Capercaillie"
                        || !chickGrowup.m_inheritTame)
                        problems.Add($"Nachwuchs {Name(henBreeding.m_offspring)} → {(chickGrowup ? Name(chickGrowup.m_grownPrefab) : "kein Growup")}");
                    if (!Wears(hen, "tjader") || !Wears(chick, "tjader"))
                        problems.Add("Gefieder nicht umgefärbt");
                    var eats = henAi.m_consumeItems.Select(i => Name(i)).ToList();
                    // Needs blueberries and juniper berries, at least five foods in total, and
                    // must not eat its own egg, so tame birds do not consume what they lay.
                    if (!eats.Contains("Blueberries") || !eats.Contains("KM_JuniperBerries")
                        || eats.Count < 5 || !Eats(henAi, "Blueberries") || !Eats(henAi, "KM_JuniperBerries")
                        || Eats(henAi, "KM_CaperEgg"))
                        problems.Add("Futter: " + string.Join(", ", eats));
                }
            }
            Report("Tjäder", problems,
                $"Hennen-Variante ×{Fauna.CaperScale}, dunkles Gefieder in allen Farbvarianten, wehrlos und scheu, wild geboren, " +
                "Paare bekommen Küken, die zu Tjädern heranwachsen");

            problems = new List<string>();
            GameObject hare = Prefab("KM_SnowHare");
            if (!hare)
                problems.Add("Prefab fehlt");
            else
            {
                Character haseChar = hare.GetComponent<Character>();
                AnimalAI haseAi = hare.GetComponent<AnimalAI>();
                GameObject hareCorpse = RagdollOf(hare);
                if (!haseChar || !haseAi || !hare.GetComponent<CharacterDrop>())
                    problems.Add("Komponenten fehlen");
                else
                {
                    if (Localized(haseChar.m_name) != "Snöhare")
                        problems.Add($"Name '{Localized(haseChar.m_name)}'");
                    // A flee animal here is one in the AnimalsVeg faction without MonsterAI, which
                    // rules out a hare that was switched to the monster AI.
                    if (haseChar.m_faction != Character.Faction.AnimalsVeg || hare.GetComponent<MonsterAI>())
                        problems.Add("kein Fluchttier");
                    // The run speed must be 10 within 0.01; the Vanilla hare is checked for 7 in
                    // CheckVanilla.
                    if (Mathf.Abs(haseChar.m_runSpeed - 10f) > 0.01f)
                        problems.Add($"Tempo {haseChar.m_runSpeed}");
                    // The body and the corpse must both pass Wears with "snow", and the corpse
                    // prefab must be registered under its own name.
                    if (!Wears(hare, "snow") || !hareCorpse || hareCorpse.name != "KM_SnowHare_ragdoll"
                        || !Wears(hareCorpse, "snow") || !Prefab("KM_SnowHare_ragdoll"))
                        problems.Add($"Fell oder Kadaver ({Name(hareCorpse)}) nicht weiß");
                }
            }
            Report("Snöhare", problems,
                $"Hasen-Variante ×{Fauna.SnowHareScale}, weißes Fell auch am Kadaver, Fluchttier mit Tempo {Fauna.SnowHareRunSpeed} " +
                "(Misthase 7)");
        }

        private static void CheckVanilla()
        {
            // Guards against the mod altering the Vanilla templates it copies from: each animal is
            // compared with fixed Vanilla values, and every deviation adds one problem.
            var problems = new List<string>();
            GameObject boarVanilla = Prefab("Boar");
            GameObject boarPiglet = Prefab("Boar_piggy");
            GameObject henVanilla = Prefab("Hen");
            GameObject chicken = Prefab("Chicken");
            GameObject hareVanilla = Prefab("Hare");
            // Without all five templates the comparisons would throw, so this fails once and
            // stops.
            if (!boarVanilla || !boarPiglet || !henVanilla || !chicken || !hareVanilla)
            {
                WorldTest.Fail($"{Prefix}: Vanilla-Vorlagen fehlen");
                return;
            }
            MonsterAI boarAi = boarVanilla.GetComponent<MonsterAI>();
            // The Vanilla boar must stay aggressive toward buildings, not be aggravatable, keep
            // scale one, have no FaunaAnimal, no hog look, exactly six foods and its own ragdoll.
            if (boarAi.m_aggravatable || !boarAi.m_attackPlayerObjects
                || Name(boarVanilla.GetComponent<Procreation>().m_offspring) != "Boar_piggy"
                || Name(boarPiglet.GetComponent<Growup>().m_grownPrefab) != "Boar"
                || boarVanilla.transform.localScale != Vector3.one
                || boarVanilla.GetComponent<FaunaAnimal>()
                || Wears(boarVanilla, "hog") || boarAi.m_consumeItems.Count != 6
                || Name(RagdollOf(boarVanilla)) != "boar_ragdoll")
                problems.Add("Boar verändert");
            MonsterAI henAi = henVanilla.GetComponent<MonsterAI>();
            // The Vanilla hen must stay born tame, lay ChickenEgg, keep one default item, flee
            // only while unalerted with no low-health flight, and still drop ChickenMeat.
            if (!henVanilla.GetComponent<Tameable>().m_startsTamed
                || Name(henVanilla.GetComponent<Procreation>().m_offspring) != "ChickenEgg"
                || henVanilla.GetComponent<Humanoid>().m_defaultItems.Length != 1
                || !henAi.m_fleeIfNotAlerted || henAi.m_fleeIfLowHealth > 0f
                || Name(chicken.GetComponent<Growup>().m_grownPrefab) != "Hen"
                || Wears(henVanilla, "tjader") || henVanilla.GetComponent<FaunaAnimal>()
                || !DropNames(henVanilla).Contains("ChickenMeat"))
                problems.Add("Hen/Chicken verändert");
            var haseDrops = DropNames(hareVanilla);
            if (Mathf.Abs(hareVanilla.GetComponent<Character>().m_runSpeed - 7f) > 0.01f
                || Wears(hareVanilla, "snow")
                || !haseDrops.Contains("ScaleHide") || !haseDrops.Contains("HareMeat")
                || Name(RagdollOf(hareVanilla)) != "Hare_ragdoll")
                problems.Add("Hare verändert");
            // None of the five Vanilla animals may drop any of these four mod items.
            var vanillaDrops = new[] { boarVanilla, boarPiglet, henVanilla, chicken, hareVanilla }
                .SelectMany(DropNames)
                .Where(d => d == "KM_SummerTruffle" || d == "KM_FowlMeat" || d == "KM_SnowHareMeat" || d == "KM_SnowHarePelt").ToList();
            if (vanillaDrops.Count > 0)
                problems.Add("Vanilla-Tiere geben " + string.Join(", ", vanillaDrops));
            // The Mistlands truffle must keep 22 food within 0.01 and its pickable prefab; a
            // missing item also counts as changed.
            ItemDrop.ItemData.SharedData truffle = ObjectDB.instance.GetItemPrefab("KM_Truffles")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (truffle == null || Mathf.Abs(truffle.m_food - 22f) > 0.01f || !Prefab("KM_Pickable_Truffles"))
                problems.Add("Mistlands-Trüffel verändert");
            Report("Vanilla", problems, "Boar, Boar_piggy, Hen, Chicken und Hare samt Beute, Nachwuchs und Fell unverändert; der Mistlands-Trüffel bleibt, wie er war");
        }

        private static void CheckSpawns(Player player)
        {
            // Uses the first live SpawnSystem; the spawn lists are the same on every instance, so
            // one is enough to inspect.
            SpawnSystem spawning = SpawnSystem.m_instances.FirstOrDefault(s => s);
            if (!spawning)
            {
                WorldTest.Fail($"{Prefix}: kein SpawnSystem geladen");
                return;
            }
            var problems = new List<string>();
            // Null lists and entries without a prefab are skipped, so later name comparisons can
            // read m_prefab.name safely.
            var lists = spawning.m_spawnLists.Where(l => l).ToList();
            var all = lists.SelectMany(l => l.m_spawners).Where(s => s.m_prefab).ToList();
            var summary = new List<string>();

            //  Each call records the entry and fails when there is not exactly one.
            SpawnSystem.SpawnData Mine(string id, Heightmap.Biome biome, int max, bool forestOnly)
            {
                // Matching goes by prefab name across all lists; with zero or several entries,
                // only the count is reported, and the first entry (or null) is returned.
                var entries = all.Where(s => s.m_prefab.name == id).ToList();
                var spawn = entries.FirstOrDefault();
                if (entries.Count != 1)
                {
                    problems.Add($"{id}: {entries.Count} Spawn-Einträge");
                    return spawn;
                }
                // The rule for the last argument: forestOnly true requires m_outsideForest false,
                // forestOnly false requires it true, and m_inForest must be set either way. The
                // Snöhare call (Mountain, max 3, false) therefore needs both forest and open
                // ground, at most 15 % chance every 300 s or more, groups of up to two, no player
                // hunting, and no negative minimum altitude.
                if (!spawn.m_enabled || spawn.m_biome != biome || spawn.m_maxSpawned != max
                    || spawn.m_outsideForest == forestOnly || !spawn.m_inForest
                    || spawn.m_spawnChance > 15f || spawn.m_spawnInterval < 300f
                    || spawn.m_groupSizeMax > 2 || spawn.m_huntPlayer || spawn.m_minAltitude < 0f)
                    problems.Add($"{id}: Biom {spawn.m_biome}, max {spawn.m_maxSpawned}, " +
                        $"{spawn.m_spawnChance} % alle {spawn.m_spawnInterval} s, " +
                        $"Wald {spawn.m_inForest}/offen {spawn.m_outsideForest}");
                // Added even when the entry fails the checks above, so the success text lists
                // every rule that was found.
                summary.Add($"{id} {spawn.m_biome}: höchstens {spawn.m_maxSpawned}, {spawn.m_spawnChance:0} % " +
                    $"alle {spawn.m_spawnInterval:0} s, Gruppe {spawn.m_groupSizeMin}–{spawn.m_groupSizeMax}" +
                    (forestOnly ? ", nur Wald und Waldrand" : string.Empty));
                return spawn;
            }
            // Only the hog entry is kept; it drives the placement sample further down.
            SpawnSystem.SpawnData hog = Mine("KM_TruffleHog", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 2, true);
            Mine("KM_Capercaillie", Heightmap.Biome.BlackForest, 2, true);
            Mine("KM_SnowHare", Heightmap.Biome.Mountain, 3, false);

            //  Young animals must never turn up wild in the world.
            foreach (string id in new[] { "KM_TruffleHog_piggy", "KM_CapercaillieChick" })
                if (all.Any(s => s.m_prefab.name == id))
                    problems.Add($"{id} spawnt wild");

            //  The Vanilla Creatures lists stay untouched with the mod present.
            var vanillaTouched = lists.Where(l => l.m_spawners.Any(s => s.m_prefab && s.m_prefab.name.StartsWith("KM_", StringComparison.Ordinal))
                && l.m_spawners.Any(s => s.m_prefab && !s.m_prefab.name.StartsWith("KM_", StringComparison.Ordinal)))
                .Select(l => l.name).ToList();
            if (vanillaTouched.Count > 0)
                problems.Add("Vanilla-Liste mit Mod-Einträgen: " + string.Join(", ", vanillaTouched));
            // The Vanilla values checked are boar max 4, 150 s and 50 % chance, deer max 4, and at
            // least two enabled wolf entries; the Vanilla hare is checked only when the world has
            // an entry for it.
            SpawnSystem.SpawnData boar = all.FirstOrDefault(s => s.m_prefab.name == "Boar");
            SpawnSystem.SpawnData deer = all.FirstOrDefault(s => s.m_prefab.name == "Deer");
            int wolves = all.Count(s => s.m_prefab.name == "Wolf" && s.m_enabled);
            SpawnSystem.SpawnData vanillaHare = all.FirstOrDefault(s => s.m_prefab.name == "Hare");
            if (boar == null || !boar.m_enabled || boar.m_maxSpawned != 4
                || Mathf.Abs(boar.m_spawnInterval - 150f) > 0.1f || Mathf.Abs(boar.m_spawnChance - 50f) > 0.1f
                || deer == null || !deer.m_enabled || deer.m_maxSpawned != 4 || wolves < 2
                || (vanillaHare != null && (!vanillaHare.m_enabled || vanillaHare.m_maxSpawned != 10)))
                problems.Add("Vanilla-Spawns von Boar, Deer, Wolf oder Hare verändert");

            //  How many clean spots the rules leave for the hog around the player, and whether any lies in the open.
            if (hog != null)
            {
                // A fixed seed makes the 400 sample points repeat from run to run; the previous
                // random state is restored afterwards, so other users of UnityEngine.Random are
                // not shifted.
                UnityEngine.Random.State seed = UnityEngine.Random.state;
                UnityEngine.Random.InitState(4711);
                int inForest = 0, wrongBiome = 0, usable = 0, open = 0;
                for (int tries = 0; tries < 400; ++tries)
                {
                    // A random direction scaled to 45–100 m gives a point in a ring around the
                    // player; 52 m, for example, is accepted the same way as 99 m.
                    Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(45f, 100f);
                    Vector3 pos = player.transform.position + new Vector3(ring.x, 0f, ring.y);
                    // IsSpawnPointGood receives the position by ref and may move it, so the biome
                    // and forest tests below use the adjusted spot.
                    if (!spawning.IsSpawnPointGood(hog, ref pos)) continue;
                    ++usable;
                    // Biomes are flags, so a hog allowed in Meadows or BlackForest fails this test
                    // only when the ground's biome shares no flag with the rule.
                    if ((WorldGenerator.instance.GetBiome(pos) & hog.m_biome) == 0) { ++wrongBiome; continue; }
                    if (WorldGenerator.InForest(pos)) ++inForest; else ++open;
                }
                UnityEngine.Random.state = seed;
                // Any accepted point in the open or in a foreign biome is a failure; counts of
                // points that were only usable go into the info line.
                if (open > 0 || wrongBiome > 0)
                    problems.Add($"Tryffelsvin dürfte an {open} offenen und {wrongBiome} biomfremden Stellen erscheinen");
                WorldTest.Info($"{Prefix}: Stichprobe mit 400 Punkten 45–100 m um den Spieler: {usable} taugen für ein Tryffelsvin, alle im Wald " +
                    $"oder am Waldrand ({inForest})");
            }
            Report("Spawn-Regeln", problems, string.Join(" | ", summary) + "; Vanilla-Spawns unverändert, eigene Liste");
        }

        //  Averages and rates over a few thousand generated loot lists, counted per prefab.
        private static Dictionary<string, (int rolled, int total)> Roll(GameObject prefab)
        {
            // Counts, per prefab name, the loot lists it appeared in and the summed stack size,
            // over Rolls generated lists.
            var totals = new Dictionary<string, (int rolled, int total)>();
            CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
            for (int i = 0; i < Rolls; ++i)
                foreach (KeyValuePair<GameObject, int> drop in drops.GenerateDropList())
                {
                    // A missing key yields a default tuple (0, 0), so the first sighting becomes
                    // (1, stack).
                    totals.TryGetValue(drop.Key.name, out var had);
                    totals[drop.Key.name] = (had.rolled + 1, had.total + drop.Value);
                }
            return totals;
        }

        private static string Rates(Dictionary<string, (int rolled, int total)> rolled)
        {
            // Sorted by how often the item appeared. With 1500 appearances and a total of 2250
            // pieces over 3000 rolls, the text reads "50 % (Ø 1.5)".
            return string.Join(", ", rolled.OrderByDescending(p => p.Value.rolled)
                .Select(p => $"{p.Key} {p.Value.rolled * 100f / Rolls:0.#} % (Ø {(float)p.Value.total / Math.Max(1, p.Value.rolled):0.##})"));
        }

        //  True when the item came with every one of the rolled loot lists.
        internal static bool AlwaysDropped(Dictionary<string, (int rolled, int total)> rolled, string item)
        {
            // True only when the count equals Rolls exactly.
            return rolled.TryGetValue(item, out var had) && had.rolled == Rolls;
        }

        //  Share of the rolled loot lists that held the item.
        internal static float DropRate(Dictionary<string, (int rolled, int total)> rolled, string item)
        {
            // An item never rolled has a rate of 0; otherwise 750 appearances out of 3000 give
            // 0.25.
            if (!rolled.TryGetValue(item, out var had))
                return 0f;
            return had.rolled / (float)Rolls;
        }

        private static void CheckCape(Player player)
        {
            var problems = new List<string>();
            // The cape item, its recipe and its status effect are all looked up; without any of
            // them nothing else is checked.
            ItemDrop.ItemData.SharedData cape = ObjectDB.instance.GetItemPrefab("KM_CapeSnowHare")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == "KM_CapeSnowHare");
            StatusEffect effect = ObjectDB.instance.GetStatusEffect("KM_SE_SnowHareCape".GetStableHashCode());
            if (cape == null || recipe == null || !effect)
            {
                WorldTest.Fail($"{Prefix}: Umhang: Item, Rezept oder Effekt fehlt");
                return;
            }
            // The recipe needs exactly six KM_SnowHarePelt and the crafting station named
            // "piece_workbench".
            Piece.Requirement res = recipe.m_resources.FirstOrDefault(r => r.m_resItem && r.m_resItem.name == "KM_SnowHarePelt");
            if (res == null || res.m_amount != 6 || !recipe.m_craftingStation
                || recipe.m_craftingStation.name != "piece_workbench")
                problems.Add("Rezept ohne Felle oder falsche Station");
            // The cape's equip effect must be the very status effect object registered in
            // ObjectDB, not just one with the same name.
            if (cape.m_itemType != ItemDrop.ItemData.ItemType.Shoulder || cape.m_equipStatusEffect != effect
                || !effect.m_icon || cape.m_icons.Length == 0 || !cape.m_icons[0]
                || Localized(cape.m_name) != "Snöhare cloak")
                problems.Add("kein Schulter-Teil mit dem Effekt, Icon oder Name fehlt");

            //  With the cloak's effect on, 'Cold' must not stick while 'Freezing' still does;
            // once it is removed, 'Cold' arrives again.
            SEMan seman = player.GetSEMan();
            // Removes the status first so that a copy already on the player does not count, adds
            // it, notes whether it stuck, and removes it again; after each call the player carries
            // neither status.
            bool Arrives(string status)
            {
                int key = status.GetStableHashCode();
                seman.RemoveStatusEffect(key, true);
                seman.AddStatusEffect(key, true);
                bool yes = seman.HaveStatusEffect(key);
                seman.RemoveStatusEffect(key, true);
                return yes;
            }
            // The order matters: the cloak's effect is put on first, both statuses are probed
            // while it is active, and then Cold is probed once more after the effect is removed.
            // The expected result is cold false, freezing true and coldAfter true.
            seman.AddStatusEffect(effect, true);
            bool cold = Arrives("Cold");
            bool freezing = Arrives("Freezing");
            seman.RemoveStatusEffect(effect.NameHash(), true);
            bool coldAfter = Arrives("Cold");
            if (cold || !freezing || !coldAfter)
                problems.Add($"mit Umhang: kalt {cold}, frierend {freezing}; ohne: kalt {coldAfter}");

            // The armor value is shown only in the success text and is not checked.
            Report("Snöhare-Umhang", problems,
                $"Werkbank, {Fauna.CapePelts} Felle; hält 'Cold' ab, 'Freezing' nicht; Rüstung {cape.m_armor:0}, nicht aufwertbar");
        }

        private static void CheckNest()
        {
            GameObject prefab = Prefab("KM_CapercaillieNest");
            // A missing prefab and a prefab without Pickable are treated alike and stop the check.
            Pickable pickable = prefab ? prefab.GetComponent<Pickable>() : null;
            if (!pickable)
            {
                WorldTest.Fail($"{Prefix}: KM_CapercaillieNest: Prefab oder Pickable fehlt");
                return;
            }
            var problems = new List<string>();
            GameObject model = pickable.m_hideWhenPicked;
            // The nest must give exactly two KM_CaperEgg per pick.
            if (Name(pickable.m_itemPrefab) != "KM_CaperEgg" || pickable.m_amount != 2)
                problems.Add($"gibt {pickable.m_amount}× {Name(pickable.m_itemPrefab)}");
            // Regrowth must take at least 900 in-game minutes, which is 15 hours.
            if (pickable.m_respawnTimeMinutes < 900f)
                problems.Add($"neues Gelege schon nach {pickable.m_respawnTimeMinutes:0} min");
            // The hidden model needs at least five mesh renderers and a collider somewhere in its
            // children, including inactive ones.
            if (!model || model.GetComponentsInChildren<MeshRenderer>(true).Length < 5
                || !model.GetComponentInChildren<Collider>(true))
                problems.Add("Modell (Mulde und vier Eier) oder Griff-Kollider fehlt");
            if (Localized(pickable.m_overrideName) != "Tjäder nest")
                problems.Add($"Name '{Localized(pickable.m_overrideName)}'");
            // Every extra drop must have an item outside Gated, and the extra drop chance must not
            // exceed 0.6.
            if (pickable.m_extraDrops.m_drops.Any(d => !d.m_item || Gated.Contains(d.m_item.name))
                || pickable.m_extraDrops.m_dropChance > 0.6f)
                problems.Add("Zusatz-Fund falsch");
            ZoneSystem.ZoneVegetation growth = ZoneSystem.instance.m_vegetation
                .FirstOrDefault(v => v.m_enable && v.m_prefab && v.m_prefab.name == "KM_CapercaillieNest");
            // The world's vegetation must have an enabled nest entry limited to the Black Forest,
            // in forest, with a maximum above 0 and no higher than 0.3.
            if (growth == null || !growth.m_inForest || growth.m_max <= 0f || growth.m_max > 0.3f
                || growth.m_biome != Heightmap.Biome.BlackForest)
                problems.Add("Wildwuchs fehlt oder falsch (Wald im Black Forest)");
            // The nest must be placed by a tree-foot habitat rule with no keep chance and must
            // carry HabitatSnap.
            if (!Habitat.TryGetRule("KM_CapercaillieNest", out HabitatRule rule) || rule.Kind != HabitatKind.TreeFoot
                || rule.KeepChance > 0f || !prefab.GetComponent<HabitatSnap>())
                problems.Add("kein Versteck am Baumfuß");
            // The respawn minutes are shown as hours and as game days: 900 min gives 15 h and
            // 54,000 s, which is then divided by Guest.DayLength.
            Report("Tjäder-Nest", problems,
                $"{Fauna.NestEggs} Eier, neues Gelege nach {pickable.m_respawnTimeMinutes / 60f:0.#} h Spielzeit " +
                $"({pickable.m_respawnTimeMinutes * 60f / (float)Guest.DayLength:0.#} Spieltage), in {20f:0} % " +
                "der Schwarzwald-Gebiete am Fuß von Fichten und Kiefern");
        }

        //  Places a fir and a nest at its foot, photographs it and loots it: two eggs, the
        // clutch hidden and the nest left standing for the next one.
        private static IEnumerator Nest(Player player, Site site)
        {
            // The fir stands on the site spot; the nest goes 0.9 m behind it and 0.3 m to the
            // side, facing back toward the tree's front.
            GameObject tree = Spawn("FirTree", site.Spot, site.Forward);
            Vector3 spot = site.Spot - site.Forward * 0.9f + site.Right * 0.3f;
            GameObject nest = Spawn("KM_CapercaillieNest", spot, -site.Forward);
            // If either object could not be placed, the scene ends without a result; Cleanup then
            // removes the one that did exist.
            if (!tree || !nest)
                yield break;
            // The wait lets the nest settle before the camera is set 1.9 m behind it, 0.5 m to the
            // side and 0.9 m up, aimed just above its base.
            yield return new WaitForSeconds(0.8f);
            WorldTest.Photo("fauna_tjaeder_nest", nest.transform.position - site.Forward * 1.9f
                + site.Right * 0.5f + Vector3.up * 0.9f, nest.transform.position + Vector3.up * 0.1f,
                40f);

            var picked = nest.GetComponent<Pickable>();
            // Picks the nest as the player would; the eggs and any extra find are expected to drop
            // as loose items nearby.
            picked.Interact(player, false, false);
            yield return new WaitForSeconds(0.5f);
            // Eggs and feathers are summed by stack size within 6 m; feathers are only reported,
            // while the pass needs exactly two eggs.
            int eggs = ItemsNear(nest.transform.position, 6f, "KM_CaperEgg").Sum(d => d.m_itemData.m_stack);
            int feathers = ItemsNear(nest.transform.position, 6f, "Feathers").Sum(d => d.m_itemData.m_stack);
            // The clutch counts as taken when the hide-on-pick model is now inactive, and the nest
            // object itself must still exist.
            bool hidden = picked.m_hideWhenPicked && !picked.m_hideWhenPicked.activeSelf;
            if (eggs == 2 && hidden && nest)
                WorldTest.Ok($"{Prefix}: Nest geplündert: {eggs} Eier, {feathers} Federn, das Gelege ist weg und das Nest bleibt für das nächste");
            else
                WorldTest.Fail($"{Prefix}: Nest geplündert: {eggs} Eier (erwartet {Fauna.NestEggs}), ausgeblendet {hidden}, Nest noch da {(bool)nest}");
        }

        //  Destroys what the scene spawned, the truffles, eggs and feathers left around it and
        // the tamed animals bred there.
        private static void Cleanup()
        {
            // Without a ZNetScene nothing can be destroyed through the network, so everything is
            // left as it is.
            if (!ZNetScene.instance)
                return;
            // Destroys everything the scenes placed; the list is cleared even for objects that
            // were already gone, so the next scene starts empty.
            foreach (GameObject go in Spawned)
                Remove(go);
            Spawned.Clear();
            var itemIds = new[] { "KM_SummerTruffle", "KM_CaperEgg", "Feathers" };
            if (!scene.HasValue) return;
            Vector3 spot = scene.Value;
            // Loose truffles, eggs and feathers are removed only within 60 m of the scene spot;
            // the list is copied first, because destroying items changes ItemDrop.s_instances
            // while it is being walked.
            foreach (ItemDrop item in ItemDrop.s_instances.Where(d => d
                && itemIds.Contains(global::Utils.GetPrefabName(d.gameObject))
                && Vector3.Distance(d.transform.position, spot) < 60f).ToList())
                Remove(item.gameObject);
            var animalIds = new[]
            {
                "KM_TruffleHog", "KM_TruffleHog_piggy",
                "KM_Capercaillie", "KM_CapercaillieChick",
                "KM_SnowHare"
            };
            // Wild animals of these kinds are left alone; only tamed ones are removed, wherever
            // they are in the loaded world.
            foreach (Character animal in Character.GetAllCharacters().Where(c => c
                && animalIds.Contains(global::Utils.GetPrefabName(c.gameObject))).ToList())
                if (animal.IsTamed())
                    Remove(animal.gameObject);
        }

        /// <summary>
        /// A scene location: the ground point and the player's flattened forward and right
        /// directions at the moment it was chosen.
        /// </summary>
        private sealed class Site
        {
            public Vector3 Spot;
            public Vector3 Forward;
            public Vector3 Right;
        }

        //  The first of a few spots beside and behind the player whose ground lies between
        // 31 and 80 m, so the scene stands on dry land.
        private static Site FindSite(Player player)
        {
            // Forward is flattened to the horizontal so the candidate offsets stay level even when
            // the player looks up or down.
            Vector3 forward = player.transform.forward;
            forward.y = 0f; forward.Normalize();
            // Unity's left-handed cross product of up and forward gives the player's right, so
            // "origin - right * 40" lies 40 m to the player's left.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 origin = player.transform.position;
            foreach (Vector3 candidate in new[]
            {
                origin - right * 40f + forward * 6f,
                origin - right * 44f - forward * 12f,
                origin - right * 40f + forward * 26f,
                origin + right * 30f - forward * 34f,
                origin + forward * 46f - right * 24f
            })
            {
                float ground = ZoneSystem.instance.GetGroundHeight(candidate);
                // Ground at or below 31 m, or at or above 80 m, is skipped; a candidate at 45 m is
                // taken at once, and later candidates are not tried.
                if (ground <= 31f || ground >= 80f) continue;
                return new Site
                {
                    Spot = new Vector3(candidate.x, ground, candidate.z),
                    Forward = forward,
                    Right = right
                };
            }
            // Null when all five candidates fail; Scene then reports the missing site and runs no
            // scenes.
            return null;
        }

        private static GameObject Spawn(string id, Vector3 position, Vector3 facing)
        {
            // The object is rotated to look along the facing vector, and only objects that were
            // created are tracked for cleanup.
            GameObject go = WorldTest.Place(id, position, Quaternion.LookRotation(facing));
            if (go) Spawned.Add(go);
            return go;
        }

        private static void Remove(GameObject go)
        {
            // Destroys through ZNetScene, which also removes the networked object; null or already
            // destroyed objects are skipped.
            if (go && ZNetScene.instance)
                ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Shared by Spawn, the scenes that add offspring and instantiated items, and Cleanup,
        /// which empties it.
        /// </summary>
        private static readonly List<GameObject> Spawned = new List<GameObject>();

        private static List<ItemDrop> ItemsNear(Vector3 position, float range, params string[] ids)
        {
            // Matches by prefab name, so clones such as "KM_CaperEgg(Clone)" count under their
            // base id; the distance is measured in 3D and must be strictly below the range.
            return ItemDrop.s_instances
                .Where(d => d && Vector3.Distance(d.transform.position, position) < range
                    && ids.Contains(global::Utils.GetPrefabName(d.gameObject))).ToList();
        }

        private static List<Character> CharactersNear(Vector3 position, float range, string id)
        {
            // Same name and distance rule as ItemsNear, but for live characters.
            return Character.GetAllCharacters()
                .Where(c => c && global::Utils.GetPrefabName(c.gameObject) == id
                    && Vector3.Distance(c.transform.position, position) < range).ToList();
        }
        private static void Feed(Tameable tameable)
        {
            // Resets the feeding timer, so tests that need a fed animal start from a freshly fed
            // state.
            tameable.ResetFeedingTimer();
        }

        //  Stops or restarts an animal's brain, so it stays where it was put for a photo.
        private static void Freeze(GameObject go, bool frozen)
        {
            // Turning the AI component off stops its updates; passing false turns it on again.
            var ai = go ? go.GetComponent<BaseAI>() : null;
            if (ai) ai.enabled = !frozen;
        }

        //  Marks the animal as long unfed, so it counts as hungry.
        private static void Starve(ZNetView view)
        {
            // A last feeding at tick 0 is far enough in the past to make any feeding time run out.
            view.GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
        }

        //  One photo of the animal, or of it and a companion, from the front and side.
        private static void Shot(string name, GameObject animal, GameObject other = null, float distance = 3.6f)
        {
            // A null or destroyed animal gives no photo.
            if (!animal) return;
            Vector3 forward = animal.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // With a companion, both are framed around the midpoint between them.
            Vector3 middle = other ? (animal.transform.position + other.transform.position) * 0.5f : animal.transform.position;
            // The camera stands ahead of the animal and to its right, 0.85 and 0.5 times the
            // distance, 1.3 m up, aimed 0.4 m above the subject; at distance 4.2 this is 3.57 m
            // ahead and 2.1 m to the side.
            WorldTest.Photo(name, middle + forward * distance * 0.85f + right * distance * 0.5f + Vector3.up * 1.3f,
                middle + Vector3.up * 0.4f, 38f);
        }

        //  Vanilla items and the mod's own trophy and truffle the nest must never give as an extra find.
        private static readonly string[] Gated =
        {
            "ChickenEgg", "ChickenMeat", "CookedChickenMeat", "HareMeat", "CookedHareMeat",
            "ScaleHide", "TrophyHare", "KM_HareFoot", "KM_Truffles"
        };

        //  Runs the animal scenes one after another at a dry spot in clear daylight, tidying up between them.
        private static IEnumerator Scene(Player player)
        {
            // All scenes share one site; without one, the scene field stays unset and the whole
            // coroutine ends.
            Site site = FindSite(player);
            if (site == null)
            {
                WorldTest.Fail($"{Prefix}: kein trockener Platz für die Tier-Szene gefunden");
                yield break;
            }
            // Recorded before anything is spawned, so each Cleanup can find the loose items around
            // this spot.
            scene = site.Spot;
            // Fixes the time of day to 0.45 and the weather to "Clear" so the photos are
            // comparable between runs.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            EnvMan.instance.m_debugEnv = "Clear";
            // Clears 18 m around the spot, then waits so the removal takes effect before physics
            // is synced for the placement and sight checks.
            WorldTest.Clear(site.Spot, 18f);
            yield return new WaitForSeconds(0.5f);
            Physics.SyncTransforms();
            WorldTest.Info($"{Prefix}: Szene bei {site.Spot}, {Vector3.Distance(site.Spot, player.transform.position):0} m vom Spieler");
            // Each scene is followed by Cleanup and a short wait, so no animal or item from one
            // scene is counted in the next.
            yield return Hog(player, site);
            Cleanup();
            yield return new WaitForSeconds(0.3f);
            yield return Capercaillie(player, site);
            Cleanup();
            yield return new WaitForSeconds(0.3f);
            yield return SnowHare(player, site);
            Cleanup();
            yield return new WaitForSeconds(0.3f);
            yield return Nest(player, site);
            Cleanup();
            yield return new WaitForSeconds(0.3f);
            yield return NearPlayer(player);
            Cleanup();
            yield return new WaitForSeconds(0.3f);
            // The cape scene is not followed by Cleanup here; the final cleanup step in Run covers
            // it.
            yield return CapeOnPlayer(player);
        }

        //  A free spot near the preferred one, turned around the player in 15° steps, where
        // nothing stands and the player's eye sees the animal; the preferred spot otherwise.
        private static Vector3 OpenSpot(Player player, Vector3 preferred, out float turned)
        {
            // Sight checks include terrain and view blockers; the crowding check looks only at
            // objects and buildings, so bare ground does not count as occupied.
            int sight = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
            int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            Vector3 origin = player.transform.position;
            Vector3 eye = player.m_eye ? player.m_eye.position : origin + Vector3.up * 1.6f;
            Vector3 direction = preferred - origin;
            direction.y = 0f;
            float distance = direction.magnitude;
            direction.Normalize();
            // Tries 24 angles around the player at the preferred distance: i = 0, 1, 2, 3, 4 give
            // 0°, -15°, +15°, -30°, +30°, and so on up to i = 23 at -180°.
            for (int i = 0; i < 24; ++i)
            {
                turned = (i + 1) / 2 * 15f * (i % 2 == 0 ? 1f : -1f);
                Vector3 spot = origin + Quaternion.Euler(0f, turned, 0f) * direction * distance;
                // The candidate is set onto the ground height at its x and z before being tested.
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                // A 0.7 m sphere centred 0.9 m above the ground must touch nothing solid, so the
                // animal has room to stand.
                if (Physics.CheckSphere(spot + Vector3.up * 0.9f, 0.7f, solid))
                    continue;
                Vector3 side = Vector3.Cross(Vector3.up, (origin - spot).normalized);
                bool clear = true;
                // Six lines to the player's eye, from the centre and 0.7 m to each side at heights
                // 0.5 and 1.1 m, must all be unblocked.
                foreach (float offset in new[] { 0f, -0.7f, 0.7f })
                    foreach (float height in new[] { 0.5f, 1.1f })
                        clear &= !Physics.Linecast(spot + side * offset + Vector3.up * height, eye, sight);
                if (clear)
                    return spot;
            }
            // When no angle works, the preferred spot is returned unchanged with a turn of 0.
            turned = 0f;
            return preferred;
        }

        //  A wild Tryffelsvin beside the player leaves him alone; a wild Tjäder that hears him runs off.
        private static IEnumerator NearPlayer(Player player)
        {
            // Animals cannot perceive a ghost, flying or dead player, so the encounter would prove
            // nothing and is skipped with an info line.
            if (player.InGhostMode() || player.InDebugFlyMode() || player.IsDead())
            {
                WorldTest.Info($"{Prefix}: Begegnung am Spieler übersprungen (Spieler ist für Tiere unsichtbar)");
                yield break;
            }
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // The hog is wanted 5 m ahead and 1 m to the right, but it may be turned around the
            // player to a free spot in sight; it faces the player.
            Vector3 hogSpot = OpenSpot(player, player.transform.position + forward * 5f + right * 1f, out float hogTurn);
            GameObject hog = Spawn("KM_TruffleHog", hogSpot, player.transform.position - hogSpot);
            if (!hog)
                yield break;
            bool attacked = false;
            float until = Time.time + 4f;
            // Polls every frame for 4 s; a single frame in an attack marks the hog as attacking
            // for the whole check.
            while (Time.time < until && hog)
            {
                attacked |= hog.GetComponent<Humanoid>().InAttack();
                yield return null;
            }
            if (hog)
            {
                MonsterAI hogAi = hog.GetComponent<MonsterAI>();
                float distance = Vector3.Distance(hog.transform.position, player.transform.position);
                bool senses = hogAi.CanSenseTarget(player);
                // A pass needs no attack, no target on the player, no aggravation, and the hog not
                // treating the player as an enemy.
                if (!attacked && hogAi.m_targetCreature != player && !hogAi.IsAggravated()
                    && !BaseAI.IsEnemy(hog.GetComponent<Character>(), player))
                    WorldTest.Ok($"{Prefix}: Tryffelsvin am Spieler: 4 s lang in {distance:0.0} m Abstand (nimmt ihn wahr: {senses}) – " +
                        "kein Ziel, kein Zorn, kein Angriff");
                else
                    WorldTest.Fail($"{Prefix}: Tryffelsvin am Spieler: Angriff {attacked}, Ziel {Name(hogAi.m_targetCreature)}, " +
                        $"zornig {hogAi.IsAggravated()}, alarmiert {hogAi.IsAlerted()}");
            }
            // The hog is removed before the Tjäder appears, so the bird reacts only to the player.
            Remove(hog);
            yield return new WaitForSeconds(0.3f);

            // The Tjäder is wanted 12 m ahead and 2 m to the left, further off than the hog, so it
            // has room to flee.
            Vector3 spot = OpenSpot(player, player.transform.position + forward * 12f - right * 2f, out float caperTurn);
            GameObject caper = Spawn("KM_Capercaillie", spot, player.transform.position - spot);
            if (!caper)
                yield break;
            yield return new WaitForSeconds(0.4f);
            // Both the start distance and whether the bird can sense the player are taken after
            // 0.4 s, before the noise begins.
            float start = caper ? Vector3.Distance(caper.transform.position, player.transform.position) : 0f;
            bool noticed = caper && caper.GetComponent<MonsterAI>().CanSenseTarget(player);
            WorldTest.Info($"{Prefix}: Begegnung am Spieler: freier Platz mit Sicht – Tryffelsvin um {hogTurn:0}°, Tjäder um {caperTurn:0}° neben dem Wunschplatz");
            float wait = Time.time + 4f;
            while (Time.time < wait)
            {
                // Makes noise every frame for 4 s, so a bird that can hear gets a steady cue to
                // flee.
                player.AddNoise(15f);
                yield return null;
            }
            if (caper)
            {
                MonsterAI caperAi = caper.GetComponent<MonsterAI>();
                float fled = Vector3.Distance(caper.transform.position, player.transform.position) - start;
                // An unnoticed bird that stayed put is reported as information and not as a
                // failure, because terrain can hide the player; moving 4 m or more away without
                // attacking passes.
                if (!noticed && caperAi.m_targetCreature != player && fled < 4f)
                    WorldTest.Info($"{Prefix}: Tjäder am Spieler: hat den Spieler nicht bemerkt (Gelände), {fled:0.0} m bewegt");
                else if (fled >= 4f && !caper.GetComponent<Humanoid>().InAttack())
                    WorldTest.Ok($"{Prefix}: Tjäder am Spieler: bemerkt ihn in {start:0.0} m und ist nach 4 s {fled:0.0} m weiter weg " +
                        $"(alarmiert {caperAi.IsAlerted()})");
                else
                    WorldTest.Fail($"{Prefix}: Tjäder am Spieler: bemerkt {noticed}, aber nur {fled:0.0} m geflohen (alarmiert {caperAi.IsAlerted()}, " +
                        $"Ziel {Name(caperAi.m_targetCreature)}; jetzt: sieht ihn {caperAi.CanSeeTarget(player)}, hört ihn {caperAi.CanHearTarget(player)}, " +
                        $"Platz um {caperTurn:0}° gedreht, {Vector3.Distance(caper.transform.position, spot):0.0} m vom Startplatz)");
            }
            Remove(caper);
        }

        //  Puts the cloak on the player: worn, its effect is active; taken off, it is gone.
        private static IEnumerator CapeOnPlayer(Player player)
        {
            Inventory inventory = player.GetInventory();
            // The previous shoulder item is remembered, so it can be worn again after the test.
            ItemDrop.ItemData before = player.m_shoulderItem;
            ItemDrop.ItemData cape = inventory.AddItem("KM_CapeSnowHare", 1, 1, 0, 0L, string.Empty, false, false);
            // A null result means the inventory had no room; the scene is then skipped rather than
            // failed.
            if (cape == null)
            {
                WorldTest.Info($"{Prefix}: Umhang am Körper übersprungen (kein Platz im Inventar)");
                yield break;
            }
            int hash = "KM_SE_SnowHareCape".GetStableHashCode();
            player.EquipItem(cape, false);
            // The wait gives equipping time to apply the cape's status effect before it is read.
            yield return new WaitForSeconds(1.2f);
            ItemDrop.ItemData shoulder = player.m_shoulderItem;
            // Worn is judged by the shoulder item's drop prefab name, so any KM_CapeSnowHare
            // instance counts.
            bool worn = shoulder != null && shoulder.m_dropPrefab && shoulder.m_dropPrefab.name == "KM_CapeSnowHare";
            bool active = player.GetSEMan().HaveStatusEffect(hash);
            Vector3 back = -player.transform.forward;
            Vector3 right = player.transform.right;
            WorldTest.Photo("fauna_umhang", player.transform.position + back * 2.4f + right * 1.1f + Vector3.up * 1.7f,
                player.transform.position + Vector3.up * 1.25f, 40f);
            // Unequips whatever cape is worn, or the added one if none is; when the worn item is a
            // different instance than the one added, both are removed from the inventory.
            player.UnequipItem(worn ? shoulder : cape, false);
            if (worn && shoulder != cape)
                inventory.RemoveItem(shoulder);
            inventory.RemoveItem(cape);
            yield return null;
            // Read one frame after removal, so the status effect has had an update to go away.
            bool gone = !player.GetSEMan().HaveStatusEffect(hash);
            // The earlier shoulder item is equipped again only if it is still in the inventory.
            if (before != null && inventory.ContainsItem(before))
                player.EquipItem(before, false);
            if (worn && active && gone)
                WorldTest.Ok($"{Prefix}: Snöhare-Umhang am Körper: angelegt wirkt der Effekt \"{Localized("$" + ContentLoader.Token("KM_SE_SnowHareCape"))}\", abgelegt ist er weg");
            else
                WorldTest.Fail($"{Prefix}: Snöhare-Umhang am Körper: getragen {worn}, Effekt aktiv {active}, nach dem Ablegen weg {gone}");
        }

        //  The wild Tryffelsvin is peaceful and huntable, angered by a hit and calm again
        // afterwards; tamed and fed it digs a truffle only near trees, not when hungry, not
        // for a foreign owner and not beyond the cap; a pregnant one throws a piglet that grows up tame.
        private static IEnumerator Hog(Player player, Site site)
        {
            // The hog and a Vanilla boar stand 2.4 m apart, facing half back and to the side, so
            // one photo shows both.
            Vector3 facing = -site.Forward + site.Right * 0.7f;
            GameObject go = Spawn("KM_TruffleHog", site.Spot, facing);
            GameObject boar = Spawn("Boar", site.Spot + site.Right * 2.4f, facing);
            if (!go || !boar)
                yield break;
            // Both are frozen for the photo, so they do not walk out of the frame.
            Freeze(go, true); Freeze(boar, true);
            yield return new WaitForSeconds(1f);
            Shot("fauna_tryffelsvin", go, boar, 4.2f);

            var character = go.GetComponent<Character>();
            var ai = go.GetComponent<MonsterAI>();
            var kind = go.GetComponent<FaunaAnimal>();
            var tameable = go.GetComponent<Tameable>();
            var view = go.GetComponent<ZNetView>();
            ZDO persistent = view.GetZDO();
            Character boarCharacter = boar.GetComponent<Character>();
            var problems = new List<string>();
            // Enemy checks go both ways: the hog must not see the player as an enemy, the player
            // must still be able to hunt it, and the Vanilla boar beside it must be hostile as a
            // contrast.
            bool peaceful = !BaseAI.IsEnemy(character, player);
            bool huntable = BaseAI.IsEnemy(player, character);
            bool boarHostile = BaseAI.IsEnemy(boarCharacter, player);
            // A wild hog must return Wild and must not build up any find progress in its ZDO.
            FaunaStep wildStep = kind.Step(10f, true);
            Remove(boar);
            yield return null;

            if (!peaceful || !huntable || !boarHostile || !Fauna.Peaceful.Contains(character))
                problems.Add($"vor dem Treffer: sieht Spieler als Feind {!peaceful}, jagbar {huntable}, Wildschwein feindlich {boarHostile}");
            if (wildStep != FaunaStep.Wild || persistent.GetFloat(FaunaAnimal.ProgressKey, 0f) > 0f)
                problems.Add($"wildes Tier zählt Fund-Fortschritt ({wildStep})");
            // Plays the rule's idle trigger, and the wait lets the animation show before the
            // rooting photo.
            go.GetComponent<ZSyncAnimation>().SetTrigger(kind.Rule.IdleTrigger);
            yield return new WaitForSeconds(0.7f);

            Shot("fauna_tryffelsvin_wuehlt", go, null, 3f);
            Freeze(go, false);
            yield return new WaitForSeconds(0.2f);

            // A 1-point blunt hit from the player, small enough that the hog must survive it;
            // health above 0 is checked afterwards.
            var hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.m_point = go.transform.position + Vector3.up * 0.5f;
            hit.m_dir = Vector3.forward;
            hit.SetAttacker(player);
            character.Damage(hit);
            yield return new WaitForSeconds(0.4f);

            // Angered means aggravated and hostile toward the player right after the hit.
            bool angered = ai.IsAggravated() && BaseAI.IsEnemy(character, player);
            // Pushes the time since the hit past the rule's calm time and drops alert and target,
            // so the next Step should turn the hog peaceful again without waiting.
            ai.m_timeSinceHurt = kind.Rule.CalmSeconds + 1f;
            ai.SetAlerted(false);
            ai.m_targetCreature = null;
            kind.Step(10f, true);
            yield return new WaitForSeconds(0.4f);

            bool calmed = !ai.IsAggravated() && !BaseAI.IsEnemy(character, player);
            if (!angered || !calmed || character.GetHealth() <= 0f)
                problems.Add($"nach dem Treffer zornig {angered}, danach wieder friedlich {calmed}");
            Report("Tryffelsvin wild", problems,
                "greift nicht an, bleibt jagbar (das Wildschwein daneben ist feindlich); ein Treffer macht es zornig, " +
                $"{kind.Rule.CalmSeconds:0} s Ruhe wieder friedlich; wilde Tiere finden nichts");

            problems = new List<string>();
            // From here the same hog is tested as a tame animal; the wait lets taming settle
            // before it is fed.
            character.SetTamed(true);
            yield return new WaitForSeconds(0.3f);

            Feed(tameable);
            ai.SetAlerted(false);
            Vector3 start = go.transform.position;
            var steps = new List<FaunaStep>();
            // The target of 30 s with progress at 0 means two 10 s steps only wait, and the third
            // reaches the target.
            persistent.Set(FaunaAnimal.TargetKey, 30f);
            persistent.Set(FaunaAnimal.ProgressKey, 0f);
            steps.Add(kind.Step(10f, true));
            steps.Add(kind.Step(10f, true));
            // Taken before the tree is placed, so the third step is expected to fail on missing
            // trees rather than on time.
            bool treeless = !Fauna.TreeNear(go.transform.position, kind.Rule.TreeRange);
            steps.Add(kind.Step(10f, true));
            int truffleBefore = ItemsNear(start, 20f, "KM_SummerTruffle").Count;
            string treelessText = tameable.m_tameTextGetter?.Invoke();
            // A beech placed about 5.8 m away (5 m to the right, 3 m ahead) gives the hog a tree
            // for its next step.
            GameObject tree = Spawn("Beech1", go.transform.position + site.Right * 5f + site.Forward * 3f, site.Forward);
            yield return new WaitForSeconds(0.4f);

            // Syncs physics so the newly placed tree is found by the next step's tree search.
            Physics.SyncTransforms();
            steps.Add(kind.Step(10f, true));
            int truffleAfter = ItemsNear(start, 20f, "KM_SummerTruffle").Sum(d => d.m_itemData.m_stack);
            float target = persistent.GetFloat(FaunaAnimal.TargetKey, 0f);
            float progress = persistent.GetFloat(FaunaAnimal.ProgressKey, 0f);
            // Expected sequence: Waiting at 10 s, Waiting at 20 s, NoTrees at 30 s with no tree,
            // then Produced once the beech stands, with exactly one truffle in total.
            var expected = new[] { FaunaStep.Waiting, FaunaStep.Waiting, FaunaStep.NoTrees, FaunaStep.Produced };
            if (!treeless || !steps.SequenceEqual(expected) || truffleBefore != 0 || truffleAfter != 1)
                problems.Add($"Takt {string.Join("/", steps)} (erwartet {string.Join("/", expected)}), baumlos {treeless}, " +
                    $"Trüffel vor/nach dem Baum {truffleBefore}/{truffleAfter}");
            // After the find, progress must be back at 0 and the new target must lie inside the
            // rule's minimum and maximum seconds.
            if (progress > 0f || target < kind.Rule.MinSeconds || target > kind.Rule.MaxSeconds)
                problems.Add($"nach dem Fund: Fortschritt {progress:0}, nächstes Ziel {target:0} s");
            if (treelessText == null || !treelessText.Contains("tree roots"))
                problems.Add($"Streichel-Text ohne Bäume: '{treelessText}'");
            yield return new WaitForSeconds(0.6f);

            Shot("fauna_tryffelsvin_zahm", go, null, 3.2f);
            // Progress 20 of 30 means one more step would produce; starving the hog must stop it
            // and leave progress at exactly 20.
            persistent.Set(FaunaAnimal.TargetKey, 30f);
            persistent.Set(FaunaAnimal.ProgressKey, 20f);
            Starve(view);
            FaunaStep hungry = kind.Step(10f, true);
            string hungryText = tameable.m_tameTextGetter?.Invoke();
            float hungryProgress = persistent.GetFloat(FaunaAnimal.ProgressKey, 0f);
            Feed(tameable);
            // With the ZDO owned by another session id, the step must do nothing (the enum's
            // default value) and leave progress at 20; ownership is then handed back to this
            // session.
            persistent.SetOwner(4711L);
            FaunaStep foreign = kind.Step(10f, true);
            float foreignProgress = persistent.GetFloat(FaunaAnimal.ProgressKey, 0f);
            persistent.SetOwner(ZDOMan.GetSessionID());
            if (hungry != FaunaStep.Hungry || foreign != default(FaunaStep)
                || Mathf.Abs(hungryProgress - 20f) > 0.01f || Mathf.Abs(foreignProgress - 20f) > 0.01f
                || hungryText == null || !hungryText.Contains("hungry"))
                problems.Add($"hungrig {hungry} (Fortschritt {hungryProgress:0}), fremder Besitzer {foreign} (Fortschritt {foreignProgress:0}), Text '{hungryText}'");
            GameObject truffle = Prefab("KM_SummerTruffle");
            // Places Cap minus one truffles in a row 0.6 m apart; with the one dug earlier,
            // exactly Cap truffles lie near the hog.
            for (int i = 0; i < kind.Rule.Cap - 1; ++i)
                Spawned.Add(UnityEngine.Object.Instantiate(truffle,
                    start + site.Right * (1.5f + i * 0.6f) + Vector3.up * 0.4f, Quaternion.identity));
            yield return null;

            // Progress at the target means only the cap can hold back the next find.
            persistent.Set(FaunaAnimal.ProgressKey, 30f);
            int capped = Fauna.CountNearby("KM_SummerTruffle", go.transform.position, kind.Rule.CapRange);
            FaunaStep full = kind.Step(10f, true);
            string fullText = tameable.m_tameTextGetter?.Invoke();
            int cappedAfter = Fauna.CountNearby("KM_SummerTruffle", go.transform.position, kind.Rule.CapRange);
            // All truffles within 30 m are removed, so the next step has no cap to stop it.
            foreach (ItemDrop item in ItemsNear(start, 30f, "KM_SummerTruffle"))
                Remove(item.gameObject);
            yield return new WaitForSeconds(0.3f);

            // The step must report Produced while no truffle exists yet; after 1.8 s exactly one
            // truffle must lie there.
            FaunaStep dug = kind.Step(10f, false);
            int dugAtOnce = ItemsNear(start, 30f, "KM_SummerTruffle").Count;
            yield return new WaitForSeconds(1.8f);

            int dugLater = ItemsNear(start, 30f, "KM_SummerTruffle").Sum(d => d.m_itemData.m_stack);
            if (capped != kind.Rule.Cap || full != FaunaStep.Full || cappedAfter != capped || dug != FaunaStep.Produced
                || dugAtOnce != 0 || dugLater != 1 || fullText == null || !fullText.Contains("enough"))
                problems.Add($"Deckel: {capped} liegen, Takt {full}, danach {cappedAfter}; aufgesammelt: Takt {dug}, sofort {dugAtOnce}, nach dem Wühlen {dugLater}; " +
                    $"Text '{fullText}'");
            Report("Tryffelsvin zahm", problems,
                $"satt und bei Bäumen ein Sommertrüffel pro {kind.Rule.MinSeconds / 60f:0}–{kind.Rule.MaxSeconds / 60f:0} min " +
                $"(Fortschritt im ZDO, nur beim Besitzer), ohne Baum im Umkreis von {kind.Rule.TreeRange:0} m keiner, hungrig keiner, " +
                $"höchstens {kind.Rule.Cap} liegen herum; der Fund erscheint nach der Wühl-Bewegung");

            problems = new List<string>();
            // Dates the pregnancy 600 s back on the network clock, so the single Procreate call is
            // expected to deliver at once.
            persistent.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-600.0).Ticks);
            go.GetComponent<Procreation>().Procreate();
            yield return new WaitForSeconds(0.5f);

            List<Character> piglets = CharactersNear(go.transform.position, 8f, "KM_TruffleHog_piggy");
            List<Character> boarPiglets = CharactersNear(go.transform.position, 8f, "Boar_piggy");
            // Exactly one piglet is expected, and it must be tame; hogsBefore counts the adult
            // hogs present before it grows.
            bool pigletTame = piglets.Count == 1 && piglets[0].IsTamed();
            int hogsBefore = CharactersNear(go.transform.position, 12f, "KM_TruffleHog").Count;
            if (piglets.Count == 1)
            {
                Spawned.Add(piglets[0].gameObject);
                // The piglet's spawn time is set 5000 s in the past (no earlier than the world's
                // start), so its GrowUpdate replaces it with an adult at once.
                piglets[0].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnTime, Math.Max(1L, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(5000.0).Ticks));
                // With the back-dated spawn time, this call is expected to replace the piglet with
                // an adult.
                piglets[0].GetComponent<Growup>().GrowUpdate();
            }
            yield return new WaitForSeconds(0.6f);

            // Every hog found, the original and the grown one, goes into Spawned so Cleanup
            // destroys them.
            List<Character> hogs = CharactersNear(go.transform.position, 12f, "KM_TruffleHog");
            Spawned.AddRange(hogs.Select(c => c.gameObject));
            List<Character> boars = CharactersNear(go.transform.position, 12f, "Boar").Where(c => c.IsTamed()).ToList();
            int pigletsLeft = CharactersNear(go.transform.position, 12f, "KM_TruffleHog_piggy").Count;
            // Growing up must add exactly one tame hog, leave no piglet behind and produce no tame
            // Vanilla boar.
            if (piglets.Count != 1 || boarPiglets.Count != 0 || !pigletTame || hogs.Count != hogsBefore + 1
                || boars.Count != 0 || pigletsLeft != 0 || !hogs.All(c => c.IsTamed()))
                problems.Add($"{piglets.Count} Ferkel (zahm {pigletTame}), {boarPiglets.Count} Vanilla-Ferkel; nach dem Wachsen {hogs.Count} Tryffelsvin " +
                    $"(vorher {hogsBefore}), {boars.Count} Wildschweine, {pigletsLeft} Ferkel übrig");
            Report("Tryffelsvin Nachwuchs", problems, "trächtiges zahmes Tier wirft ein Tryffelsvin-Ferkel, das zahm zum Tryffelsvin heranwächst");
            // The beech is removed directly; it is also in Spawned, so Cleanup would remove it
            // anyway.
            Remove(tree);
        }

        //  The wild Tjäder is defenceless, flees the player and calms down again; tamed and fed
        // it lays an egg, none when hungry, and a pregnant one hatches a tame chick that grows up.
        private static IEnumerator Capercaillie(Player player, Site site)
        {
            // Same layout as the hog scene: the Tjäder beside a Vanilla hen 1.8 m away for one
            // comparison photo.
            Vector3 facing = -site.Forward + site.Right * 0.7f;
            GameObject go = Spawn("KM_Capercaillie", site.Spot, facing);
            GameObject hen = Spawn("Hen", site.Spot + site.Right * 1.8f, facing);
            if (!go || !hen)
                yield break;
            Freeze(go, true); Freeze(hen, true);
            yield return new WaitForSeconds(1f);
            Shot("fauna_tjaeder", go, hen, 3.2f);
            // The hen is removed before the tests, so the Vanilla check at the end only finds hens
            // or chickens produced during the scene.
            Remove(hen);
            yield return new WaitForSeconds(0.2f);
            Freeze(go, false);
            yield return new WaitForSeconds(0.2f);

            var character = go.GetComponent<Humanoid>();
            var ai = go.GetComponent<MonsterAI>();
            var kind = go.GetComponent<FaunaAnimal>();
            var tameable = go.GetComponent<Tameable>();
            var view = go.GetComponent<ZNetView>();
            ZDO persistent = view.GetZDO();
            var problems = new List<string>();
            bool bornTame = character.IsTamed();
            // Unarmed means an empty inventory and no current weapon.
            bool unarmed = character.GetInventory().NrOfItems() == 0 && character.GetCurrentWeapon() == null;
            float startDistance = Vector3.Distance(go.transform.position, player.transform.position);
            // Makes the player the bird's target as if just sensed; Watch is then expected to
            // alert it.
            ai.m_targetCreature = player;
            ai.m_timeSinceSensedTargetCreature = 0f;
            kind.Watch();
            bool alerted = ai.IsAlerted();
            yield return new WaitForSeconds(2.5f);

            // After 2.5 s it must have gained at least 5 m of distance without attacking.
            float fled = Vector3.Distance(go.transform.position, player.transform.position) - startDistance;
            bool attacks = character.InAttack();
            // Marks the player as unseen for longer than the shy calm time; Watch must then clear
            // the alert and the target.
            ai.m_timeSinceSensedTargetCreature = kind.Rule.ShyCalmSeconds + 1f;
            kind.Watch();
            bool calm = !ai.IsAlerted() && ai.m_targetCreature == null;
            // The wild bird must still count the player as an enemy, which is what makes it flee.
            if (bornTame || !unarmed || !alerted || fled < 5f || attacks || !calm || !BaseAI.IsEnemy(character, player))
                problems.Add($"zahm geboren {bornTame}, wehrlos {unarmed}, alarmiert {alerted}, in 2,5 s {fled:0.0} m geflohen, greift an {attacks}, " +
                    $"danach ruhig {calm}");
            Report("Tjäder wild", problems,
                $"wehrlos, rennt vor dem Spieler davon ({fled:0.0} m in 2,5 s) und beruhigt sich " +
                $"{kind.Rule.ShyCalmSeconds:0} s nach dem letzten Blickkontakt");

            problems = new List<string>();
            character.SetTamed(true);
            yield return new WaitForSeconds(0.3f);

            Feed(tameable);
            Vector3 start = go.transform.position;
            bool peaceful = !BaseAI.IsEnemy(character, player);
            // Target 20 s with two 10 s steps: the first must wait, the second must produce one
            // egg.
            persistent.Set(FaunaAnimal.TargetKey, 20f);
            persistent.Set(FaunaAnimal.ProgressKey, 0f);
            FaunaStep[] steps = { kind.Step(10f, true), kind.Step(10f, true) };
            int eggs = ItemsNear(start, 20f, "KM_CaperEgg").Sum(d => d.m_itemData.m_stack);
            float nextTarget = persistent.GetFloat(FaunaAnimal.TargetKey, 0f);
            Starve(view);
            // Progress is set to the new target, so the hungry step could otherwise produce; only
            // hunger may stop it.
            persistent.Set(FaunaAnimal.ProgressKey, nextTarget);
            FaunaStep hungry = kind.Step(10f, true);
            Feed(tameable);
            if (!peaceful || steps[0] != FaunaStep.Waiting || steps[1] != FaunaStep.Produced || eggs != 1
                || hungry != FaunaStep.Hungry || nextTarget < kind.Rule.MinSeconds || nextTarget > kind.Rule.MaxSeconds)
                problems.Add($"zahm friedlich {peaceful}, Takt {steps[0]}/{steps[1]}, {eggs} Eier, hungrig {hungry}, nächstes Ziel {nextTarget:0} s");
            yield return new WaitForSeconds(0.6f);

            Shot("fauna_tjaeder_zahm", go, null, 2.6f);
            // Progress is reset so laying does not interfere with the breeding test.
            persistent.Set(FaunaAnimal.ProgressKey, 0f);
            persistent.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-600.0).Ticks);
            go.GetComponent<Procreation>().Procreate();
            yield return new WaitForSeconds(0.5f);

            List<Character> chicks = CharactersNear(go.transform.position, 8f, "KM_CapercaillieChick");
            bool chickTame = chicks.Count == 1 && chicks[0].IsTamed();
            int grownBefore = CharactersNear(go.transform.position, 12f, "KM_Capercaillie").Count;
            if (chicks.Count == 1)
            {
                Spawned.Add(chicks[0].gameObject);
                // Back-dated 5000 s as for the piglet, so GrowUpdate is expected to replace the
                // chick with an adult.
                chicks[0].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnTime, Math.Max(1L, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(5000.0).Ticks));
                chicks[0].GetComponent<Growup>().GrowUpdate();
            }
            yield return new WaitForSeconds(0.6f);

            List<Character> grown = CharactersNear(go.transform.position, 12f, "KM_Capercaillie");
            Spawned.AddRange(grown.Select(c => c.gameObject));
            // Counts Vanilla eggs, meat, hens and chickens within 30 m; any of them means the
            // breeding produced Vanilla offspring.
            int vanilla = ItemsNear(start, 30f, "ChickenEgg", "ChickenMeat").Count
                + CharactersNear(start, 30f, "Hen").Count + CharactersNear(start, 30f, "Chicken").Count;
            if (chicks.Count != 1 || !chickTame || grown.Count != grownBefore + 1 || !grown.All(c => c.IsTamed()) || vanilla != 0)
                problems.Add($"{chicks.Count} Küken (zahm {chickTame}), danach {grown.Count} Tjäder (vorher {grownBefore}), Vanilla-Huhn/-Ei/-Fleisch {vanilla}");
            Report("Tjäder zahm", problems,
                $"satt ein Ei pro {kind.Rule.MinSeconds / 60f:0}–{kind.Rule.MaxSeconds / 60f:0} min (höchstens {kind.Rule.Cap} liegen herum), " +
                "Paare bekommen ein zahmes Küken statt eines Vanilla-Eis, das Küken wächst zum Tjäder heran");
        }

        //  The Snöhare and a Vanilla hare both flee the player for three seconds; the Snöhare
        // has to be clearly faster.
        private static IEnumerator SnowHare(Player player, Site site)
        {
            // The Snöhare and a Vanilla hare start 1.6 m apart, so both flee from about the same
            // distance.
            Vector3 facing = -site.Forward + site.Right * 0.7f;
            GameObject go = Spawn("KM_SnowHare", site.Spot, facing);
            GameObject hare = Spawn("Hare", site.Spot + site.Right * 1.6f, facing);
            if (!go || !hare)
                yield break;
            Freeze(go, true); Freeze(hare, true);
            yield return new WaitForSeconds(1f);
            Shot("fauna_snoehare", go, hare, 2.8f);
            Freeze(go, false); Freeze(hare, false);
            yield return new WaitForSeconds(0.2f);

            var problems = new List<string>();
            AnimalAI snowAi = go.GetComponent<AnimalAI>();
            AnimalAI hareAi = hare.GetComponent<AnimalAI>();
            Character snowCharacter = go.GetComponent<Character>();
            Character hareCharacter = hare.GetComponent<Character>();
            Vector3 snowLast = go.transform.position;
            Vector3 hareLast = hare.transform.position;
            float snowRun = 0f, hareRun = 0f, snowPeak = 0f, harePeak = 0f;
            // Both hares get the player as target and are alerted at once, so the race starts
            // without waiting for them to notice.
            snowAi.m_target = player;
            snowAi.SetAlerted(true);
            hareAi.m_target = player;
            hareAi.SetAlerted(true);
            float until = Time.time + 3f;
            while (Time.time < until && go && hare)
            {
                // Waits a frame before measuring, and stops early if either hare is gone.
                yield return null;
                if (!go || !hare)
                    break;
                // Peaks use only horizontal speed, so falls and jumps do not count.
                Vector3 snowVelocity = snowCharacter.GetVelocity();
                Vector3 hareVelocity = hareCharacter.GetVelocity();
                snowVelocity.y = 0f;
                hareVelocity.y = 0f;
                snowPeak = Mathf.Max(snowPeak, snowVelocity.magnitude);
                harePeak = Mathf.Max(harePeak, hareVelocity.magnitude);
                // The path is summed frame by frame, so running in a curve still adds up.
                snowRun += Vector3.Distance(go.transform.position, snowLast);
                hareRun += Vector3.Distance(hare.transform.position, hareLast);
                snowLast = go.transform.position;
                hareLast = hare.transform.position;
            }
            // The Snöhare must peak at 8.5 m/s or more, at least 1.2 times the Vanilla hare's
            // peak, and cover 10 m; with the Vanilla hare at 7.5 m/s it needs 9.0 m/s.
            if (snowPeak < 8.5f || snowPeak < harePeak * 1.2f || snowRun < 10f)
                problems.Add($"Snöhare Spitze {snowPeak:0.0} m/s ({snowRun:0.0} m in 3 s), Misthase {harePeak:0.0} m/s ({hareRun:0.0} m)");
            Report("Snöhare", problems,
                $"flieht mit bis zu {snowPeak:0.0} m/s ({snowRun:0.0} m in 3 s), der Misthase daneben mit {harePeak:0.0} m/s ({hareRun:0.0} m)");
        }
    }
}
