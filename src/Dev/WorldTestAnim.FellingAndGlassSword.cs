/*
 * Runs two scripted in-game checks as coroutines: felling trees with axes, and breaking a glass
 * sword against a wall. Each stage spawns its objects near the player, equips an item, drives
 * swings through DoChop or StartAttack while yielding frames or waits, then measures outcomes such
 * as hit time, tilt, dropped wood, spawned effects, hand renderers and animator state. Both
 * methods use the shared fwd, right and stage values for placement, and each stage clears its
 * spawns, drops and equipment before the next one starts, so the stage order matters. Findings are
 * written as German text and reported through WorldTest.Ok when nothing failed, or Soft otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev;

internal static partial class WorldTestAnim
{
    /// <summary>
    /// Felling test: the oak to one swing of Fellir, the beech to the Flametal axe (at most 8
    /// hits), then the first orchard tree (at most 6 hits) with its effects and its wood.
    /// </summary>
    private static IEnumerator Felling(Player player)
    {
        // problems collects failed checks, facts collects measured outcomes for every stage, and
        // files collects the names returned by the saved shot series; all three end up in the
        // final report.
        var problems = new List<string>();
        var facts = new List<string>();
        var files = new List<string>();
        Reset(player);
        Vector3 home = player.transform.position;
        // The tree stands 2.1 units in front of the player, and the camera sits 5.5 behind, 4.5 to
        // the right and 3.2 up, aimed 3 units above the tree's base.
        Vector3 treeSpot = home + fwd * 2.1f;
        Vector3 camPos = home - fwd * 5.5f + right * 4.5f + Vector3.up * 3.2f;
        Vector3 camAt = treeSpot + Vector3.up * 3f;
        GameObject oak = Spawn("Oak1", treeSpot, Quaternion.identity, true);
        ItemDrop.ItemData fellir = Give(player, "KM_Fellir", 1, 1);
        // Unity's bool check on the GameObject also treats a destroyed object as missing. A
        // missing tree or axe only records a problem and skips the stage, and the cleanup below
        // still runs.
        if (!oak || fellir == null)
        {
            problems.Add("Eiche oder Fellir fehlt");
        }
        else
        {
            player.EquipItem(fellir, false);
            yield return new WaitForSeconds(1.2f);
            var shots = new Shots("faellen_fellir");
            shots.Add(camPos, camAt, 55f);
            var chop = new Chop();
            // DoChop is a nested coroutine; the runner finishes it before resuming here, so
            // chop is fully filled afterwards.
            yield return DoChop(player, oak, chop, shots, camPos, camAt);
            files.Add(shots.Save());
            // Negative HitAt or Rest are treated as not measured. One swing must hit, fell the
            // tree, leave a log that tips at least 60 degrees, and then come to rest.
            if (!chop.Swung || chop.HitAt < 0f || !chop.Felled || !chop.Log || chop.Tilt < 60f || chop.Rest < 0f)
            {
                problems.Add($"Fellir an der Eiche: Hieb {chop.Swung}, Treffer {Sec(chop.HitAt)}, gefällt {chop.Felled}, Stamm {chop.Log}, " + $"kippt {chop.Tilt:0}°, liegt still nach {Sec(chop.Rest)}");
            }
            // The fact is added even when the stage failed, so the Soft report still shows what
            // was measured.
            facts.Add($"Fellir: ein Hieb (Treffer nach {Sec(chop.HitAt)}) fällt die Eiche, der Stamm kippt {chop.Tilt:0}° und liegt nach {Sec(chop.Rest)} still");
        }
        EmptyHands(player);
        WorldTest.RemoveAll(player, "KM_Fellir");
        Remove(oak);
        // Drops near the stage and any Destructible still within 12 units of the tree spot are
        // removed through ZNetScene, so the beech stage starts on empty ground.
        RemoveDrops(stage, 70f);
        foreach (Destructible leftover in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None).Where(d => d && Vector3.Distance(d.transform.position, treeSpot) < 12f))
        {
            ZNetScene.instance.Destroy(leftover.gameObject);
        }
        // The short pause lets the removals take effect before the next spawn at the same spot.
        yield return new WaitForSeconds(0.6f);

        Reset(player);
        GameObject beech = Spawn("Beech1", treeSpot, Quaternion.identity, true);
        ItemDrop.ItemData flametalAxe = Give(player, "KM_AxeFlametal", 1, 1);
        if (!beech || flametalAxe == null)
        {
            problems.Add("Buche oder Flametal-Axt fehlt");
        }
        else
        {
            player.EquipItem(flametalAxe, false);
            yield return new WaitForSeconds(1.2f);
            var shots = new Shots("faellen_schmiedeaxt");
            var first = new Chop();
            yield return DoChop(player, beech, first, shots, camPos, camAt);
            // hits counts hits from here on and chop always holds the latest chop. The first
            // hit is kept apart in first because it is judged for shaking, not felling.
            int hits = 1;
            Chop chop = first;
            // Worked example: if the beech falls on the fourth hit, the loop runs three times and
            // hits ends at 4. If it never falls, hits stops at 8 and chop.Felled stays false,
            // which fails the check below.
            while (!chop.Felled && hits < 8)
            {
                yield return new WaitForSeconds(0.3f);
                chop = new Chop();
                // Shots are passed only while hits is below 2, so the first and second hits are
                // recorded and any later hits take no pictures.
                yield return DoChop(player, beech, chop, hits >= 2 ? null : shots, camPos, camAt);
                // The count goes up after each hit, so with the cap of 8 there are at most 8
                // hits.
                hits++;
            }
            files.Add(shots.Save());
            // The first hit passes if it felled the beech at once, or if it shook the tree by more
            // than 0.2 degrees and the tree became calm again.
            bool firstHitOk = first.Felled || (first.Shake > 0.2f && first.Calm);
            if (!first.Swung || first.HitAt < 0f || !firstHitOk || !chop.Felled || !chop.Log || chop.Tilt < 60f)
            {
                problems.Add($"Flametal-Axt an der Buche: erster Hieb Treffer {Sec(first.HitAt)}, schüttelt {first.Shake:0.00}° und kommt zur Ruhe {first.Calm}, " + $"nach {hits} Hieben gefällt {chop.Felled}, Stamm kippt {chop.Tilt:0}°");
            }
            facts.Add($"Flametal-Axt: der erste Hieb schüttelt die Buche ({first.Shake:0.0}°, danach wieder still, Rest-Leben {first.Health:0}), " + $"nach {hits} Hieben fällt sie, der Stamm kippt {chop.Tilt:0}°");
        }
        EmptyHands(player);
        Remove(beech);
        RemoveDrops(stage, 70f);
        foreach (Destructible leftover in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None).Where(d => d && Vector3.Distance(d.transform.position, treeSpot) < 12f))
        {
            ZNetScene.instance.Destroy(leftover.gameObject);
        }
        yield return new WaitForSeconds(0.6f);

        Reset(player);
        // Orchard stage uses the first configured content tree. With no trees, tree
        // stays null and the stage is reported as missing instead of throwing.
        var def = ContentLoader.Trees.FirstOrDefault();
        // The orchard tree is placed 1.9 units ahead rather than 2.1, and the camera for this
        // stage is set closer and lower to match.
        GameObject tree = ((def != null) ? Spawn(def.Id, home + fwd * 1.9f, Quaternion.identity, true) : null);
        // Nothing after the beech stage removes its axe from the inventory, so an existing
        // KM_AxeFlametal is reused if one is found, and a new one is given only if none is.
        ItemDrop.ItemData axe = player.GetInventory().GetAllItems()
            .FirstOrDefault((ItemDrop.ItemData i) => i.m_dropPrefab && i.m_dropPrefab.name == "KM_AxeFlametal") ?? Give(player, "KM_AxeFlametal", 1, 1);
        if (!tree || axe == null)
        {
            problems.Add("Obstbaum oder Axt fehlt");
        }
        else
        {
            // def is non-null here, because tree can only be set when def exists.
            tree.transform.localScale = Vector3.one * def.Scale;
            player.EquipItem(axe, false);
            yield return new WaitForSeconds(1.2f);
            Destructible treeDestructible = tree.GetComponent<Destructible>();
            Destructible templateDestructible = ZNetScene.instance.GetPrefab(def.CloneFrom)?.GetComponent<Destructible>();
            // Without a Destructible these lists are empty, which makes sameFx false and fails the
            // stage.
            List<string> hitFx = (treeDestructible ? EffectNames(treeDestructible.m_hitEffect) : new List<string>());
            List<string> fellFx = (treeDestructible ? EffectNames(treeDestructible.m_destroyedEffect) : new List<string>());
            List<string> templateFx = (templateDestructible ? EffectNames(templateDestructible.m_destroyedEffect) : new List<string>());
            // The beech's fall effects are read from its TreeBase prefab. They are used below to
            // check that none of the large tree's effects appear when the small tree falls.
            List<string> beechFx = EffectNames(ZNetScene.instance.GetPrefab("Beech1")?.GetComponent<TreeBase>()?.m_destroyedEffect);
            // The tree must use exactly the same destroyed effects, in the same order, as the
            // prefab it is cloned from, and its hit effects must include the axe-hit sound and
            // sawdust.
            bool sameFx = fellFx.Count > 0 && fellFx.SequenceEqual(templateFx) && hitFx.Contains("sfx_tree_hit") && hitFx.Contains("vfx_SawDust");
            // Only names without the "sfx_" prefix are kept. One of these visual effects must
            // appear in the world after felling.
            List<string> templateVfx = templateFx.Where((string n) => !n.StartsWith("sfx_", StringComparison.Ordinal)).ToList();
            var shots = new Shots("faellen_obstbaum");
            Vector3 camPos2 = home - fwd * 4.5f + right * 3.5f + Vector3.up * 2.6f;
            Vector3 camAt2 = home + fwd * 1.9f + Vector3.up * 2.2f;
            shots.Add(camPos2, camAt2, 55f);
            OrchardWood orchard = Orchard.OfTree(def.Id);
            // Trees without an orchard entry are expected to drop plain "Wood".
            string woodId = ((orchard != null) ? orchard.Item : "Wood");
            // Stacks already lying around are summed first, so only new wood is counted; for
            // example, 3 before and 8 after gives 5.
            int woodBefore = ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == woodId).Sum((ItemDrop d) => d.m_itemData.m_stack);
            // The instance IDs of all live TimedDestruction objects are taken before chopping, so
            // effects spawned by the felling can be told apart from older ones.
            var running = new HashSet<int>(from t in UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None)
                                           where t
                                           select t.GetInstanceID());
            int hits = 0;
            // firstHit is -1 until the first hit is seen; it then keeps the time of the
            // first registered hit.
            float firstHit = -1f;
            // The loop ends as soon as the tree object is destroyed, or after 6 hits.
            while (tree && hits < 6)
            {
                var chop = new Chop();
                // Only the first hit is photographed; the stage's second picture is taken after
                // the tree falls.
                yield return DoChop(player, tree, chop, (hits == 0) ? shots : null, camPos2, camAt2);
                hits++;
                if (firstHit < 0f)
                {
                    firstHit = chop.HitAt;
                }
                yield return new WaitForSeconds(0.3f);
            }
            // These are the timed effect objects that appeared during the chopping, found by
            // comparing against the earlier ID snapshot.
            List<TimedDestruction> newEffects = UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None).Where(t => t && !running.Contains(t.GetInstanceID())).ToList();
            // Any beech fall effect found here fails the stage, because beechSeen must stay empty.
            List<string> beechSeen = newEffects.Select((TimedDestruction t) => Utils.GetPrefabName(t.gameObject)).Where(beechFx.Contains).Distinct().ToList();
            TimedDestruction templateEffect = newEffects.FirstOrDefault(t => templateVfx.Contains(Utils.GetPrefabName(t.gameObject)));
            // This records the first template visual effect that appeared, along with its x scale.
            // A null value means none appeared, which fails the stage.
            string templateSeen = (templateEffect ? $"{Utils.GetPrefabName(templateEffect.gameObject)} (Größe ×{templateEffect.transform.localScale.x:0.00})" : null);
            yield return new WaitForSeconds(0.6f);
            shots.Add(camPos2, camAt2, 55f);
            files.Add(shots.Save());
            // The tree counts as felled when its GameObject has been destroyed.
            bool felled = !tree;
            int wood = ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == woodId).Sum((ItemDrop d) => d.m_itemData.m_stack) - woodBefore;
            // An empty beechFx list also fails the stage, since the check that no beech effects
            // appeared would then prove nothing.
            if (!felled || wood <= 0 || !sameFx || firstHit < 0f || beechFx.Count == 0 || beechSeen.Count > 0 || templateSeen == null)
            {
                problems.Add($"{def.Id}: nach {hits} Hieben gefällt {felled}, {wood}× {woodId}, Fällen [{string.Join(", ", fellFx)}] wie {def.CloneFrom} " + $"[{string.Join(", ", templateFx)}] und Treffer [{string.Join(", ", hitFx)}] mit Axthieb und Sägemehl: {sameFx}; in der Welt " + "erschienen vom Bäumchen " + (templateSeen ?? "keiner") + ", von der Buche [" + string.Join(", ", beechSeen) + "] (ihre Liste [" + string.Join(", ", beechFx) + "])");
            }
            facts.Add($"{def.Id}: fällt nach {hits} Hieben mit dem Fäll-Effekt des Vorlagen-Bäumchens {def.CloneFrom} [{string.Join(", ", fellFx)}] – " + "in der Welt erschien " + (templateSeen ?? "keiner") + ", nichts von der großen Buche; Treffer [" + string.Join(", ", hitFx) + "] (kein kippender Stamm, " + $"wie dort), gibt {wood}× {woodId}");
        }
        EmptyHands(player);
        WorldTest.RemoveAll(player, "KM_AxeFlametal");
        Remove(tree);
        RemoveDrops(stage, 70f);
        if (problems.Count == 0)
        {
            WorldTest.Ok("Bewegung, Fällen: " + string.Join("; ", facts) + " – " + string.Join(", ", files));
        }
        else
        {
            Soft("Bewegung, Fällen: " + string.Join(" | ", problems) + " – gemessen: " + string.Join("; ", facts) + " – " + string.Join(", ", files));
        }
        // The player is reset again so the next test starts from the same state.
        Reset(player);
        yield return new WaitForSeconds(0.3f);
    }

    /// <summary>
    /// Glass sword test: first its visibility in the hand and on the ground, then breaking it
    /// against a wall mid-swing and checking hand, shards, pose and the follow-up fist attack.
    /// </summary>
    private static IEnumerator GlassSword(Player player)
    {
        // A missing shared KM_SwordGlass is reported only as information, and the method stops
        // without a failure.
        if (WorldTestAnim.Shared("KM_SwordGlass") is null)
        {
            WorldTest.Info("Bewegung: kein Glasschwert in dieser Fassung");
            yield break;
        }
        // The shared melee check runs to the end as a nested coroutine before the glass-sword
        // stages start.
        yield return MeleeGroup(player, "SwordIron", new string[1] { "KM_SwordGlass" }, true, 22f, 22f);
        Reset(player);
        yield return new WaitForSeconds(0.3f);
        VisEquipment visEquipment = player.m_visEquipment;
        // Counting the right hand's renderers, inactive ones included, before the sword is
        // equipped gives the baseline that leftovers is later measured against.
        int handRenderers = visEquipment.m_rightHand.GetComponentsInChildren<Renderer>(includeInactive: true).Length;
        ItemDrop.ItemData sword = Give(player, "KM_SwordGlass", 1, 1);
        if (sword == null)
        {
            Soft("Bewegung, Glasschwert: nicht ins Gepäck bekommen");
            yield break;
        }
        player.EquipItem(sword, false);
        yield return new WaitForSeconds(1f);

        // The hand position is read after the one-second wait, so the equip has settled.
        Vector3 handPos = visEquipment.m_rightHand.position;
        var bladeShots = new Shots("glasschwert_klinge");
        // The camera sits 1.3 ahead, 0.5 right and 0.25 up from the hand, aimed just in front of
        // it. The check below requires at least 400 pixels here.
        int handPixels = BladePixels(visEquipment.m_rightItemInstance, handPos + fwd * 1.3f + right * 0.5f + Vector3.up * 0.25f, handPos + fwd * 0.2f, 45f, bladeShots);
        Vector3 groundSpot = stage + fwd * 3.4f - right * 1.6f;
        // The ground sword is spawned 0.4 above the ground height and then given 1.6 s to settle
        // before its position is read.
        groundSpot.y = ZoneSystem.instance.GetGroundHeight(groundSpot) + 0.4f;
        GameObject groundSword = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("KM_SwordGlass"), groundSpot, Quaternion.Euler(0f, 30f, 0f));
        // Adding it to Spawned registers it with the shared spawn list, alongside the Remove call
        // below.
        WorldTestAnim.Spawned.Add(groundSword);
        yield return new WaitForSeconds(1.6f);

        Vector3 groundPos = groundSword.transform.position;
        // A sword lying on the ground must stay under 400 pixels, which is the
        // opposite of the hand check.
        int groundPixels = BladePixels(groundSword, groundPos + Vector3.up * 1.1f + fwd * 0.5f, groundPos, 50f, bladeShots);
        string bladeShotsSaved = bladeShots.Save();
        Remove(groundSword);
        // With durability at 1, the check expects the sword to leave the inventory during the
        // swing; brokeAt records when that happens.
        sword.m_durability = 1f;
        Vector3 wallSpot = player.transform.position + fwd * 1.25f;
        var walls = new List<GameObject>();
        // Two woodwall pieces are stacked at heights 0.8 and 2.6, 1.25 units ahead of the player
        // and facing fwd, so the swing meets a wall.
        float[] wallHeights = new float[2] { 0.8f, 2.6f };
        GameObject wall;
        WearNTear wearNTear;
        foreach (float height in wallHeights)
        {
            wall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), wallSpot + Vector3.up * height, Quaternion.LookRotation(fwd));
            wearNTear = wall.GetComponent<WearNTear>();
            if (wearNTear)
            {
                // These walls hang in the air, so wear for lacking support is switched off on
                // them.
                wearNTear.m_noSupportWear = false;
            }
            WorldTestAnim.Spawned.Add(wall);
            walls.Add(wall);
        }
        yield return new WaitForSeconds(0.5f);

        Look(player, fwd, 0f);
        Vector3 playerPos = player.transform.position;
        Vector3 cameraPos = playerPos - fwd * 0.3f + right * 2.8f + Vector3.up * 1.5f;
        Vector3 cameraTarget = playerPos + fwd * 0.5f + Vector3.up * 1.15f;
        var breakShots = new Shots("glasschwert_bruch");
        breakShots.Add(cameraPos, cameraTarget, 45f);
        var trace = new Trace(player.m_animator);
        // Crystal-destruction effects already present are counted first, so shards below counts
        // only new ones.
        int shardsBefore = (from t in UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None)
                            where t && t.name.StartsWith("fx_crystal_destruction", StringComparison.Ordinal)
                            select t).Count();
        // Stamina is topped up so a lack of stamina cannot keep the attack from starting.
        player.AddStamina(500f);
        bool attackStarted = player.StartAttack(null, false);
        float attackStart = Time.time;
        float brokeAt = -1f;
        float attackFirst = -1f;
        float attackLast = -1f;
        bool breakShotTaken = false;
        // The loop samples the animator every frame for at most 4 s. It leaves early once the
        // attack has been seen and then stayed inactive for more than 0.4 s.
        while (attackStarted && Time.time - attackStart < 4f)
        {
            trace.Sample();
            float elapsed = Time.time - attackStart;
            if (player.InAttack())
            {
                if (attackFirst < 0f)
                {
                    attackFirst = elapsed;
                }
                attackLast = elapsed;
            }
            else if (attackFirst >= 0f && elapsed - attackLast > 0.4f)
            {
                break;
            }
            // The break time is the first frame at which the sword is no longer in the inventory,
            // measured from the start of the attack.
            if (brokeAt < 0f && !player.GetInventory().ContainsItem(sword))
            {
                brokeAt = elapsed;
            }
            // One extra picture is taken once, just over 0.05 s after the break.
            if (brokeAt >= 0f && !breakShotTaken && elapsed - brokeAt > 0.05f)
            {
                breakShotTaken = true;
                breakShots.Add(cameraPos, cameraTarget, 45f);
            }
            yield return null;
        }
        // Sampling goes on for another 0.6 s, so a pose that stays stuck after the swing is still
        // caught.
        yield return Sample(trace, 0.6f, null);

        breakShots.Add(cameraPos, cameraTarget, 45f);
        // hitAt is the time of the first OnAttackTrigger or Hit event after attackStart. The check
        // accepts a break at most 0.05 s before the hit: a hit at 0.40 with a break at 0.37
        // passes, but a break at 0.30 fails.
        float hitAt = EventAt(player, attackStart, new string[] { "OnAttackTrigger", "Hit" });
        // The hand counts as empty only if there is no right item instance and the right item hash
        // is 0.
        bool handEmpty = !visEquipment.m_rightItemInstance && visEquipment.m_currentRightItemHash == 0;
        int leftovers = visEquipment.m_rightHand.GetComponentsInChildren<Renderer>(includeInactive: true).Length - handRenderers;
        // A statei value of 0 is required after the break; the report calls this the unarmed pose.
        int stance = player.m_animator.GetInteger("statei");
        int shards = (from t in UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None)
                      where t && t.name.StartsWith("fx_crystal_destruction", StringComparison.Ordinal)
                      select t).Count() - shardsBefore;
        string stuck = trace.Stuck();
        // This is measured before the wait below, so it shows whether the attack had already ended
        // on its own.
        bool attackLeft = !player.InAttack();
        // Waits up to 1.5 s for the attack to end before the fist attack is tried.
        yield return Until(() => !player.InAttack(), 1.5f);
        player.AddStamina(500f);
        // With the sword gone, this second StartAttack checks that a fist attack can start.
        bool fistStarted = player.StartAttack(null, false);
        yield return new WaitForSeconds(1.2f);

        string breakShotsSaved = breakShots.Save();
        foreach (GameObject piece in walls)
        {
            WorldTestAnim.Remove(piece);
        }
        EmptyHands(player);
        WorldTest.RemoveAll(player, "KM_SwordGlass");
        // Every condition must hold for Ok, including less than 0.05 s spent in a T-pose; any
        // failed condition sends all the measured values to Soft.
        if (handPixels >= 400 && groundPixels < 400 && attackStarted && brokeAt >= 0f && hitAt >= 0f && brokeAt >= hitAt - 0.05f && handEmpty && leftovers == 0 && attackLeft && stuck.Length == 0 && stance == 0 && shards >= 1 && fistStarted && trace.TPose < 0.05f)
        {
            WorldTest.Ok($"{P}, Glasschwert: die durchsichtige Klinge zeichnet sich in der Hand ({handPixels} Bildpunkte nur von ihr) und am Boden " + $"({groundPixels}); im Schlag gegen eine Holzwand bricht es {Sec(brokeAt)} nach Schlagbeginn (Treffer bei {Sec(hitAt)}) – Hand " + $"sofort leer, kein Rest am Gelenk, {shards}× Scherben, der Schlag läuft zu Ende, Haltung danach unbewaffnet, " + $"nichts hängt, der nächste Hieb mit der Faust startet – {bladeShotsSaved}, {breakShotsSaved}");
        }
        else
        {
            Soft($"{P}, Glasschwert: Klinge in der Hand {handPixels} Bildpunkte, am Boden {groundPixels}; Schlag gestartet {attackStarted}, Treffer {Sec(hitAt)}, " + $"Bruch {Sec(brokeAt)}, Hand leer {handEmpty}, Reste am Gelenk {leftovers}, Scherben {shards}, Angriff verlassen {attackLeft}, " + $"hängt '{stuck}', Haltung {stance}, Faustschlag startet {fistStarted}, T-Haltung {trace.TPose:0.00} s – {bladeShotsSaved}, {breakShotsSaved}");
        }
        yield return new WaitForSeconds(0.3f);
    }
}
