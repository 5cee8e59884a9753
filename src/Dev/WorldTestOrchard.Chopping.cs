/*
 * Two coroutine tests for orchard trees, each collecting failure texts in results and reporting
 * them through WorldTest.Ok or WorldTest.Fail once done. Chopping runs once per entry in
 * Orchard.Woods. It plants a wild tree and checks its stats and the hint shown with a stone axe in
 * hand, then strikes it with blows that should not harm it. It backdates the tree into a young one
 * and fells that, then grows a sapling, backdates its planting time to mature it and fells it with
 * the matching tool tier, counting fruit, logs and wood. Lifespan takes the first wood kind and
 * checks when a small tree is replaced by its old prefab, depending on the fate value, elapsed
 * time and a nearby wall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Elvatec.Content;

namespace Elvatec.Dev
{
    internal static partial class WorldTestOrchard
    {
        public static IEnumerator Chopping(Player player)
        {
            var results = new List<string>();
            var counts = new List<string>();
            // plot spaces the test trees 6 m apart along x: plot 0 gives x = -9, plot 1 gives -3,
            // plot 2 gives 3.
            int plot = 0;
            // The stone axe is added and equipped only for the hint check and is removed after the
            // loop; if adding fails, every hint check fails.
            var stone = player.GetInventory().AddItem("AxeStone", 1, 1, 0, 0L, string.Empty, false, false);
            if (stone != null)
                player.EquipItem(stone, false);

            foreach (var wood in Orchard.Woods)
            {
                var def = ContentLoader.Trees.First(t => t.Id == wood.Tree);
                var at = new Vector3(-9f + plot * 6f, 0f, -18f);
                ++plot;
                var centre = WorldTestOrchard.deck + at;
                // The centre is dropped to the ground height so the later drop and log searches
                // start at the tree's foot.
                centre.y = ZoneSystem.instance.GetGroundHeight(centre);
                // Clearing 3 m and removing drops within 6 m keeps leftovers from earlier plots
                // out of this plot's counts.
                WorldTest.Clear(centre, 3f);
                WorldTestOrchard.RemoveDrops(centre, 6f);

                // Wild and grown: the hint with the stone axe in hand
                var tree = WorldTestOrchard.PlantTree(def, at);
                // Two frames pass before the new tree's components are read.
                yield return null;
                yield return null;
                var health = tree.GetComponent<Destructible>();
                var logic = tree.GetComponent<Elvatec.Content.OrchardTree>();
                var net = tree.GetComponent<ZNetView>();
                // wild requires a mature tree whose health, minimum tool tier and x scale (within
                // 0.01) equal the wild values for this wood.
                bool wild = logic.IsMature() && Mathf.Approximately(health.m_health, wood.Health)
                    && health.m_minToolTier == wood.ToolTier && Mathf.Abs(tree.transform.localScale.x - def.Scale) < 0.01f;
                var hint = tree.GetComponent<Pickable>().GetHoverText();
                // The hint must say "Too hard" when a tool tier above 0 is needed, otherwise
                // "gives: " followed by Orchard.WoodPerTree.
                if (stone == null || !hint.Contains(wood.ToolTier != 0 ? "Too hard" : "gives: " + Orchard.WoodPerTree))
                    results.Add(wood.Tree + ": Hinweis mit Steinaxt in der Hand lautet '" + hint.Replace("\n", " / ") + "'");
                health.Damage(WorldTestOrchard.Blow(player, centre + Vector3.up, 0f, 500f, 9));
                yield return null;
                // strong records that the tree still stands after the tier 9 blow; the failure
                // text calls this the club bouncing off.
                bool strong = tree && net.IsValid();
                bool weak = true;
                // Only kinds that need tier 1 or more get a blow one tier too low; for tier 0 weak
                // stays true.
                if (wood.ToolTier > 0 && tree)
                {
                    health.Damage(WorldTestOrchard.Blow(player, centre + Vector3.up, 500f, 0f, wood.ToolTier - 1));
                    yield return null;
                    // The stored health defaults to wood.Health, so a missing value also counts as
                    // undamaged.
                    weak = tree && net.IsValid()
                        && Mathf.Approximately(net.GetZDO().GetFloat(ZDOVars.s_health, wood.Health), wood.Health);
                }

                var hover = string.Empty;
                // If an earlier blow already removed the tree, the young-tree checks are skipped
                // and only strong reports the failure.
                if (tree && net.IsValid())
                {
                    var zdo = net.GetZDO();
                    // Setting the planting key to the current time makes the next Apply treat the
                    // tree as just planted.
                    zdo.Set(Orchard.PlantedKey, ZNet.instance.GetTime().Ticks);
                    logic.Apply();
                    hover = tree.GetComponent<Pickable>().GetHoverText();

                    // Young: small, 20 health, any axe will do, gives nothing
                    bool small = Mathf.Abs(tree.transform.localScale.x - def.Scale * Orchard.YoungScale) < 0.02f;
                    bool frail = Mathf.Approximately(health.m_health, Orchard.YoungHealth)
                        && health.m_minToolTier == 0
                        && !logic.IsMature();
                    health.Damage(WorldTestOrchard.Blow(player, centre + Vector3.up, 500f, 0f, 0));
                    yield return null;
                    // The extra wait gives drops time to appear before they are counted.
                    yield return new WaitForSeconds(0.4f);
                    int drops = WorldTestOrchard.OnGround(wood.Item, centre, 6f) + WorldTestOrchard.OnGround(wood.Fruit, centre, 6f);
                    // Logs within 14 m of a point 5 m above the centre count as drops too, so a
                    // young tree that leaves logs fails.
                    int fell = UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None).Count(l => Vector3.Distance(l.transform.position, centre + new Vector3(0f, 5f, 0f)) < 14f);
                    drops += fell;
                    // Passing needs all five at once: small, frail, the tree gone, nothing on the
                    // ground and "Young" in the hover text.
                    if (!(small & frail && !tree && drops == 0 && hover.Contains("Young")))
                        results.Add(string.Format("{0} jung: klein {1}, schwach {2}, gefällt {3}, liegt {4} (soll 0), Hover '{5}'", wood.Tree, small, frail, !tree, drops, hover.Replace("\n", " / ")));
                }

                // Sapling: gets the planting date and matures
                var seedling = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(def.SaplingId), centre, Quaternion.identity);
                WorldTestOrchard.Spawned.Add(seedling);
                yield return null;
                var plant = seedling.GetComponent<global::Plant>();
                // plant.Grow() returns the grown object; without a Plant component sapling stays
                // null.
                var sapling = plant ? plant.Grow() : null;
                yield return null;
                if (!sapling)
                {
                    results.Add(wood.Tree + ": Setzling " + def.SaplingId + " wuchs nicht");
                    // continue skips the rest of this kind, including its counts entry and the
                    // final drop cleanup.
                    continue;
                }
                WorldTestOrchard.Spawned.Add(sapling);
                var spNet = sapling.GetComponent<ZNetView>();
                var spTree = sapling.GetComponent<Elvatec.Content.OrchardTree>();
                var spHealth = sapling.GetComponent<Destructible>();
                // A fresh sapling must already carry a planting time, not be mature and be under
                // 70% of the full scale.
                bool startsYoung = spNet.GetZDO().GetLong(Orchard.PlantedKey, 0L) != 0L && !spTree.IsMature()
                    && sapling.transform.localScale.x < def.Scale * 0.7f;
                // The scale stored in the ZDO is read before maturing; matures later requires the
                // transform's x scale to equal it within 0.01.
                float planted = spNet.GetZDO().GetVec3(ZDOVars.s_scaleHash, Vector3.zero).x;
                // 3630 s is 60.5 minutes, just past the 60 minutes named in the success message.
                spNet.GetZDO().Set(Orchard.PlantedKey, ZNet.instance.GetTime().AddSeconds(-3630.0).Ticks);
                spTree.Apply();
                yield return null;
                bool matures = spTree.IsMature() && Mathf.Approximately(spHealth.m_health, wood.Health)
                    && spHealth.m_minToolTier == wood.ToolTier && Mathf.Abs(sapling.transform.localScale.x - planted) < 0.01f
                    && spNet.GetZDO().GetBool(Orchard.MatureKey, false);

                // Chop it with the right axe: bonus fruit at once, wood only from the logs
                int itemsBefore = WorldTestOrchard.OnGround(wood.Item, centre, 6f) + WorldTest.Count(player, wood.Item);
                // Wood is also counted within 20 m, because it comes from logs that may land
                // farther away than the 6 m used for direct drops.
                int woodBefore = WorldTestOrchard.OnGround(wood.Item, centre, 20f) + WorldTest.Count(player, wood.Item);
                int fruitBefore = WorldTestOrchard.OnGround(wood.Fruit, centre, 6f) + WorldTest.Count(player, wood.Fruit);
                spHealth.Damage(WorldTestOrchard.Blow(player, centre + Vector3.up, 500f, 0f, wood.ToolTier));
                yield return null;
                yield return new WaitForSeconds(0.6f);
                // fruit and direct are differences against the counts taken before the blow,
                // ground plus inventory.
                int fruit = WorldTestOrchard.OnGround(wood.Fruit, centre, 6f) + WorldTest.Count(player, wood.Fruit) - fruitBefore;
                int direct = WorldTestOrchard.OnGround(wood.Item, centre, 6f) + WorldTest.Count(player, wood.Item) - itemsBefore;

                // Break the falling logs until none are left
                int logs = 0;
                // Breaking a log may leave further logs within 20 m, so the search repeats; the
                // cap of 8 rounds ends it even if some remain.
                for (int round = 0; round < 8; round++)
                {
                    var lying = UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)
                        .Where(l => l && Vector3.Distance(l.transform.position, centre) < 20f).ToList();
                    if (lying.Count == 0)
                        break;
                    // logs adds up each round's findings, so a log that survives a round is
                    // counted again.
                    logs += lying.Count;
                    foreach (var log in lying)
                        log.Damage(WorldTestOrchard.Blow(player, log.transform.position, 5000f, 0f, 9));
                    yield return new WaitForSeconds(0.8f);
                }
                int items = WorldTestOrchard.OnGround(wood.Item, centre, 20f) + WorldTest.Count(player, wood.Item) - woodBefore;

                // The expected wood is the per-tree entry in Orchard.FellingWood or else
                // Orchard.WoodPerTree, scaled by Game.m_resourceRate and rounded; for example 4 at
                // a rate of 1.5 gives 6.
                int expect = Mathf.RoundToInt((Orchard.FellingWood.TryGetValue(wood.Tree, out var wanted) ? wanted : Orchard.WoodPerTree) * Game.m_resourceRate);
                // Felling must give no wood at once and leave at least one log.
                if (direct != 0 || logs == 0)
                    results.Add(string.Format("{0}: beim Umkippen {1} Holz direkt (soll 0), Fallstämme {2}", wood.Tree, direct, logs));
                // felled needs the sapling gone, exactly the expected wood and at least one fruit.
                bool felled = !sapling && items == expect && fruit >= 1;
                if (!wild || !strong || !weak || !startsYoung || !matures || !felled)
                    results.Add(string.Format("{0}: wild ausgewachsen {1}, Keule prallt ab {2}, zu schwache Axt prallt ab {3}, ", wood.Tree, wild, strong, weak)
                        + string.Format("Setzling jung {0}, gereift {1}, gefällt {2} mit {3} Holz (soll {4}) und {5} Frucht", startsYoung, matures, !sapling, items, expect, fruit));

                // counts is only filled for kinds that reach the end of the loop and feeds the
                // success message.
                counts.Add(string.Format("{0} {1:0} LP/Stufe {2}", wood.NameEn, wood.Health, wood.ToolTier));
                WorldTestOrchard.RemoveDrops(centre, 8f);
            }

            // The stone axe is unequipped and taken out of the inventory so the test leaves the
            // player's gear as before.
            if (stone != null)
            {
                player.UnequipItem(stone, false);
                player.GetInventory().RemoveItem(stone);
            }

            // Only a run with no collected failures reports success; otherwise all texts are
            // joined with "; ".
            if (results.Count == 0)
                WorldTest.Ok(string.Format("Obstholz Fällen: wilde und gereifte Bäume ({0}) geben {1} Holz + 1 Frucht; ", string.Join(", ", counts), Orchard.WoodPerTree)
                    + "Keule und zu schwache Axt prallen ab (der Baum sagt es, wenn man eine Axt hält); junge Bäume (klein, 20 LP, Hinweis am Baum) geben nichts; "
                    + string.Format("Setzlinge bekommen das Pflanzdatum und reifen in {0:0} min", 60f));
            else
                WorldTest.Fail("Obstholz Fällen: " + string.Join("; ", results));
        }

        /// <summary>
        /// Old orchard trees: a small tree with the right fate turns into the old
        /// kind once its time after maturing or first loading has passed, never
        /// earlier, never with the small fate and not while a building stands near.
        /// </summary>
        public static IEnumerator Lifespan(Player player)
        {
            var results = new List<string>();
            // Only the first wood kind is tested, and oldId is the prefab name of its old form.
            var wood = Orchard.Woods[0];
            var def = ContentLoader.Trees.First(t => t.Id == wood.Tree);
            var oldId = OrchardGiants.Id(wood);

            // OldTree finds an object with the old prefab name within 2 m horizontally of a point,
            // or null.
            GameObject OldTree(Vector3 near) =>
                UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Where(v => v && v.GetPrefabName() == oldId && Utils.DistanceXZ(v.transform.position, near) < 2f)
                    .Select(v => v.gameObject)
                    .FirstOrDefault();

            // Turned like the rest of the layout, so the tree stands 31 m or more from where the
            // walker was parked (beyond the watch radius of 30 m).
            var at = Turned(new Vector3(0f, 0f, -31f));
            var centre = WorldTestOrchard.deck + at;
            // The 14 m clearing also removes building pieces that could block growth by
            // themselves.
            WorldTest.Clear(centre, 14f);
            yield return null;

            var tree = WorldTestOrchard.PlantTree(def, at);
            yield return null;
            var logic = tree.GetComponent<Elvatec.Content.OrchardTree>();
            var zdo = tree.GetComponent<ZNetView>().GetZDO();
            logic.Apply();
            // The first Apply settles the fate; it must be small or old, the wild start time must
            // be set exactly when the fate is old, and no old tree may exist yet.
            int fate = zdo.GetInt(Orchard.FateKey, 0);
            long since = zdo.GetLong(Orchard.WildSinceKey, 0L);
            // && binds tighter than ||, so the first clause fails only when the fate is neither
            // value.
            if (fate != OrchardGiants.FateSmall && fate != OrchardGiants.FateOld || (fate == OrchardGiants.FateOld) != (since != 0L) || OldTree(centre))
                results.Add(string.Format("erstes Laden: Los {0}, Startzeit {1}, schon alt {2}", fate, since != 0L, (bool)OldTree(centre)));

            // wild tree, too early
            zdo.Set(Orchard.FateKey, OrchardGiants.FateOld, false);
            // TicksAgo(8940) should still fall short of the lifespan. TicksAgo(27000) below lies
            // well past it, so only the fate can stop growth there.
            zdo.Set(Orchard.WildSinceKey, WorldTestOrchard.TicksAgo(8940.0));
            logic.Apply();
            yield return null;
            // early is true if the tree vanished or an old tree appeared, either of which means
            // growth came too soon.
            bool early = !tree || OldTree(centre);

            // small fate, late enough
            zdo.Set(Orchard.FateKey, OrchardGiants.FateSmall, false);
            zdo.Set(Orchard.WildSinceKey, WorldTestOrchard.TicksAgo(27000.0));
            logic.Apply();
            yield return null;
            bool smallFate = !tree || OldTree(centre);

            // a wall nearby blocks it
            zdo.Set(Orchard.FateKey, OrchardGiants.FateOld, false);
            var wall = WorldTestOrchard.Put("woodwall", at + new Vector3(4f, 0f, 0f), 0f);
            yield return null;
            // blocked expects HasRoom to report no room while the wall stands.
            bool blocked = !OrchardGiants.HasRoom(tree.transform.position);
            logic.Apply();
            yield return null;
            bool despiteWall = !tree || OldTree(centre);
            // The wall is removed from Spawned before it is destroyed.
            WorldTestOrchard.Spawned.Remove(wall);
            if (wall)
                ZNetScene.instance.Destroy(wall);
            yield return null;

            // without the wall it grows old
            bool room = tree && OrchardGiants.HasRoom(tree.transform.position);
            if (tree)
                logic.Apply();
            yield return null;
            // Two frames pass so the replacement can appear before OldTree searches for it.
            yield return null;
            var old = OldTree(centre);
            if (old)
                WorldTestOrchard.Spawned.Add(old);
            // Passing needs none of the early cases, the wall blocking, an old tree present and
            // the small tree gone.
            if (early || smallFate || !blocked || despiteWall || !room || !old || tree)
                results.Add(string.Format("wild: vor der Zeit alt {0}, Los klein trotzdem alt {1}, Wand blockt {2}, trotz Wand alt {3}, ", early, smallFate, blocked, despiteWall)
                    + string.Format("ohne Wand Platz {0}, alter Baum steht {1}, kleiner noch da {2}", room, (bool)old, (bool)tree));

            // a planted tree counts from its planting date
            var plantedAt = at + Turned(new Vector3(0f, 0f, -8f));
            var plantedCentre = WorldTestOrchard.deck + plantedAt;
            var planted = WorldTestOrchard.PlantTree(def, plantedAt);
            yield return null;
            var plantedLogic = planted.GetComponent<Elvatec.Content.OrchardTree>();
            var plantedZdo = planted.GetComponent<ZNetView>().GetZDO();
            // Forcing the fate to old leaves only the planting time to decide.
            plantedZdo.Set(Orchard.FateKey, OrchardGiants.FateOld, false);
            // TicksAgo(12540) and TicksAgo(12660) sit on either side of the threshold for planted trees.
            // Growth must happen only after the second one.
            plantedZdo.Set(Orchard.PlantedKey, WorldTestOrchard.TicksAgo(12540.0));
            plantedLogic.Apply();
            yield return null;
            bool plantedEarly = !planted || OldTree(plantedCentre);
            // The second, later backdate must let the planted tree turn old.
            plantedZdo.Set(Orchard.PlantedKey, WorldTestOrchard.TicksAgo(12660.0));
            if (planted)
                plantedLogic.Apply();
            yield return null;
            yield return null;
            var plantedOld = OldTree(plantedCentre);
            if (plantedOld)
                WorldTestOrchard.Spawned.Add(plantedOld);
            // Passing needs no early growth, an old tree after the later time, and the planted
            // tree gone.
            if (plantedEarly || !plantedOld || planted)
                results.Add(string.Format("gepflanzt: vor der Zeit alt {0}, danach alt {1}, kleiner noch da {2}", plantedEarly, (bool)plantedOld, (bool)planted));

            // The success text fills its numbers from constants and OrchardGiants.RoomRadius, and
            // localizes the old tree's name.
            if (results.Count == 0)
                WorldTest.Ok(string.Format("Alte Obstbäume wachsen nach: jeder {0:0}. kleine Baum (einmal ausgewürfelt) wird ", 3f)
                    + string.Format("{0:0} Spieltage nach der Reife bzw. dem ersten Laden zum {1}, ", 5f, Localization.instance.Localize("$" + ContentLoader.Token(oldId)))
                    + string.Format("nicht früher, nie mit Los 'klein' und nicht, solange ein Bauteil näher als {0:0} m steht", OrchardGiants.RoomRadius));
            else
                WorldTest.Fail("Alte Obstbäume wachsen nach: " + string.Join("; ", results));
        }
    }
}
