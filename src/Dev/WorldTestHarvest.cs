/*
 * Runs in-world checks for the harvest content and reports each result through WorldTest.Ok or
 * WorldTest.Fail. Run calls the five checks in a fixed order. Garden and NetCatch are coroutines,
 * and they wait so that placed objects and timers can settle before anything is inspected. Pouch,
 * Stumps and RootKnot only inspect prefabs or simulate drops, so they finish at once. The only
 * state the checks share is the player: NetCatch removes the Fish1 it caught, and Garden destroys
 * the plant it grew.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev;

// Welt-Prüfung für die Ernte-Pakete: Saatbeutel (alle Pflanzen als Setzling
// auf der Wiese ohne Acker pflanzbar, ein Trüffel wächst im Beet), Rans
// Netz-Met, Knoten aus Eichenstümpfen und der Wurzelknoten am Baumfuß.
internal static class WorldTestHarvest
{
    private const string NetMead = "KM_SE_MeadNetCatch";

    public static IEnumerator Run(Player player)
    {
        Pouch();
        yield return Garden(player);
        yield return NetCatch(player);
        Stumps();
        RootKnot();
    }

    // Saatbeutel: jeder Setzling wächst genau zu seiner Pflanze, auf der Wiese
    // ohne Acker; Büsche brauchen 0,8 m, Kräuter und Pilze 0,5 m Platz.
    private static void Pouch()
    {
        var problems = new List<string>();
        int herbs = 0;
        // Only plants with a positive PouchCost are checked. The OK message counts them again with
        // the same filter.
        foreach (var def in ContentLoader.Plants.Where(p => p.PouchCost > 0))
        {
            var plant = ZNetScene.instance.GetPrefab(ContentLoader.PouchSaplingId(def))?
                .GetComponent<Plant>();
            // The sapling must grow into exactly one prefab, and that prefab's name must equal
            // def.Id. On failure, continue skips the biome and radius checks for this plant.
            if (!plant || plant.m_grownPrefabs.Length != 1 || !plant.m_grownPrefabs[0]
                || plant.m_grownPrefabs[0].name != def.Id)
            {
                problems.Add(def.Id + ": Setzling fehlt oder wächst zu etwas anderem");
                continue;
            }
            // Meadows is tested as a bit in the biome mask, so a sapling that also allows other
            // biomes still passes.
            if ((plant.m_biome & Heightmap.Biome.Meadows) == 0 || plant.m_needCultivatedGround)
                problems.Add($"{def.Id}: nicht auf der Wiese ohne Acker pflanzbar ({plant.m_biome})");
            // A plant counts as a bush only when its CloneFrom ends in "Bush". A bush must have a
            // grow radius of 0.8, and any other plant 0.5, within 0.01.
            bool bush = def.CloneFrom.EndsWith("Bush");
            if (!bush)
                herbs++;
            if (Mathf.Abs(plant.m_growRadius - (bush ? 0.8f : 0.5f)) > 0.01f)
                problems.Add($"{def.Id}: Platzbedarf {plant.m_growRadius}");
        }
        if (problems.Count == 0)
        {
            WorldTest.Ok($"Saatbeutel: {ContentLoader.Plants.Count(p => p.PouchCost > 0)} Pflanzen "
                + $"({herbs} Kräuter und Pilze mit 0,5 m Abstand), "
                + "alle auf der Wiese ohne Acker pflanzbar");
            return;
        }
        WorldTest.Fail("Saatbeutel: " + string.Join("; ", problems));
    }

    // Ein Trüffel-Setzling vor dem Spieler wächst und bleibt im Beet.
    private static IEnumerator Garden(Player player)
    {
        var def = ContentLoader.Plants.First(p => p.Id == "KM_Pickable_Truffles");
        // The spot is 5 m in front of the player. The growth check later measures from this point.
        var spot = player.transform.position + player.transform.forward * 5f;
        var sapling = WorldTest.Place(ContentLoader.PouchSaplingId(def), spot, Quaternion.identity);
        yield return new WaitForSeconds(0.5f);
        // Grow is only tried when the sapling still exists after half a second. Otherwise grown
        // stays null, and the Unity truthiness test below reports the failure.
        var grown = sapling ? sapling.GetComponent<Plant>()?.Grow() : null;
        yield return new WaitForSeconds(2f);
        if (!grown)
        {
            WorldTest.Fail("Saatbeutel-Garten: Trüffel-Setzling wuchs nicht");
            yield break;
        }
        float moved = Vector3.Distance(grown.transform.position, spot);
        var pickable = grown.GetComponent<Pickable>();
        // The grown plant must lie within 0.5 m of the planting spot and must drop def.Item.
        if (moved < 0.5f && pickable && pickable.m_itemPrefab
            && pickable.m_itemPrefab.name == def.Item)
            WorldTest.Ok("Saatbeutel-Garten: Trüffel gepflanzt und gewachsen, bleibt im Beet "
                + $"(verschoben {moved:0.00} m), gibt {def.Item}");
        else
            WorldTest.Fail($"Saatbeutel-Garten: Trüffel verschoben um {moved:0.0} m oder ohne Ernte "
                + $"({pickable?.m_itemPrefab?.name})");
        // This runs on both the pass and the fail path, but only after a plant has grown.
        ZNetScene.instance.Destroy(grown);
    }

    // Rans Netz-Met: mehr Fische pro Fang je nach Angel-Fertigkeit.
    private static IEnumerator NetCatch(Player player)
    {
        var problems = new List<string>();
        // Seven skill levels map to fish per catch. The values 19 and 20 sit on either side of the
        // expected step from 2 to 3.
        var counts = new[] { 0f, 19f, 20f, 40f, 60f, 80f, 100f }
            .Select(s => Patches.NetCatchCount(s)).ToArray();
        if (!counts.SequenceEqual(new[] { 2, 2, 3, 4, 5, 5, 5 }))
            problems.Add("Folge " + string.Join(",", counts));
        var seman = player.GetSEMan();
        var inventory = player.GetInventory();

        // Counts fish by adding up the stack sizes of every inventory item whose drop prefab is
        // Fish1.
        int FishCount() => inventory.GetAllItems()
            .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == "Fish1")
            .Sum(i => i.m_stack);

        Fish SpawnFish() => WorldTest.Place("Fish1",
            player.transform.position + player.transform.forward * 2f,
            Quaternion.identity)?.GetComponent<Fish>();

        // Returns -1 when the fish failed to spawn, and otherwise the change in fish count. The
        // effect is removed after every call, including catches made without mead.
        int Catch(Fish fish, bool mead)
        {
            if (!fish)
                return -1;
            if (mead)
                seman.AddStatusEffect(NetMead.GetStableHashCode(), true, 0, 0f);
            int before = FishCount();
            FishingFloat.Catch(fish, player);
            int after = FishCount();
            seman.RemoveStatusEffect(NetMead.GetStableHashCode(), true);
            return after - before;
        }

        // Both fish are spawned before the 2 s wait, so each catch needs no spawn delay of its
        // own.
        var fishes = new[] { SpawnFish(), SpawnFish() };
        yield return new WaitForSeconds(2f);
        int withoutMead = Catch(fishes[0], false);
        yield return null;
        // The expected count comes from the skill as it stands after the first catch.
        float skill = player.GetSkillLevel(Skills.SkillType.Fishing);
        int withMead = Catch(fishes[1], true);
        int expected = Patches.NetCatchCount(skill);
        if (withoutMead != 1 || withMead != expected)
            problems.Add($"Fang ohne Met {withoutMead}, mit Met {withMead} statt {expected} (Angeln {skill:0})");
        // ToList takes a copy first, so items can be removed without changing the sequence being
        // iterated.
        foreach (var item in inventory.GetAllItems()
            .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == "Fish1").ToList())
            inventory.RemoveItem(item);
        if (!ContentLoader.GetStatusEffect(NetMead))
            problems.Add("Effekt fehlt");
        if (problems.Count == 0)
            WorldTest.Ok("Rans Netz-Met: Fische pro Fang bei Angeln 0/20/40/60/100 = "
                + string.Join("/", counts.Where((_, i) => i != 1 && i != 5)) + "; "
                + $"echter Fang ohne Met 1, mit Met {withMead} (Angeln {skill:0})");
        else
            WorldTest.Fail("Rans Netz-Met: " + string.Join("; ", problems));
    }

    // Eichenstümpfe lassen in etwa jedem zehnten Fall einen Kernholzknoten
    // fallen, Tannenstümpfe nie.
    private static void Stumps()
    {
        // Each stump is simulated 4000 times. The function returns how many KM_HeartwoodKnot drops
        // all those runs produced together.
        int Knots(GameObject stub) => Enumerable.Range(0, 4000)
            .Sum(_ => Patches.SimulateStumpDrops(stub)
                .Count(f => f && f.name == "KM_HeartwoodKnot"));

        var oak = ZNetScene.instance.GetPrefab("Oak1")?.GetComponent<TreeBase>()?.m_stubPrefab;
        var fir = ZNetScene.instance.GetPrefab("FirTree")?.GetComponent<TreeBase>()?.m_stubPrefab;
        if (!oak || !oak.GetComponent<DropOnDestroyed>())
        {
            WorldTest.Fail("Knoten aus Stümpfen: Eichenstumpf ohne Funde");
            return;
        }
        // For example, 400 knots gives a rate of 0.10, which lies inside the accepted window of
        // 0.06 to 0.14.
        float rate = Knots(oak) / 4000f;
        // A fir stump that is missing, or has no DropOnDestroyed, counts as zero knots and passes.
        int firKnots = fir && fir.GetComponent<DropOnDestroyed>() ? Knots(fir) : 0;
        if (rate > 0.06f && rate < 0.14f && firKnots == 0)
        {
            WorldTest.Ok($"Knoten aus Stümpfen: {oak.name} {rate:P1}, "
                + $"{(fir ? fir.name : "Tannenstumpf")} nie");
            return;
        }
        WorldTest.Fail($"Knoten aus Stümpfen: {oak.name} {rate:P1} (erwartet {Lumber.KnotChanceStump:P0}), "
            + $"Tannenstumpf {firKnots}");
    }

    // Der Wurzelknoten gibt einen Kernholzknoten, wächst nach und steht am Baumfuß.
    private static void RootKnot()
    {
        var pickable = ZNetScene.instance.GetPrefab("KM_Pickable_RootKnot")?.GetComponent<Pickable>();
        // rule is only filled in when TryGetRule succeeds. The OK message reads rule.Anchors only
        // when atTreeFoot is true.
        bool atTreeFoot = Habitat.TryGetRule("KM_Pickable_RootKnot", out HabitatRule rule)
            && rule.Kind == HabitatKind.TreeFoot;
        if (pickable && pickable.m_itemPrefab && pickable.m_itemPrefab.name == "KM_HeartwoodKnot"
            && pickable.m_respawnTimeMinutes > 0f && atTreeFoot)
        {
            WorldTest.Ok($"Wurzelknoten: gibt {"KM_HeartwoodKnot"}, wächst nach "
                + $"{pickable.m_respawnTimeMinutes:0} min nach, am Fuß von {string.Join("/", rule.Anchors)}");
            return;
        }
        // The bool cast on pickable uses Unity's object truthiness, so the message prints whether
        // the prefab was found.
        WorldTest.Fail($"Wurzelknoten: Prefab {(bool)pickable}, Item {pickable?.m_itemPrefab?.name}, "
            + $"Standort {atTreeFoot}");
    }
}
