/*
 * Runs an in-world self-test of the loot content and reports each result through WorldTest.Ok,
 * Fail and Info. Synchronous checks come first: pools and tiers, chest roll statistics, cache
 * prefabs, the magpie nest and rare items. Coroutines then spawn chests and pickables behind the
 * player and harvest them, and a last routine stages a scene for photos. Randomness is steered
 * through static override fields on Loot and SecretRecipes, which are set just before a placement
 * or roll and reset to null in finally blocks. Step and Wrap turn exceptions into Fail reports, so
 * one crashing check does not stop the rest.
 */
using Elvatec.Content;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace Elvatec.Dev
{
    /// <summary>
    /// Holds no state of its own besides two constants. All shared state lives in the Loot and
    /// SecretRecipes override fields that the routines set and reset.
    /// </summary>
    internal static class WorldTestLoot
    {
        /// <summary>
        /// Starts every report message, so this suite's results can be told apart in the WorldTest
        /// output.
        /// </summary>
        private const string Prefix = "Fundstücke";
        /// <summary>
        /// CheckRolls requires this item to appear only in pools that belong to shipwreck chests,
        /// and it measures the item's drop rate there.
        /// </summary>
        private const string Pearl = "KM_LeviathanPearl";

        /// <summary>
        /// The five synchronous steps all run during the first MoveNext, before anything yields.
        /// Each world routine is then yielded as a nested enumerator, so a coroutine runner that
        /// executes nested enumerators finishes one routine before starting the next.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player)
        {
            // These checks need no frames, so they run at once. If one throws, Step reports it and
            // the next check still runs.
            Step("Töpfe", CheckTables);
            Step("Truhen-Würfel", CheckRolls);
            Step("Verstecke", CheckCaches);
            Step("Elsternest", CheckNest);
            Step("Seltene Funde", CheckRareItems);
            yield return Wrap(CheckChests(player));
            yield return Wrap(CheckLuckyFinds(player));
            yield return Wrap(CheckRareFinds(player));
            yield return Wrap(Scene(player));
        }

        /// <summary>
        /// Runs one synchronous check and converts any exception into a Fail report that names the
        /// step, so the remaining steps still execute.
        /// </summary>
        private static void Step(string name, System.Action action)
        {
            try { action(); }
            catch (System.Exception e) { WorldTest.Fail($"{Prefix}: Schritt '{name}' abgestürzt: {e}"); }
        }

        /// <summary>
        /// C# forbids yield return inside a try that has a catch. So the inner routine's MoveNext
        /// and Current are read inside the try, and the yield happens outside it. If the inner
        /// routine throws, its own finally blocks run while the exception unwinds, so its overrides
        /// are reset before the failure is reported and only that routine ends.
        /// </summary>
        private static System.Collections.IEnumerator Wrap(System.Collections.IEnumerator routine)
        {
            while (true)
            {
                object step;
                try { if (!routine.MoveNext()) yield break; step = routine.Current; }
                catch (System.Exception e) { WorldTest.Fail($"{Prefix}: Ablauf abgestürzt: {e}"); yield break; }
                // Passes the inner routine's value through unchanged, so WaitForSeconds or null
                // reach the scheduler as if the routine were yielded directly.
                yield return step;
            }
        }

        /// <summary>
        /// Returns a work spot 36 m behind and 16 m to the left of the player, plus the horizontal
        /// forward and right axes. Cross(up, forward) gives the right-hand axis in Unity's
        /// coordinates. Example: a player at the origin facing +z gives the spot (-16, y, -36) and
        /// right = (1, 0, 0).
        /// </summary>
        private static (Vector3, Vector3, Vector3) Place(Player player)
        {
            // Zeroing y before normalizing keeps every later offset level, even if the player's
            // transform is pitched.
            var forward = player.transform.forward; forward.y = 0; forward.Normalize();
            var right = Vector3.Cross(Vector3.up, forward);
            return (player.transform.position - forward * 36f - right * 16f, forward, right);
        }

        private static void Destroy(System.Collections.Generic.IEnumerable<GameObject> objects)
        {
            // The Where skips null and already destroyed entries, which the lists collect when a
            // placement failed or an object was destroyed earlier.
            foreach (var go in objects.Where(go => go)) ZNetScene.instance.Destroy(go);
        }

        private static string Translated(string token)
        {
            var text = Localization.instance.Localize(token);
            // Returns null for an empty result, for the token echoed back unchanged, and for text
            // that starts with a bracket. Callers treat null as "not translated".
            return string.IsNullOrEmpty(text) || text == token || text.StartsWith("[") ? null : text;
        }

        // ------------------------------------------------------------------ Tabellen ---

        private static void CheckTables()
        {
            // The lookup resolves item ids in ObjectDB. The returned list is extended further
            // below, so TableProblems must return a list that accepts Add.
            var problems = Loot.TableProblems(id => ObjectDB.instance.GetItemPrefab(id));

            // Collects every gate item, plus four named items, that Loot.IsForbidden does not
            // reject. Any id left over could end up in generated loot.
            var open = LootTables.Gates.Concat(new[] { "KM_Scroll_Loki", "KM_MeadLoki", "KM_MeadBaseGammeltroll", "KM_Saehrimnir" }).Where(id => !Loot.IsForbidden(id)).ToList();
            if (open.Count > 0)
                problems.Add($"nicht gesperrt: {string.Join(", ", open)}");

            (string, LootTier?)[] tiersPinned =
            {
                ("KM_Hazelnuts", LootTier.Meadows), ("KM_KitchenMead", LootTier.Meadows),
                ("KM_BarkBread", LootTier.BlackForest), ("KM_SmokedVenison", LootTier.Ocean),
                ("KM_WolfSausage", LootTier.Mountain), ("KM_Knackebrod", LootTier.Plains),
                ("KM_MeadDvergr", LootTier.Swamp), ("KM_MeadYmir", LootTier.DeepNorth),
                ("KM_MarrowBones", LootTier.DeepNorth), ("KM_LavaBarnacles", LootTier.Ashlands),
                ("KM_Saffron", null),
            };
            // Each pinned item must map to exactly its listed tier. A null expectation requires
            // TierOf to return null, which is the case for the saffron entry.
            foreach (var (item, expected) in tiersPinned)
                if (Loot.TierOf(item) != expected) problems.Add($"Stufe von {item}: {Loot.TierOf(item)?.ToString() ?? "unbekannt"} statt {expected?.ToString() ?? "unbekannt"}");

            var pools = Loot.Pools.ToList();
            // The pool count and the entry total appear only in the success message. Any problem
            // found above turns the whole step into one Fail line with all problems joined.
            if (problems.Count == 0) WorldTest.Ok($"{Prefix}: {pools.Count} Töpfe mit {pools.Sum(p => p.Entries.Length)} Einträgen " +
                "– alle Items in der ObjectDB, nichts Gesperrtes, nichts aus einem späteren Biom");
            else WorldTest.Fail($"{Prefix}: Töpfe: {string.Join(" | ", problems)}");
        }

        /// <summary>
        /// For each chest rule, checks that the chest prefab exists with a Container and that
        /// ChestRule returns this same definition. It then rolls the rule 4000 times and compares
        /// how often a fill lands against the rule's configured chance.
        /// </summary>
        private static void CheckRolls()
        {
            var lines = new System.Collections.Generic.List<string>();
            var problems = new System.Collections.Generic.List<string>();

            try
            {
                // Clears any leftover override, so RollChest uses each definition's own Chance.
                Loot.ChestChanceOverride = null;
                foreach (var def in LootTables.Chests)
                {
                    var prefab = ZNetScene.instance.GetPrefab(def.Chest);
                    if (!prefab || !prefab.GetComponent<Container>() || Loot.ChestRule(def.Chest) != def)
                    { problems.Add($"{def.Chest}: Truhe fehlt oder Regel nicht eingetragen"); continue; }
                    // ToDictionary throws on a duplicate item in a pool. The throw escapes this
                    // method and Step reports it as a crash.
                    var entries = def.Pool.Entries.ToDictionary(e => e.Item);

                    var roll = 4000;
                    int landed = 0, off = 0;
                    for (var i = 0; i < roll; i++)
                    {
                        var fill = Loot.RollChest(def);
                        if (fill.Count == 0) continue;
                        landed++;
                        // A landed roll is valid only if it has one or two stacks, no item
                        // repeats, every item comes from the pool, and every amount lies within
                        // that entry's Min..Max. Everything else counts as off.
                        if (fill.Count <= 2 && fill.Select(f => f.Item1).Distinct().Count() == fill.Count
                            && !fill.Any(f => !entries.TryGetValue(f.Item1, out var e) || f.Item2 < e.Min || f.Item2 > e.Max))
                            continue;
                        off++;
                    }
                    var chance = (float)landed / roll;
                    // 5σ
                    var deviation = 5f * Mathf.Sqrt(def.Chance * (1 - def.Chance) / roll);
                    // Besides the statistical test, a configured chance outside 0.2–0.35 is itself
                    // a problem, even when the measured rate matches it.
                    if (off > 0 || Mathf.Abs(chance - def.Chance) > deviation || def.Chance < 0.2f || def.Chance > 0.35f)
                        problems.Add($"{def.Chest}: {chance:P1} statt {def.Chance:P1}, {off} falsche Würfe");
                    lines.Add($"{def.Chest.Replace("TreasureChest_", "")} {chance * 100f:0.0} %");
                }

                // Shipwreck chests are recognised by the prefix of their prefab name.
                var wrecks = LootTables.Chests.Where(c => c.Chest.StartsWith("shipwreck")).ToList();
                // Lists pools that contain the pearl but belong to no shipwreck rule. Pools are
                // compared with != against each wreck's pool.
                var reserved = Loot.Pools.Where(p => wrecks.All(w => w.Pool != p) && p.Entries.Any(e => e.Item == Pearl)).Select(p => p.Name).ToList();
                if (wrecks.Count == 0 || reserved.Count > 0)
                    problems.Add($"Perle: {wrecks.Count} Wracktruhen, außerdem in {string.Join(", ", reserved)}");
                else
                {
                    var found = 0;
                    const int trials = 60000;
                    // Only the first wreck rule is sampled. At a true rate of 1.5 %, 60000 trials
                    // give about 900 pearls. The pass window is the fixed 1–2 %, not a sigma
                    // bound.
                    for (var i = 0; i < trials; i++) if (Loot.RollChest(wrecks[0]).Any(f => f.Item1 == Pearl)) found++;
                    var rate = (float)found / trials;
                    if (rate < 0.01f || rate > 0.02f) problems.Add($"Perle in {rate:P2} der Wracktruhen (soll 1–2 %)");
                    lines.Add($"Perle im Wrack {rate * 100f:0.00} %");
                }
            }
            finally { Loot.ChestChanceOverride = null; }

            if (problems.Count > 0) WorldTest.Fail($"{Prefix}: Truhen-Würfel: {string.Join(" | ", problems)}");
            else WorldTest.Ok($"{Prefix}: {LootTables.Chests.Length} Truhen-Regeln würfeln 1–2 Stapel aus ihrem Topf in der erwarteten Quote");
            // Printed whether the step passed or failed. It lists the rates of every rule that got
            // as far as rolling.
            WorldTest.Info($"Trefferquoten: {string.Join(", ", lines)}");
        }

        /// <summary>
        /// Returns the first enabled vegetation entry whose prefab name matches exactly. Callers
        /// treat null as "not registered".
        /// </summary>
        private static ZoneSystem.ZoneVegetation Vegetation(string prefab)
            => ZoneSystem.instance.m_vegetation.FirstOrDefault(v => v.m_enable && v.m_prefab && v.m_prefab.name == prefab);

        /// <summary>
        /// Each cache must be a Container whose default drop table has one entry per pool entry and
        /// filler entry. Every entry must be an item, and the table must give 2–3 distinct stacks.
        /// The cache also needs a translated name and hint, a fixed scale, and a vegetation rule
        /// for its biome.
        /// </summary>
        private static void CheckCaches()
        {
            var problems = new System.Collections.Generic.List<string>();
            var found = new System.Collections.Generic.List<string>();

            foreach (var def in LootTables.Caches)
            {
                var prefab = ZNetScene.instance.GetPrefab(def.Id);
                var container = prefab ? prefab.GetComponent<Container>() : null;
                if (!container) { problems.Add($"{def.Id}: Prefab oder Container fehlt"); continue; }

                var table = container.m_defaultItems;
                // Example: a pool of 5 entries and 3 fillers requires exactly 8 drops in the
                // table.
                var stacks = def.Pool.Entries.Length + def.Filler.Length;
                if (table.m_drops.Count == 0 || table.m_drops.Count != stacks
                    || table.m_drops.Any(d => !d.m_item || !d.m_item.GetComponent<ItemDrop>())
                    || table.m_dropMin != 2 || table.m_dropMax != 3 || !table.m_oneOfEach)
                    problems.Add($"{def.Id}: Beute-Tabelle {table.m_drops.Count}/{stacks} Einträge, {table.m_dropMin}–{table.m_dropMax} Stapel");

                var nameText = Translated(container.m_name);
                var hintText = Translated(container.m_name + "_hint");
                // Both the name and the name token with "_hint" appended must translate, and the
                // token must start with $km_cache_.
                if (nameText == null || hintText == null || !container.m_name.StartsWith("$km_cache_"))
                    problems.Add($"{def.Id}: Name '{container.m_name}' oder Hinweis nicht übersetzt");

                // Only the x component of the prefab scale is compared, with a tolerance of 0.001.
                if (Mathf.Abs(prefab.transform.localScale.x - 0.65f) > 0.001f)
                    problems.Add($"{def.Id}: Größe {prefab.transform.localScale.x:0.##} statt {Loot.CacheScale:0.##}");

                var veg = Vegetation(def.Id);
                // The biome must equal def.Biome exactly. Max density must lie in (0, 0.1], groups
                // hold single caches, and the scale range is pinned to 0.65, so spawned caches
                // keep the prefab's size.
                if (veg == null || veg.m_biome != def.Biome || veg.m_max <= 0 || veg.m_max > 0.1f
                    || veg.m_groupSizeMax != 1 || Mathf.Abs(veg.m_scaleMin - 0.65f) > 0.001f || Mathf.Abs(veg.m_scaleMax - 0.65f) > 0.001f)
                    problems.Add($"{def.Id}: Wildwuchs fehlt oder falsch ({(veg == null ? "nicht eingetragen" : $"{veg.m_biome}, max {veg.m_max}")})");

                // Added even for caches that reported problems. A name that did not translate then
                // appears as empty text.
                found.Add($"{def.Biome}: {nameText} ({def.Kind}, {def.ZoneChance * 100f:0.#} % pro Gebiet)");
            }

            if (problems.Count > 0) WorldTest.Fail($"{Prefix}: Verstecke: {string.Join(" | ", problems)}");
            else WorldTest.Ok($"{Prefix}: {LootTables.Caches.Length} Sammler-Verstecke mit Beute-Tabelle, Namen, Hinweis und Wildwuchs-Regel");
            WorldTest.Info($"Verstecke: {string.Join("; ", found)}");
        }

        /// <summary>
        /// Checks the nest prefab's Pickable: feathers and amount, respawn time, model and
        /// collider, the absence of StaticPhysics, the translated name, and the vegetation rule. It
        /// then samples the extra shiny table to check which items it gives and in what stack
        /// sizes.
        /// </summary>
        private static void CheckNest()
        {
            var prefab = ZNetScene.instance.GetPrefab("KM_MagpieNest");
            var pickable = prefab ? prefab.GetComponent<Pickable>() : null;
            if (!pickable) { WorldTest.Fail($"{Prefix}: KM_MagpieNest: Prefab oder Pickable fehlt"); return; }

            var problems = new System.Collections.Generic.List<string>();
            // The object hidden on pick serves as the visible model. It must carry at least four
            // mesh renderers, counting inactive ones, and a collider to interact with.
            var twigs = pickable.m_hideWhenPicked;
            if (!pickable.m_itemPrefab || pickable.m_itemPrefab.name != "Feathers" || pickable.m_amount != 3)
                problems.Add($"gibt {pickable.m_amount}× {(pickable.m_itemPrefab ? pickable.m_itemPrefab.name : "nichts")}");
            // Respawn must be at least 600 minutes.
            if (pickable.m_respawnTimeMinutes < 600)
                problems.Add($"wächst schon nach {pickable.m_respawnTimeMinutes:0} min nach");
            if (!twigs || twigs.GetComponentsInChildren<MeshRenderer>(true).Length < 4 || !twigs.GetComponentInChildren<Collider>(true))
                problems.Add("Modell (Reisig und drei Eier) oder Griff-Kollider fehlt");
            if (prefab.GetComponent<StaticPhysics>()) problems.Add("würde vom Stamm fallen (StaticPhysics)");

            if (Translated(pickable.m_overrideName) == null)
                problems.Add($"Name '{pickable.m_overrideName}' nicht übersetzt");

            var veg = Vegetation("KM_MagpieNest");
            // The biome mask must be exactly the combined flags of Meadows and BlackForest,
            // limited to forest, with max density in (0, 0.2].
            if (veg == null || !veg.m_inForest || veg.m_max <= 0 || veg.m_max > 0.2f || veg.m_biome != (Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest))
                problems.Add("Wildwuchs fehlt oder falsch (Wald in Meadows und Black Forest)");

            // Keyed by item name, so rolled drops can be matched against their prefab names.
            var shinies = LootTables.NestShinies.ToDictionary(e => e.Item);
            var extra = pickable.m_extraDrops;
            if (extra.m_drops.Count != shinies.Count || extra.m_drops.Any(d => !d.m_item || !d.m_item.GetComponent<ItemDrop>())
                || Mathf.Abs(extra.m_dropChance - 0.35f) > 0.001f)
                problems.Add($"Zusatz-Tabelle: {extra.m_drops.Count}/{shinies.Count} Einträge, Chance {extra.m_dropChance:0.##}");
            else
            {
                // With the chance forced to 1 on the clone, every one of the 400 rolls is expected
                // to yield exactly one shiny.
                var clone = extra.Clone(); clone.m_dropChance = 1f;
                var seen = new System.Collections.Generic.HashSet<string>();
                int bad = 0;
                for (var roll = 0; roll < 400; roll++)
                {
                    var rolled = clone.GetDropListItems();
                    var name = rolled.Count == 1 && rolled[0].m_dropPrefab ? rolled[0].m_dropPrefab.name : null;
                    // A roll is bad if it yields no drop or several, an item not in the shiny
                    // list, or a stack outside that entry's Min..Max.
                    if (name == null || !shinies.TryGetValue(name, out var entry) || rolled[0].m_stack < entry.Min || rolled[0].m_stack > entry.Max) { bad++; continue; }
                    seen.Add(name);
                }
                // Across 400 rolls, Coins and Amber must both have appeared, so the shiny table
                // must contain both.
                if (bad > 0 || !seen.Contains("Coins") || !seen.Contains("Amber"))
                    problems.Add($"Zusatz-Tabelle: {bad} falsche Würfe, gesehen {string.Join(", ", seen)}");
            }
            if (problems.Count > 0) WorldTest.Fail($"{Prefix}: Elsternest: {string.Join(" | ", problems)}");
            else WorldTest.Ok($"{Prefix}: Elsternest gibt {LootTables.NestFeathers} Federn, mit {0.35f:P0} etwas Glänzendes " +
                $"({string.Join(", ", shinies.Keys)}), wächst nach {900f:0} min nach");
        }

        /// <summary>
        /// Counts inventory stacks whose prefab name appears in the pool, and ignores vanilla loot.
        /// It counts stacks, not item amounts.
        /// </summary>
        private static System.Collections.Generic.List<ItemDrop.ItemData> ModFinds(Inventory inventory, LootPool pool)
            => inventory.GetAllItems().Where(i => i.m_dropPrefab && pool.Entries.Any(e => e.Item == i.m_dropPrefab.name)).ToList();

        /// <summary>
        /// Runs in three parts. First it spawns every world chest with a guaranteed find. Then it
        /// fills one ruin chest 1000 times at chance 0.5. Finally it checks that a built chest
        /// stays empty. Every placed object is destroyed in the finally block.
        /// </summary>
        private static System.Collections.IEnumerator CheckChests(Player player)
        {
            var (spot, _, right) = Place(player);
            var placed = new System.Collections.Generic.List<GameObject>();
            try
            {
                // Holds SecretRecipes at zero chance for the whole routine. The finally block
                // restores it to null.
                SecretRecipes.ChanceOverride = 0f;
                // Jede Welttruhe entsteht einmal mit sicherem Fund; nach je sechs gelungenen Truhen ein Frame Pause.
                var problems = new System.Collections.Generic.List<string>();
                var filled = 0;
                foreach (var chestDef in LootTables.Chests)
                {
                    // The override wraps only the placement, so the fill triggered when the chest
                    // is spawned sees chance 1. If Place throws, the finally block resets it.
                    Loot.ChestChanceOverride = 1f;
                    var go = WorldTest.Place(chestDef.Chest, spot, Quaternion.identity);
                    Loot.ChestChanceOverride = null;
                    placed.Add(go);
                    var container = go ? go.GetComponent<Container>() : null;
                    var inventory = container ? container.GetInventory() : null;
                    if (inventory == null) { problems.Add($"{chestDef.Chest}: kein Inventar"); continue; }
                    var mods = ModFinds(inventory, chestDef.Pool);
                    var zdo = container.m_nview.GetZDO();
                    // The fill counts as saved only if the ZDO has both the default-items flag and
                    // an item array.
                    var saved = zdo.GetBool(ZDOVars.s_addedDefaultItems, false) && zdo.GetByteArray(ZDOVars.s_items, null) != null;
                    // The chest needs one or two mod stacks next to the vanilla loot, and at least
                    // one slot must stay free.
                    if (mods.Count < 1 || mods.Count > 2 || !saved || inventory.GetEmptySlots() < 1)
                        problems.Add($"{chestDef.Chest}: {mods.Count} Mod-Stapel bei {inventory.NrOfItems()} Items, gespeichert {saved}, " +
                            $"frei {inventory.GetEmptySlots()}");
                    else filled++;
                    ZNetScene.instance.Destroy(go);
                    // Yields whenever filled is a multiple of six. Because filled does not grow on
                    // a failed chest, failures while it sits at 0 or 6 also yield. Example: six
                    // good chests yield once, at 6.
                    if (filled % 6 == 0) yield return null;
                }
                if (problems.Count > 0) WorldTest.Fail($"{Prefix}: Truhen: {string.Join(" | ", problems)}");
                else WorldTest.Ok($"{Prefix}: alle {filled} Welttruhen bekommen beim Entstehen 1–2 Mod-Stapel neben der Vanilla-Beute " +
                    "(im ZDO gespeichert, ein Platz bleibt frei)");
                yield return null;

                // First throws if no blackforest rule exists. Wrap then reports the crash, and the
                // finally block still cleans up.
                var ruin = LootTables.Chests.First(c => c.Chest == "TreasureChest_blackforest");
                const float chance = 0.5f;
                // Placed with chance 0, so any mod find already in it counts as leaked.
                Loot.ChestChanceOverride = 0f;
                var clean = WorldTest.Place(ruin.Chest, spot, Quaternion.identity);
                placed.Add(clean);
                var chest = clean ? clean.GetComponent<Container>() : null;
                if (!chest || chest.GetInventory() == null) WorldTest.Fail($"Fundstücke: {ruin.Chest} ließ sich nicht aufstellen");
                else
                {
                    var leaked = ModFinds(chest.GetInventory(), ruin.Pool).Count;

                    int landed = 0, off = 0, mods = 0;
                    const int rolls = 1000;
                    Loot.ChestChanceOverride = chance;
                    for (var roll = 0; roll < rolls; roll++)
                    {
                        // Emptying the inventory before each fill ensures the items counted
                        // afterwards come from this fill alone. off adds the foreign items, plus
                        // one for each fill with more than two items.
                        chest.GetInventory().RemoveAll();
                        Loot.FillChest(chest);
                        var items = chest.GetInventory().GetAllItems();
                        landed += items.Count > 0 ? 1 : 0; mods += items.Count;
                        off += items.Count - ModFinds(chest.GetInventory(), ruin.Pool).Count + (items.Count > 2 ? 1 : 0);
                    }
                    chest.GetInventory().RemoveAll();

                    var rate = (float)landed / rolls;
                    // 5σ
                    var deviation = 5f * Mathf.Sqrt(chance * (1 - chance) / rolls);
                    // The tolerance is 5 × sqrt(0.25 / 1000) ≈ 0.079, so a rate of 42–58 % passes.
                    // mods must lie strictly between landed and twice landed, so both one- and
                    // two-stack fills must occur. Example: 500 hits need 501 to 999 stacks.
                    if (leaked == 0 && off == 0 && Mathf.Abs(rate - chance) <= deviation && mods > landed && mods < landed * 2)
                        WorldTest.Ok($"{Prefix}: {rolls} Füllungen einer Ruinen-Truhe mit Chance {chance:P0}: {rate:P1} Treffer, " +
                            $"{(float)mods / Mathf.Max(1, landed):0.00} Stapel pro Treffer, alles aus dem Topf; mit Chance 0 bleibt sie ohne Fund");
                    else
                        WorldTest.Fail($"{Prefix}: Truhen-Füllung: {rate:P1} statt {chance:P0}, {mods} Stapel bei {landed} Treffern, " +
                            $"{off} fremde Items, bei Chance 0 {leaked} Funde");
                }
                yield return null;

                // Auch mit sicherem Fund bleibt eine gebaute Truhe leer.
                Loot.ChestChanceOverride = 1f;
                // A built wooden chest, placed 3 m to the right with a guaranteed chance, must
                // still come out with zero items.
                var woodChest = WorldTest.Place("piece_chest_wood", spot + right * 3f, Quaternion.identity);
                Loot.ChestChanceOverride = null;
                placed.Add(woodChest);
                var own = woodChest && woodChest.GetComponent<Container>() ? woodChest.GetComponent<Container>().GetInventory() : null;
                // -1 stands for "no inventory", so it fails the check for 0.
                var built = own?.NrOfItems() ?? -1;
                // Every Hammer piece that has a Container must lack a chest rule, and at least one
                // such piece must exist.
                var craftable = WorldTest.TablePieces("Hammer").Where(p => p && p.GetComponent<Container>()).Select(p => p.name).ToList();
                var ruled = craftable.Where(c => Loot.ChestRule(c) != null).ToList();
                if (built == 0 && craftable.Count > 0 && ruled.Count == 0)
                    WorldTest.Ok($"{Prefix}: eine gebaute Holztruhe bleibt leer; keine der {craftable.Count} baubaren Truhen hat eine Fund-Regel");
                else
                    WorldTest.Fail($"{Prefix}: gebaute Truhe: {built} Items, baubare Truhen mit Regel: {string.Join(", ", ruled)} " +
                        $"(von {craftable.Count})");
            }
            finally { Loot.ChestChanceOverride = null; SecretRecipes.ChanceOverride = null; Destroy(placed); }
            yield return null;
        }

        // ------------------------------------------------------------------ Glücksfunde ---

        private static System.Collections.Generic.List<ItemDrop> DropsNear(Vector3 position)
            => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d && d.m_nview && d.m_nview.IsValid() && Vector3.Distance(d.transform.position, position) < 6f).ToList();

        /// <summary>
        /// Places the prefab, optionally marks it planted, and harvests it. Returns own produce,
        /// expected produce, the other drops and an error message. If placement fails, it returns
        /// zeros with a message instead.
        /// </summary>
        private static (int, int, System.Collections.Generic.List<(string, int)>, string) Pick(
            Player player, string prefabName, Vector3 position, bool planted)
        {
            var go = WorldTest.Place(prefabName, position, Quaternion.identity);
            var pickable = go ? go.GetComponent<Pickable>() : null;
            if (!pickable || !pickable.m_nview || !pickable.m_nview.IsValid())
            {
                if (go) ZNetScene.instance.Destroy(go);
                return (0, 0, new System.Collections.Generic.List<(string, int)>(), $"{prefabName} ließ sich nicht aufstellen (oder wurde sofort entfernt)");
            }

            // Marked before the harvest, so the loot hooks already see it as planted when the pick
            // happens.
            if (planted) Loot.MarkPlanted(go);

            // The placed object is destroyed right after the harvest, so the next Pick at the same
            // spot starts fresh.
            var result = Harvest(player, pickable);
            ZNetScene.instance.Destroy(go);
            return result;
        }

        // Ein Pflückgang mit Beobachtung: was danach am Boden liegt, wie viele Stücke der eigenen Frucht
        // und was sonst noch dazukam.
        private static (int, int, System.Collections.Generic.List<(string, int)>, string) Harvest(Player player, Pickable pickable)
        {
            // Disables the skill raise, so the harvest raises no skill.
            pickable.m_pickRaiseSkill = Skills.SkillType.None;
            var produce = pickable.m_itemPrefab.name;
            // Mirrors the amount calculation: the raw amount when m_dontScale is set, otherwise
            // the scaled amount but at least m_minAmountScaled.
            var expected = pickable.m_dontScale ? pickable.m_amount : Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
            var where = pickable.transform.position;
            var before = DropsNear(where);
            // Picking twice checks that a second interaction on an already picked plant adds
            // nothing. A bonus must therefore appear exactly once.
            pickable.Interact(player, false, false);
            pickable.Interact(player, false, false);
            // Drops already lying within 6 m are excluded by reference, so only what this harvest
            // spawned is counted.
            var dropped = DropsNear(where).Except(before).ToList();

            // Own produce is matched by name prefix and summed over stack sizes. Each other drop
            // is listed with its clone suffix removed.
            var own = dropped.Where(d => d.name.StartsWith(produce)).Sum(d => d.m_itemData.m_stack);
            var found = dropped.Where(d => !d.name.StartsWith(produce))
                .Select(d => (d.name.Replace("(Clone)", "").Trim(), d.m_itemData.m_stack)).ToList();
            // A harvest that does not leave the pickable in the picked state is reported as an
            // error.
            var error = pickable.GetPicked() ? null : $"{Utils.GetPrefabName(pickable.gameObject)} gilt nach dem Pflücken nicht als gepflückt";
            Destroy(dropped.Select(d => d.gameObject));
            return (own, expected, found, error);
        }

        /// <summary>
        /// Runs five picks: one with bounty only, one with keepsake only, one with neither, a
        /// planted pick with both, and a vanilla dandelion. Each result is then checked against its
        /// expected yield and foreign drops.
        /// </summary>
        private static System.Collections.IEnumerator CheckLuckyFinds(Player player)
        {
            var (spot, forward, _) = Place(player);
            // Prefers the wild leek and falls back to the first plant. First throws if no plants
            // are loaded.
            var plant = ContentLoader.Plants.FirstOrDefault(p => p.Id == "KM_Pickable_WildLeek") ?? ContentLoader.Plants.First();
            // Moves the spot another 14 m back, 50 m behind the player in total.
            spot = spot - forward * 14f;
            var tier = Loot.TierOfBiome(WorldGenerator.instance.GetBiome(spot));
            // The keepsake table for this spot's biome tier. The indexer throws if that tier has
            // no entry.
            var keepsakes = LootTables.Keepsakes[tier].ToDictionary(e => e.Item);
            var problems = new System.Collections.Generic.List<string>();
            try
            {
                // Rare finds stay off in every pick here, so only the bounty and keepsake rolls
                // can change the result.
                Loot.RareChanceOverride = 0f;
                Loot.BountyChanceOverride = 1f;
                Loot.KeepsakeChanceOverride = 0f;
                var bounty = Pick(player, plant.Id, spot, false);
                yield return null;

                Loot.BountyChanceOverride = 0f;
                Loot.KeepsakeChanceOverride = 1f;
                var keepsake = Pick(player, plant.Id, spot, false);
                yield return null;

                Loot.BountyChanceOverride = 0f;
                Loot.KeepsakeChanceOverride = 0f;
                var plain = Pick(player, plant.Id, spot, false);
                yield return null;

                // Beide Würfe zugeschaltet: ein gepflanztes Stück darf davon nichts bekommen.
                Loot.BountyChanceOverride = 1f;
                Loot.KeepsakeChanceOverride = 1f;
                var planted = Pick(player, plant.Id, spot, true);
                yield return null;

                // Vanilla-Pflanzen bekommen keinen Zuschlag.
                var vanilla = Pick(player, "Pickable_Dandelion", spot, false);
                foreach (var message in new[] { bounty.Item4, keepsake.Item4, plain.Item4, planted.Item4, vanilla.Item4 })
                    if (message != null) problems.Add(message);
                if (problems.Count == 0)
                {
                    // A bounty doubles the own produce exactly and adds nothing else. Example: an
                    // expected 3 must yield 6.
                    if (bounty.Item2 < 1 || bounty.Item1 != bounty.Item2 * 2 || bounty.Item3.Count > 0)
                        problems.Add($"reicher Fund: {bounty.Item1} statt {bounty.Item2 * 2}, dazu {bounty.Item3.Count} fremde Stücke");
                    // A keepsake leaves the produce unchanged and adds exactly one foreign stack
                    // from the tier's keepsake list, within its Min..Max.
                    if (keepsake.Item1 != keepsake.Item2 || keepsake.Item3.Count != 1
                        || !keepsakes.TryGetValue(keepsake.Item3[0].Item1, out var entry) || keepsake.Item3[0].Item2 < entry.Min || keepsake.Item3[0].Item2 > entry.Max)
                        problems.Add($"Andenken ({tier}): Ertrag {keepsake.Item1}/{keepsake.Item2}, Stücke: " +
                            string.Join(", ", keepsake.Item3.Select(o => $"{o.Item2}× {o.Item1}")));
                    if (plain.Item1 != plain.Item2 || plain.Item3.Count > 0)
                        problems.Add($"ohne Glück: {plain.Item1} statt {plain.Item2}, dazu {plain.Item3.Count} fremde Stücke");
                    if (planted.Item1 != planted.Item2 || planted.Item3.Count > 0)
                        problems.Add($"gepflanzt: {planted.Item1} statt {planted.Item2}, dazu {planted.Item3.Count} fremde Stücke");
                    if (vanilla.Item1 != vanilla.Item2 || vanilla.Item3.Count > 0)
                        problems.Add($"Vanilla-Löwenzahn: {vanilla.Item1} statt {vanilla.Item2}, dazu {vanilla.Item3.Count} fremde Stücke");
                }
                if (problems.Count > 0) WorldTest.Fail($"{Prefix}: Glücksfunde: {string.Join(" | ", problems)}");
                else
                {
                    // Reached only with no problems, and that guarantees keepsake.Item3 holds
                    // exactly one entry.
                    var keepsakeItem = keepsake.Item3[0];
                    WorldTest.Ok($"{Prefix}: Glücksfunde an {plant.Id}: reicher Fund {bounty.Item1} statt {bounty.Item2} (genau einmal trotz " +
                        $"zweimal Pflücken), Andenken {keepsakeItem.Item2}× {keepsakeItem.Item1} ({tier}), gepflanzte und Vanilla-Pflanzen ohne Zuschlag");
                }
                // Checked separately, so missing translations can add a Fail after an Ok for the
                // same step.
                if (Translated("$km_lucky_bounty") == null || Translated("$km_lucky_keepsake") == null)
                    WorldTest.Fail($"{Prefix}: Glücksfunde: Chancen {Loot.BountyChance:P0}/{Loot.KeepsakeChance:P0} oder Meldungen nicht übersetzt");
            }
            finally { Loot.BountyChanceOverride = null; Loot.KeepsakeChanceOverride = null; Loot.RareChanceOverride = null; }
            yield return null;
        }

        /// <summary>
        /// Flattens the cap in field order, so index i lines up with m_food, m_foodStamina and
        /// m_foodEitr in CheckRareItems.
        /// </summary>
        private static float[] Values((float flatland, float lowland, float mountain) cap)
            => new[] { cap.flatland, cap.lowland, cap.mountain };

        /// <summary>
        /// The third value is left out when it is not positive. Example: {50, 30, 0} gives "50/30",
        /// and {50, 30, 20} gives "50/30/20".
        /// </summary>
        private static string Stats(float[] values)
            => values[2] > 0 ? $"{values[0]:0}/{values[1]:0}/{values[2]:0}" : $"{values[0]:0}/{values[1]:0}";

        /// <summary>
        /// Each rare item must be a consumable with an icon and translated texts, stack size 10 and
        /// a 2400 s burn time, and no chest tier. Its chance per harvest must be small, and its
        /// stats must stay within its tier's cap while exceeding the previous tier's cap on its
        /// main stat.
        /// </summary>
        private static void CheckRareItems()
        {
            var lines = new System.Collections.Generic.List<string>();
            var problems = new System.Collections.Generic.List<string>();
            foreach (var row in LootTables.RareFinds)
            {
                var data = ObjectDB.instance.GetItemPrefab(row.Item)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (data == null) { problems.Add($"{row.Item}: fehlt in der ObjectDB"); continue; }

                // The name token comes from ContentLoader.Token. The description token adds
                // "_desc", and the found message uses Loot.FoundToken.
                var token = "$" + ContentLoader.Token(row.Item);
                var name = Translated(token);
                if (data.m_itemType != ItemDrop.ItemData.ItemType.Consumable || data.m_icons.Length == 0 || !data.m_icons[0]
                    || name == null || Translated(token + "_desc") == null || Translated("$" + Loot.FoundToken(row.Item)) == null)
                    problems.Add($"{row.Item}: Typ {data.m_itemType}, {data.m_icons.Length} Icons, Name, Beschreibung oder Fund-Meldung fehlt");

                if (data.m_maxStackSize != 10 || !Mathf.Approximately(data.m_foodBurnTime, 2400)
                    || Loot.TierOf(row.Item) != null) // darf keine Truhen-Ware werden
                    problems.Add($"{row.Item}: Stapel {data.m_maxStackSize}, {data.m_foodBurnTime:0} s, Truhen-Stufe {Loot.TierOf(row.Item)}");
                // Seltenheit ohne Glück; gepflanzt das Doppelte, damit es Pflückern gleichkommt.
                if (row.Chance <= 0 || row.Chance > (row.PlantedToo ? 0.04f : 0.02f))
                    problems.Add($"{row.Item}: Chance {row.Chance:P1} pro Ernte");

                // Caps are looked up by the row's tier. A missing tier skips the stat checks and
                // the info line for that item.
                if (!LootTables.RareCaps.TryGetValue(row.Tier, out var cap))
                    problems.Add($"{row.Item}: keine Obergrenze für {row.Tier}");
                else
                {
                    var stats = new[] { data.m_food, data.m_foodStamina, data.m_foodEitr };
                    var limit = Values(cap);
                    // The exempt item skips only the upper cap. The check against the tier below
                    // still applies to it.
                    var exempt = row.Item == "KM_IdunsApple";
                    if (!exempt && Enumerable.Range(0, 3).Any(i => stats[i] > limit[i]))
                        problems.Add($"{row.Item}: {Stats(stats)} über der Grenze {row.Tier} ({Stats(limit)})");
                    // The main stat is the largest of the three, and a tie picks the first.
                    // Example: {40, 60, 0} makes stamina, index 1, the main stat.
                    var main = System.Array.IndexOf(stats, stats.Max());
                    // Takes the cap of the highest tier below the row's tier, ordered by the enum
                    // value. For the lowest tier this is null, and the check is skipped.
                    var below = LootTables.RareCaps.Where(c => c.Key < row.Tier).OrderBy(c => c.Key).Select(c => Values(c.Value)).LastOrDefault();
                    if (below != null && stats[main] <= below[main])
                        problems.Add($"{row.Item}: Hauptwert {stats[main]:0} nicht über der Grenze der Stufe davor ({below[main]:0})");
                    lines.Add($"{name} {Stats(stats)} ({row.Chance * 100f:0.#} %)");
                }
            }
            if (problems.Count > 0) WorldTest.Fail($"{Prefix}: Seltene Funde: {string.Join(" | ", problems)}");
            else WorldTest.Ok($"{Prefix}: {LootTables.RareFinds.Length} seltene Funde essbar, mit Icon, Texten und Fund-Meldung, Stapel 10, 40 min, " +
                "nie in Truhen; stärker als alles Kochbare ihres Bioms, höchstens die Grenze der nächsten Kessel-Stufe (Iduns Apfel darüber)");
            WorldTest.Info($"Seltene Funde: {string.Join(", ", lines)}");
        }

        // Seltene Funde aus jeder Quelle: ihre Pflanze oder ihr Gebüsch mit Chance 1 gibt genau einmal, mit 0 nie;
        // gepflanzt: Sträucher gar nicht, Obstbäume erst ab der zweiten Ernte.
        private static bool Found((int, int, System.Collections.Generic.List<(string, int)>, string) pick, string item)
            => pick.Item4 == null && pick.Item1 == pick.Item2 && pick.Item3.Count == 1 && pick.Item3[0].Item1 == item && pick.Item3[0].Item2 == 1;
        /// <summary>
        /// Passes when there is no error, the produce matches its expected amount, and no foreign
        /// drop appeared at all.
        /// </summary>
        private static bool Nothing((int, int, System.Collections.Generic.List<(string, int)>, string) pick)
            => pick.Item4 == null && pick.Item1 == pick.Item2 && pick.Item3.Count == 0;
        /// <summary>
        /// An error message takes precedence. Otherwise it prints the yield and the foreign drops.
        /// </summary>
        private static string Describe((int, int, System.Collections.Generic.List<(string, int)>, string) pick)
            => pick.Item4 ?? $"Ertrag {pick.Item1}/{pick.Item2}, dazu " + (pick.Item3.Count == 0 ? "nichts" : string.Join(", ", pick.Item3.Select(o => $"{o.Item2}× {o.Item1}")));

        /// <summary>
        /// For each rare find, harvests its wild source once with chance 1 and once with chance 0.
        /// It then checks a planted source: a bush must give nothing, while a fruit tree grown from
        /// its sapling gives nothing on the first harvest and the find on the second.
        /// </summary>
        private static System.Collections.IEnumerator CheckRareFinds(Player player)
        {
            var (spot, forward, _) = Place(player);
            spot = spot - forward * 14f;
            // Used only for the vanilla mushroom check at the end.
            var rare = new System.Collections.Generic.HashSet<string>(LootTables.RareFinds.Select(r => r.Item));
            var problems = new System.Collections.Generic.List<string>();
            var spawned = new System.Collections.Generic.List<GameObject>();
            try
            {
                // With bounty and keepsake off, a rare roll is the only thing that can add a
                // foreign drop. That lets Found require exactly one.
                Loot.BountyChanceOverride = 0f; Loot.KeepsakeChanceOverride = 0f;
                foreach (var row in LootTables.RareFinds)
                {
                    // Wild mit Chance 1 genau ein Stück, mit 0 gar keins.
                    Loot.RareChanceOverride = 1f;
                    var wild = Pick(player, row.Source, spot, false);
                    yield return null;
                    Loot.RareChanceOverride = 0f;
                    var none = Pick(player, row.Source, spot, false);
                    yield return null;
                    if (!Found(wild, row.Item) || !Nothing(none))
                        problems.Add($"{row.Source}: mit Chance 1 {Describe(wild)}; mit Chance 0 {Describe(none)}");

                    // Set back to 1, so a planted source that yields nothing shows that planting
                    // blocked the find, not the chance.
                    Loot.RareChanceOverride = 1f;
                    if (!row.PlantedToo)
                    {
                        var planted = Pick(player, row.Source, spot, true);
                        yield return null;
                        if (!Nothing(planted)) problems.Add($"{row.Source} gepflanzt: {Describe(planted)}");
                    }
                    else
                    {
                        // Der Obstbaum: gesteckt gibt die Ernte nach dem Anpflanzen nichts, die nächste erlaubt.
                        var sapling = ContentLoader.Trees.FirstOrDefault(t => t.Id == row.Source);
                        // If no tree matches, sapling is null and nothing is placed. The null
                        // entries in spawned are skipped when cleaning up.
                        var plant = sapling != null ? WorldTest.Place(sapling.SaplingId, spot, Quaternion.identity) : null;
                        spawned.Add(plant);
                        yield return null;
                        var grower = plant ? plant.GetComponent<Plant>() : null;
                        var crown = grower ? grower.Grow() : null;
                        spawned.Add(crown);
                        yield return null;
                        var pickable = crown ? crown.GetComponent<Pickable>() : null;
                        // The continue skips this row's remaining checks.
                        if (!pickable || !pickable.m_nview || !pickable.m_nview.IsValid()) { problems.Add($"{row.Source}: Setzling {sapling?.SaplingId ?? "-"} wuchs nicht"); continue; }
                        // The grown tree's ZDO must carry a non-zero value under
                        // Orchard.PlantedKey.
                        var stamped = pickable.m_nview.GetZDO().GetLong(Orchard.PlantedKey, 0L) != 0;
                        var first = Harvest(player, pickable);
                        yield return null;
                        // Resetting the picked state makes the same pickable harvestable again
                        // without waiting for its respawn. The second harvest is the one allowed
                        // to yield the find.
                        pickable.SetPicked(false);
                        var second = Harvest(player, pickable);
                        yield return null;
                        if (!stamped || !Nothing(first) || !Found(second, row.Item))
                            problems.Add($"{row.Source} aus dem Setzling (Pflanzdatum {stamped}): erste Ernte {Describe(first)}; zweite {Describe(second)}");
                        // The crown is also in spawned. Destroying it here is harmless for the
                        // later cleanup, which skips destroyed objects.
                        ZNetScene.instance.Destroy(crown);
                        yield return null;
                    }
                }
                // Vanilla-Ernten werden nicht angefasst.
                Loot.RareChanceOverride = 1f;
                // With chance 1, the vanilla mushroom must give no rare item. Other foreign drops
                // do not fail this check.
                var mushroom = Pick(player, "Pickable_Mushroom", spot, false);
                if (mushroom.Item4 != null || mushroom.Item3.Any(o => rare.Contains(o.Item1))) problems.Add($"Vanilla-Pilz: {Describe(mushroom)}");
                if (problems.Count > 0) WorldTest.Fail($"{Prefix}: Seltene Funde beim Pflücken: {string.Join(" | ", problems)}");
                else WorldTest.Ok($"{Prefix}: {LootTables.RareFinds.Length} seltene Funde beim Pflücken: an der wilden Quelle mit Chance 1 genau ein Stück " +
                    "(trotz zweimal Pflücken), mit Chance 0 keins; gepflanzte Sträucher nie, gepflanzte Obstbäume erst ab der zweiten Ernte, der Vanilla-Pilz nie");
            }
            finally
            {
                Loot.RareChanceOverride = null;
                Loot.BountyChanceOverride = null;
                Loot.KeepsakeChanceOverride = null;
                Destroy(spawned);
            }
            yield return null;
        }

        // ------------------------------------------------------------------ Bild ---

        private static System.Collections.IEnumerator Scene(Player player)
        {
            // Fixes time of day and weather, so the photos are lit the same way on every run.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            EnvMan.instance.m_debugEnv = "Clear";
            var (center, forward, right) = Place(player);
            // Clears an 11 m radius around the spot, then waits a second before placing anything.
            WorldTest.Clear(center, 11f);
            yield return new WaitForSeconds(1f);

            var spawned = new System.Collections.Generic.List<GameObject>();
            try
            {
                // Eine Buche als Stamm für das Elsternest.
                var tree = WorldTest.Place("Beech1", center + forward * 5f + right * 6f, Quaternion.identity);
                spawned.Add(tree);
                // Waits two seconds after placing the tree before the caches go down.
                yield return new WaitForSeconds(2f);

                var containers = new System.Collections.Generic.List<Container>();
                for (var index = 0; index < LootTables.Caches.Length; index++)
                {
                    // Lines the caches up 1.5 m apart along the right axis, centred on the spot
                    // and facing back toward the camera. Example: four caches sit at offsets
                    // -2.25, -0.75, 0.75 and 2.25 m.
                    var cache = WorldTest.Place(LootTables.Caches[index].Id,
                        center + right * ((index - (LootTables.Caches.Length - 1) / 2f) * 1.5f), Quaternion.LookRotation(-forward));
                    spawned.Add(cache);
                    if (cache && cache.GetComponent<Container>()) containers.Add(cache.GetComponent<Container>());
                }

                // Snaps the centre to the terrain, so the camera offsets for the photos are
                // measured from the ground.
                center.y = ZoneSystem.instance.GetGroundHeight(center);
                WorldTest.Photo("fund_verstecke", center - forward * 6.5f + Vector3.up * 2.4f, center + Vector3.up * 0.3f, 55f);
                if (containers.Count > 0)
                {
                    var first = containers[0].transform.position;
                    WorldTest.Photo("fund_versteck_nah", first - forward * 1.8f + right * 0.6f + Vector3.up * 1.1f, first + Vector3.up * 0.25f, 50f);
                }

                // A cache counts as broken if it holds other than 2–3 stacks or its hover text
                // lacks the translated hint. An untranslated hint is replaced by two newlines,
                // since Contains(null) would throw.
                var broken = containers
                    .Where(container => container.GetInventory() == null || container.GetInventory().NrOfItems() < 2 || container.GetInventory().NrOfItems() > 3
                        || !container.GetHoverText().Contains(Translated(container.m_name + "_hint") ?? "\n\n")).Select(container => $"{container.name.Replace("(Clone)", "")} ({container.GetInventory()?.NrOfItems() ?? -1} Stapel)").ToList();
                if (containers.Count == LootTables.Caches.Length && broken.Count == 0) WorldTest.Ok($"{Prefix}: {containers.Count} Verstecke aufgestellt: je 2–3 " +
                    $"Stapel Beute, Hinweis-Zeile im Hover-Text");
                else WorldTest.Fail($"{Prefix}: Verstecke in der Welt: {containers.Count}/{LootTables.Caches.Length} aufgestellt, falsch: {string.Join(", ", broken)}");

                var prefab = ZNetScene.instance.GetPrefab("KM_MagpieNest");
                // The yield break still runs the finally block, so everything spawned so far is
                // destroyed.
                if (!prefab || !tree) { WorldTest.Fail($"{Prefix}: Nest oder Baum für das Foto fehlt"); yield break; }
                var foot = tree.transform.position;
                var point = foot - forward * 0.4f + Vector3.up * 3f;
                var normal = -forward;
                var have = false;
                // Casts 4 m toward the trunk at 3 m height and takes the first qualifying hit in
                // the returned array. A hit qualifies if its collider is not a trigger, belongs to
                // a TreeBase, and has a near-vertical surface (|normal.y| < 0.6).
                foreach (var hit in Physics.RaycastAll(foot - forward * 4f + Vector3.up * 3f, forward, 4f))
                    if (!hit.collider.isTrigger && hit.collider.GetComponentInParent<TreeBase>() && Mathf.Abs(hit.normal.y) < 0.6f)
                    {
                        // Sinks the point 2 cm into the bark and flattens the normal, so the nest
                        // sits upright and faces outward from the trunk.
                        point = hit.point - hit.normal * 0.02f; normal = Vector3.ProjectOnPlane(hit.normal, Vector3.up).normalized; have = true; break;
                    }
                if (!have) WorldTest.Info($"{Prefix}: Stamm der Buche in 3 m Höhe nicht getroffen, Nest steht geschätzt");

                // Instantiated directly from the prefab rather than through WorldTest.Place.
                var nest = Object.Instantiate(prefab.gameObject, point, Quaternion.LookRotation(normal, Vector3.up));
                spawned.Add(nest);
                var at = nest.transform.position;
                WorldTest.Photo("fund_elsternest", at - forward * 2.6f + right * 0.8f + Vector3.up * 0.2f, at, 45f);
                WorldTest.Photo("fund_elsternest_baum", foot - forward * 7f + Vector3.up * 1.7f, foot + Vector3.up * 2.2f, 55f);
                // Measured from a standing spot 1.5 m in front of the trunk at eye height. The
                // nest must lie at least 1 m inside the interact range.
                var distance = Vector3.Distance(foot - forward * 1.5f + Vector3.up * (player.m_eye.position.y - player.transform.position.y), at);
                var pickable = nest.GetComponent<Pickable>();
                var hover = pickable && pickable.m_nview && pickable.m_nview.IsValid() ? pickable.GetHoverText() : null;

                var before = DropsNear(at);
                // Picks twice, and only when a hover text could be read. The second pick must add
                // nothing.
                if (hover != null) { pickable.Interact(player, false, false); pickable.Interact(player, false, false); }
                var dropped = DropsNear(at).Except(before).ToList();
                var feathers = dropped.Where(d => d.name.StartsWith("Feathers")).Sum(d => d.m_itemData.m_stack);
                var shinies = dropped.Where(d => !d.name.StartsWith("Feathers")).Select(d => d.name.Replace("(Clone)", "").Trim()).ToList();
                Destroy(dropped.Select(d => d.gameObject));

                // Needs the translated nest name in the hover text, 3–4 feathers, at most one
                // shiny from the list, and the nest left in the picked state.
                if (hover != null && hover.Contains(Translated("$km_magpienest") ?? "\n\n") && distance < player.m_maxInteractDistance - 1f
                    && feathers >= 3 && feathers <= 4 && shinies.Count <= 1 && shinies.All(s => LootTables.NestShinies.Any(e => e.Item == s)) && pickable.GetPicked())
                    WorldTest.Ok($"{Prefix}: Elsternest in 3 m Höhe: {distance:0.0} m vom Auge (Reichweite {player.m_maxInteractDistance:0} m), " +
                        $"{feathers} Federn{(shinies.Count > 0 ? " und " + shinies[0] : "")}, danach leer bis zum Nachwachsen");
                else WorldTest.Fail($"{Prefix}: Elsternest in der Welt: Hover '{hover?.Replace("\n", " / ")}', {distance:0.0} m vom Auge, " +
                    $"{feathers} Federn, dazu {string.Join(", ", shinies)}");
            }
            finally { Destroy(spawned); }
            // Final yield after cleanup, so the next routine starts on a fresh frame.
            yield return null;
        }
    }
}
