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
    private sealed partial class ee : IEnumerator<object>, IEnumerator, IDisposable
    {
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return bma;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return bma;
            }
        }

        /// <summary>
        /// Resumable test step machine: each return true yields bma to Unity's coroutine runner and
        /// blz says which case runs when it resumes; -1 while a case runs, so an exception or
        /// re-entry never replays a step.
        /// </summary>
        private bool MoveNext()
        {
            switch (blz)
            {
                case 0:
                    {
                        // Oak stage. treeSpot is 2.1 units ahead of the player; the camera sits
                        // 5.5 back, 4.5 right and 3.2 up, looking at a point 3 units above the
                        // tree foot.
                        blz = -1;
                        bmb = new cs();
                        bmd = new List<string>();
                        bme = new List<string>();
                        bmf = new List<string>();
                        Reset(player);
                        bmg = player.transform.position;
                        bmb.treeSpot = bmg + fwd * 2.1f;
                        bmh = bmg - fwd * 5.5f + right * 4.5f + Vector3.up * 3.2f;
                        bmi = bmb.treeSpot + Vector3.up * 3f;
                        bmj = Spawn("Oak1", bmb.treeSpot, Quaternion.identity, true);
                        ItemDrop.ItemData itemData = Give(player, "KM_Fellir", 1, 1);
                        // A missing tree or axe is recorded as a failure and skips straight to
                        // cleanup, so the beech stage still runs.
                        if (!(bool)bmj || itemData == null)
                        {
                            bmd.Add("Eiche oder Fellir fehlt");
                            return ClearOak();
                        }
                        player.EquipItem(itemData, false);
                        // The 1.2 s pause lets the equip take effect before the first swing is
                        // measured.
                        bma = new WaitForSeconds(1.2f);
                        blz = 1;
                        return true;
                    }
                case 1:
                    blz = -1;
                    bmn = new Shots("faellen_fellir");
                    // One overview shot is queued before the chop; DoChop is handed the same
                    // camera pose for its own shots.
                    bmn.Add(bmh, bmi, 55f);
                    bmo = new Chop();
                    // DoChop is a nested coroutine; the runner finishes it before resuming at case
                    // 2, so bmo is fully filled there.
                    bma = DoChop(player, bmj, bmo, bmn, bmh, bmi);
                    blz = 2;
                    return true;
                case 2:
                    blz = -1;
                    bmf.Add(bmn.Save());
                    // The oak must fall to a single swing: a hit time of zero or more, a log that
                    // tilts at least 60° and a rest time of zero or more. A negative time means
                    // the event was never seen.
                    if (!bmo.Swung || bmo.HitAt < 0f || !bmo.Felled || !bmo.Log || bmo.Tilt < 60f || bmo.Rest < 0f)
                    {
                        bmd.Add($"Fellir an der Eiche: Hieb {bmo.Swung}, Treffer {Sec(bmo.HitAt)}, gefällt {bmo.Felled}, Stamm {bmo.Log}, " + $"kippt {bmo.Tilt:0}°, liegt still nach {Sec(bmo.Rest)}");
                    }
                    // The measured line is kept even on failure, so the report shows the numbers
                    // behind a failure too.
                    bme.Add($"Fellir: ein Hieb (Treffer nach {Sec(bmo.HitAt)}) fällt die Eiche, der Stamm kippt {bmo.Tilt:0}° und liegt nach {Sec(bmo.Rest)} still");
                    bmn = null;
                    bmo = null;
                    return ClearOak();
                case 3:
                    {
                        blz = -1;
                        // Beech stage, on the same spot and with the same camera as the oak, so
                        // the shots line up.
                        Reset(player);
                        bmk = Spawn("Beech1", bmb.treeSpot, Quaternion.identity, true);
                        ItemDrop.ItemData itemData2 = Give(player, "KM_AxeFlametal", 1, 1);
                        if (!(bool)bmk || itemData2 == null)
                        {
                            bmd.Add("Buche oder Flametal-Axt fehlt");
                            return ClearBeech();
                        }
                        player.EquipItem(itemData2, false);
                        bma = new WaitForSeconds(1.2f);
                        blz = 4;
                        return true;
                    }
                case 4:
                    blz = -1;
                    bmn = new Shots("faellen_schmiedeaxt");
                    bmo = new Chop();
                    bma = DoChop(player, bmk, bmo, bmn, bmh, bmi);
                    blz = 5;
                    return true;
                case 5:
                    blz = -1;
                    // bmp counts hits from here on and bmq always holds the latest chop. The first
                    // hit is kept apart in bmo because it is judged for shaking, not felling.
                    bmp = 1;
                    bmq = bmo;
                    return NextBeechChop();
                case 6:
                    blz = -1;
                    bmq = new Chop();
                    // Screenshots are passed only for the second hit; later hits run without shots
                    // to keep the file count small.
                    bma = DoChop(player, bmk, bmq, bmp >= 2 ? null : bmn, bmh, bmi);
                    blz = 7;
                    return true;
                case 7:
                    blz = -1;
                    // The count goes up after each hit, so with the cap of 8 in NextBeechChop
                    // there are at most 8 hits.
                    bmp++;
                    return NextBeechChop();
                case 8:
                    {
                        blz = -1;
                        Reset(player);
                        // Orchard stage uses the first configured content tree. With no trees, bmm
                        // stays null and the stage is reported as missing instead of throwing.
                        bml = ContentLoader.Trees.FirstOrDefault();
                        bmm = ((bml != null) ? Spawn(bml.Id, bmg + fwd * 1.9f, Quaternion.identity, true) : null);
                        // An axe still left in the inventory is reused before a new one is given,
                        // so two copies don't pile up.
                        ItemDrop.ItemData itemData3 = player.GetInventory().GetAllItems()
                            .FirstOrDefault((ItemDrop.ItemData i) => (bool)i.m_dropPrefab && i.m_dropPrefab.name == "KM_AxeFlametal") ?? Give(player, "KM_AxeFlametal", 1, 1);
                        if (!(bool)bmm || itemData3 == null)
                        {
                            bmd.Add("Obstbaum oder Axt fehlt");
                            return FinishFelling();
                        }
                        bmc = new ct();
                        // Spawned trees start at prefab scale; the configured scale is applied by
                        // hand so hits and effects match how the tree looks in play.
                        bmm.transform.localScale = Vector3.one * bml.Scale;
                        player.EquipItem(itemData3, false);
                        bma = new WaitForSeconds(1.2f);
                        blz = 9;
                        return true;
                    }
                case 9:
                    {
                        blz = -1;
                        Destructible component = bmm.GetComponent<Destructible>();
                        // Effect lists are compared against the Destructible of the template
                        // prefab named by CloneFrom; when that prefab or component is absent the
                        // list is empty and the check fails.
                        Destructible component2 = ZNetScene.instance.GetPrefab(bml.CloneFrom)?.GetComponent<Destructible>();
                        bmr = (((bool)component) ? EffectNames(component.m_hitEffect) : new List<string>());
                        bms = (((bool)component) ? EffectNames(component.m_destroyedEffect) : new List<string>());
                        bmt = (((bool)component2) ? EffectNames(component2.m_destroyedEffect) : new List<string>());
                        // The beech's destroyed effects are collected to prove later that none of
                        // them, such as a falling trunk, show up for the orchard tree.
                        bmu = EffectNames(ZNetScene.instance.GetPrefab("Beech1")?.GetComponent<TreeBase>()?.m_destroyedEffect);
                        // Passes only if the tree has destroyed effects, they match the template's
                        // in the same order, and the hit effects include both the axe sound and
                        // the sawdust.
                        bmv = bms.Count > 0 && bms.SequenceEqual(bmt) && bmr.Contains("sfx_tree_hit") && bmr.Contains("vfx_SawDust");
                        // Only the visual effects of the template are kept for the world lookup,
                        // since sound objects prove nothing visible.
                        bmc.templateVfx = bmt.Where((string n) => !n.StartsWith("sfx_", StringComparison.Ordinal)).ToList();
                        bmn = new Shots("faellen_obstbaum");
                        bmw = bmg - fwd * 4.5f + right * 3.5f + Vector3.up * 2.6f;
                        bmx = bmg + fwd * 1.9f + Vector3.up * 2.2f;
                        bmn.Add(bmw, bmx, 55f);
                        OrchardWood orchard = Orchard.OfTree(bml.Id);
                        bmc.woodId = ((orchard != null) ? orchard.Item : "Wood");
                        // Wood already lying about is counted first, so the later count reports
                        // only what this felling dropped.
                        bmp = ItemDrop.s_instances.Where(bmc.beo).Sum((ItemDrop d) => d.m_itemData.m_stack);
                        // Instance IDs of TimedDestruction objects that already exist, so only
                        // effects spawned by the felling are counted.
                        bmc.running = new HashSet<int>(from t in UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None)
                                                        where (bool)t
                                                        select t.GetInstanceID());
                        bmy = 0;
                        // bmz is -1 until the first hit is seen; it then keeps the time of the
                        // first registered hit.
                        bmz = -1f;
                        return NextOrchardChop();
                    }
                case 10:
                    blz = -1;
                    bmy++;
                    if (bmz < 0f)
                    {
                        bmz = bmq.HitAt;
                    }
                    // A short pause between hits lets the tree's health and effects update before
                    // the next swing.
                    bma = new WaitForSeconds(0.3f);
                    blz = 11;
                    return true;
                case 11:
                    blz = -1;
                    bmq = null;
                    return NextOrchardChop();
                case 12:
                    {
                        blz = -1;
                        bmn.Add(bmw, bmx, 55f);
                        bmf.Add(bmn.Save());
                        // A destroyed Unity object tests false, so a tree gone after chopping
                        // counts as felled.
                        bool felled = !(bool)bmm;
                        int wood = ItemDrop.s_instances.Where(bmc.ber).Sum((ItemDrop d) => d.m_itemData.m_stack) - bmp;
                        // It fails if the tree stands, no new wood dropped, the effects don't
                        // match, no hit was seen, the beech list is empty, a beech effect
                        // appeared, or no template effect showed up in the world.
                        if (!felled || wood <= 0 || !bmv || bmz < 0f || bmu.Count == 0 || bna.Count > 0 || bnb == null)
                        {
                            bmd.Add($"{bml.Id}: nach {bmy} Hieben gefällt {felled}, {wood}× {bmc.woodId}, Fällen [{string.Join(", ", bms)}] wie {bml.CloneFrom} " + $"[{string.Join(", ", bmt)}] und Treffer [{string.Join(", ", bmr)}] mit Axthieb und Sägemehl: {bmv}; in der Welt " + "erschienen vom Bäumchen " + (bnb ?? "keiner") + ", von der Buche [" + string.Join(", ", bna) + "] (ihre Liste [" + string.Join(", ", bmu) + "])");
                        }
                        bme.Add($"{bml.Id}: fällt nach {bmy} Hieben mit dem Fäll-Effekt des Vorlagen-Bäumchens {bml.CloneFrom} [{string.Join(", ", bms)}] – " + "in der Welt erschien " + (bnb ?? "keiner") + ", nichts von der großen Buche; Treffer [" + string.Join(", ", bmr) + "] (kein kippender Stamm, " + $"wie dort), gibt {wood}× {bmc.woodId}");
                        bmc = null;
                        bmr = null;
                        bms = null;
                        bmt = null;
                        bmu = null;
                        bmn = null;
                        bna = null;
                        bnb = null;
                        return FinishFelling();
                    }
                case 13:
                    blz = -1;
                    return false;
                default:
                    return false;
            }
        }

        private bool ClearOak()
        {
            EmptyHands(player);
            WorldTest.RemoveAll(player, "KM_Fellir");
            Remove(bmj);
            RemoveDrops(stage, 70f);
            Destructible[] source = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None);
            // The predicate delegate is cached on the closure object the first time, so repeat
            // calls reuse it.
            Func<Destructible, bool> predicate = bmb.bek ?? (bmb.bek = bmb.bem);
            foreach (Destructible item in source.Where(predicate))
            {
                // Leftover destructibles such as stumps or logs are destroyed through ZNetScene so
                // the networked copies go too, and the next tree starts on clear ground.
                ZNetScene.instance.Destroy(item.gameObject);
            }
            bma = new WaitForSeconds(0.6f);
            blz = 3;
            return true;
        }

        private bool NextBeechChop()
        {
            // It keeps chopping while the latest hit did not fell the beech, up to 8 hits. If the
            // tree still stands after 8, the check below reports it.
            if (!bmq.Felled && bmp < 8)
            {
                bma = new WaitForSeconds(0.3f);
                blz = 6;
                return true;
            }
            bmf.Add(bmn.Save());
            // The first hit passes if it either fells the beech or visibly shakes it (over 0.2°)
            // and it settles again.
            bool flag = bmo.Felled || (bmo.Shake > 0.2f && bmo.Calm);
            if (!bmo.Swung || bmo.HitAt < 0f || !flag || !bmq.Felled || !bmq.Log || bmq.Tilt < 60f)
            {
                bmd.Add($"Flametal-Axt an der Buche: erster Hieb Treffer {Sec(bmo.HitAt)}, schüttelt {bmo.Shake:0.00}° und kommt zur Ruhe {bmo.Calm}, " + $"nach {bmp} Hieben gefällt {bmq.Felled}, Stamm kippt {bmq.Tilt:0}°");
            }
            bme.Add($"Flametal-Axt: der erste Hieb schüttelt die Buche ({bmo.Shake:0.0}°, danach wieder still, Rest-Leben {bmo.Health:0}), " + $"nach {bmp} Hieben fällt sie, der Stamm kippt {bmq.Tilt:0}°");
            bmn = null;
            bmo = null;
            bmq = null;
            return ClearBeech();
        }

        private bool ClearBeech()
        {
            EmptyHands(player);
            Remove(bmk);
            RemoveDrops(stage, 70f);
            Destructible[] source2 = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None);
            Func<Destructible, bool> predicate2 = bmb.bel ?? (bmb.bel = bmb.ben);
            foreach (Destructible item2 in source2.Where(predicate2))
            {
                ZNetScene.instance.Destroy(item2.gameObject);
            }
            bma = new WaitForSeconds(0.6f);
            blz = 8;
            return true;
        }

        private bool NextOrchardChop()
        {
            // The orchard tree gets up to 6 hits and stops early once it is destroyed. Only the
            // first hit takes screenshots.
            if ((bool)bmm && bmy < 6)
            {
                bmq = new Chop();
                bma = DoChop(player, bmm, bmq, (bmy == 0) ? bmn : null, bmw, bmx);
                blz = 10;
                return true;
            }
            // Gathered after the last hit so that both the beech effects and the template effects
            // show up in a single world scan.
            List<TimedDestruction> list = UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None).Where(bmc.bep).ToList();
            bna = list.Select((TimedDestruction t) => Utils.GetPrefabName(t.gameObject)).Where(bmu.Contains).Distinct().ToList();
            TimedDestruction timedDestruction = list.FirstOrDefault(bmc.beq);
            // Records the first template effect found and its x scale, so the report shows whether
            // the effect was sized with the tree.
            bnb = (((bool)timedDestruction) ? $"{Utils.GetPrefabName(timedDestruction.gameObject)} (Größe ×{timedDestruction.transform.localScale.x:0.00})" : null);
            bma = new WaitForSeconds(0.6f);
            blz = 12;
            return true;
        }

        private bool FinishFelling()
        {
            EmptyHands(player);
            WorldTest.RemoveAll(player, "KM_AxeFlametal");
            Remove(bmm);
            RemoveDrops(stage, 70f);
            // Any failure message turns the whole felling test soft, but the measured lines and
            // screenshot files are always reported.
            if (bmd.Count == 0)
            {
                WorldTest.Ok("Bewegung, Fällen: " + string.Join("; ", bme) + " – " + string.Join(", ", bmf));
            }
            else
            {
                Soft("Bewegung, Fällen: " + string.Join(" | ", bmd) + " – gemessen: " + string.Join("; ", bme) + " – " + string.Join(", ", bmf));
            }
            // The player is reset last, after cleanup, so later tests start from a neutral state.
            Reset(player);
            bma = new WaitForSeconds(0.3f);
            blz = 13;
            return true;
        }

        bool IEnumerator.MoveNext()
        {
            return this.MoveNext();
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Glass sword test as a resumable step machine: first its visibility in the hand and on the
    /// ground, then breaking it against a wall mid-swing and checking hand, shards, pose and the
    /// follow-up fist attack.
    /// </summary>
    private sealed class eg : IEnumerator<object>, IEnumerator, IDisposable
    {
        private int state;

        private object current;

        public Player player;

        private dg scope;

        private VisEquipment visEquipment;

        private int handRenderers;

        private ItemDrop.ItemData sword;

        private Shots bladeShots;

        private int handPixels;

        private GameObject groundSword;

        private int groundPixels;

        private string bladeShotsSaved;

        private List<GameObject> walls;

        private Vector3 cameraPos;

        private Vector3 cameraTarget;

        private Shots breakShots;

        private Trace trace;

        private int shardsBefore;

        private bool attackStarted;

        private float attackStart;

        private float brokeAt;

        private float attackFirst;

        private float attackLast;

        private bool breakShotTaken;

        private float hitAt;

        private bool handEmpty;

        private int leftovers;

        private int stance;

        private int shards;

        private string stuck;

        private bool attackLeft;

        private bool fistStarted;

        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        public eg(int initialState)
        {
            state = initialState;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            scope = null;
            visEquipment = null;
            sword = null;
            bladeShots = null;
            groundSword = null;
            bladeShotsSaved = null;
            walls = null;
            breakShots = null;
            trace = null;
            stuck = null;
            state = -2;
        }

        private bool MoveNext()
        {
            switch (state)
            {
                case 0:
                    state = -1;
                    scope = new dg();
                    scope.player = player;
                    // Without the glass sword in this content set, the test only logs info and
                    // ends without failing.
                    if (WorldTestAnim.Shared("KM_SwordGlass") is null)
                    {
                        WorldTest.Info("Bewegung: kein Glasschwert in dieser Fassung");
                        return false;
                    }
                    current = MeleeGroup(scope.player, "SwordIron", new string[1] { "KM_SwordGlass" }, true, 22f, 22f);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    Reset(scope.player);
                    current = new WaitForSeconds(0.3f);
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    visEquipment = scope.player.m_visEquipment;
                    // Counts the hand renderers with the hand empty, so anything left on the joint
                    // after the break shows up as a surplus later.
                    handRenderers = visEquipment.m_rightHand.GetComponentsInChildren<Renderer>(includeInactive: true).Length;
                    sword = Give(scope.player, "KM_SwordGlass", 1, 1);
                    if (sword == null)
                    {
                        Soft("Bewegung, Glasschwert: nicht ins Gepäck bekommen");
                        return false;
                    }
                    scope.player.EquipItem(sword, false);
                    current = new WaitForSeconds(1f);
                    state = 3;
                    return true;
                case 3:
                    {
                        state = -1;
                        Vector3 position = visEquipment.m_rightHand.position;
                        bladeShots = new Shots("glasschwert_klinge");
                        // Pixels are counted from a camera 1.3 ahead, 0.5 right and 0.25 up of the
                        // hand, aimed just in front of it; 400 pixels or more counts as visible
                        // later.
                        handPixels = BladePixels(visEquipment.m_rightItemInstance, position + fwd * 1.3f + right * 0.5f + Vector3.up * 0.25f, position + fwd * 0.2f, 45f, bladeShots);
                        Vector3 position2 = stage + fwd * 3.4f - right * 1.6f;
                        // The ground copy is placed 0.4 above the terrain so it drops and settles
                        // instead of spawning inside the ground.
                        position2.y = ZoneSystem.instance.GetGroundHeight(position2) + 0.4f;
                        groundSword = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("KM_SwordGlass"), position2, Quaternion.Euler(0f, 30f, 0f));
                        WorldTestAnim.Spawned.Add(groundSword);
                        current = new WaitForSeconds(1.6f);
                        state = 4;
                        return true;
                    }
                case 4:
                    {
                        state = -1;
                        Vector3 position3 = groundSword.transform.position;
                        // A sword lying on the ground must stay under 400 pixels, which is the
                        // opposite of the hand check at line 561.
                        groundPixels = BladePixels(groundSword, position3 + Vector3.up * 1.1f + fwd * 0.5f, position3, 50f, bladeShots);
                        bladeShotsSaved = bladeShots.Save();
                        Remove(groundSword);
                        // With durability at 1, the first hit on the wall is expected to break the
                        // sword.
                        sword.m_durability = 1f;
                        Vector3 vector = scope.player.transform.position + fwd * 1.25f;
                        walls = new List<GameObject>();
                        // Two wall pieces at 0.8 and 2.6 height, 1.25 ahead of the player, so the
                        // swing hits wood whatever its arc.
                        float[] array = new float[2] { 0.8f, 2.6f };
                        GameObject wall;
                        WearNTear wearNTear;
                        foreach (float num in array)
                        {
                            wall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), vector + Vector3.up * num, Quaternion.LookRotation(fwd));
                            wearNTear = wall.GetComponent<WearNTear>();
                            if ((bool)wearNTear)
                            {
                                // Turned off so the unsupported walls don't wear themselves down
                                // before the sword hits them.
                                wearNTear.m_noSupportWear = false;
                            }
                            WorldTestAnim.Spawned.Add(wall);
                            walls.Add(wall);
                        }
                        current = new WaitForSeconds(0.5f);
                        state = 5;
                        return true;
                    }
                case 5:
                    {
                        state = -1;
                        Look(scope.player, fwd, 0f);
                        Vector3 position4 = scope.player.transform.position;
                        cameraPos = position4 - fwd * 0.3f + right * 2.8f + Vector3.up * 1.5f;
                        cameraTarget = position4 + fwd * 0.5f + Vector3.up * 1.15f;
                        breakShots = new Shots("glasschwert_bruch");
                        breakShots.Add(cameraPos, cameraTarget, 45f);
                        trace = new Trace(scope.player.m_animator);
                        // Crystal shard effects already in the world are counted first, so only
                        // shards from this break are counted.
                        shardsBefore = (from t in UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None)
                                        where (bool)t && t.name.StartsWith("fx_crystal_destruction", StringComparison.Ordinal)
                                        select t).Count();
                        // Extra stamina so the attack can't be refused for want of it.
                        scope.player.AddStamina(500f);
                        attackStarted = scope.player.StartAttack(null, false);
                        attackStart = Time.time;
                        brokeAt = -1f;
                        attackFirst = -1f;
                        attackLast = -1f;
                        breakShotTaken = false;
                        return WatchAttack();
                    }
                case 6:
                    state = -1;
                    return WatchAttack();
                case 7:
                    state = -1;
                    breakShots.Add(cameraPos, cameraTarget, 45f);
                    // The hit time is taken from the animation events "OnAttackTrigger" or "Hit"
                    // after the attack began; it stays negative when no event was seen.
                    hitAt = EventAt(scope.player, attackStart, new string[] { "OnAttackTrigger", "Hit" });
                    // The hand counts as empty only when both the item instance and its hash are
                    // cleared, so a late respawn of the model would fail this check.
                    handEmpty = !(bool)visEquipment.m_rightItemInstance && visEquipment.m_currentRightItemHash == 0;
                    leftovers = visEquipment.m_rightHand.GetComponentsInChildren<Renderer>(includeInactive: true).Length - handRenderers;
                    stance = scope.player.m_animator.GetInteger("statei");
                    shards = (from t in UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None)
                              where (bool)t && t.name.StartsWith("fx_crystal_destruction", StringComparison.Ordinal)
                              select t).Count() - shardsBefore;
                    stuck = trace.Stuck();
                    attackLeft = !scope.player.InAttack();
                    // Waits up to 1.5 s for the condition in the closure before the fist attack is
                    // tried.
                    current = Until(scope.bfj, 1.5f);
                    state = 8;
                    return true;
                case 8:
                    state = -1;
                    scope.player.AddStamina(500f);
                    fistStarted = scope.player.StartAttack(null, false);
                    current = new WaitForSeconds(1.2f);
                    state = 9;
                    return true;
                case 9:
                    {
                        state = -1;
                        string breakShotsSaved = breakShots.Save();
                        foreach (GameObject item in walls)
                        {
                            WorldTestAnim.Remove(item);
                        }
                        EmptyHands(scope.player);
                        WorldTest.RemoveAll(scope.player, "KM_SwordGlass");
                        // The break may be noticed at most 0.05 s before the hit event, since
                        // inventory polling and event times are sampled on different frames.
                        // Stance 0 stands for the unarmed pose in this check.
                        if (handPixels >= 400 && groundPixels < 400 && attackStarted && brokeAt >= 0f && hitAt >= 0f && brokeAt >= hitAt - 0.05f && handEmpty && leftovers == 0 && attackLeft && stuck.Length == 0 && stance == 0 && shards >= 1 && fistStarted && trace.TPose < 0.05f)
                        {
                            WorldTest.Ok($"{P}, Glasschwert: die durchsichtige Klinge zeichnet sich in der Hand ({handPixels} Bildpunkte nur von ihr) und am Boden " + $"({groundPixels}); im Schlag gegen eine Holzwand bricht es {Sec(brokeAt)} nach Schlagbeginn (Treffer bei {Sec(hitAt)}) – Hand " + $"sofort leer, kein Rest am Gelenk, {shards}× Scherben, der Schlag läuft zu Ende, Haltung danach unbewaffnet, " + $"nichts hängt, der nächste Hieb mit der Faust startet – {bladeShotsSaved}, {breakShotsSaved}");
                        }
                        else
                        {
                            Soft($"{P}, Glasschwert: Klinge in der Hand {handPixels} Bildpunkte, am Boden {groundPixels}; Schlag gestartet {attackStarted}, Treffer {Sec(hitAt)}, " + $"Bruch {Sec(brokeAt)}, Hand leer {handEmpty}, Reste am Gelenk {leftovers}, Scherben {shards}, Angriff verlassen {attackLeft}, " + $"hängt '{stuck}', Haltung {stance}, Faustschlag startet {fistStarted}, T-Haltung {trace.TPose:0.00} s – {bladeShotsSaved}, {breakShotsSaved}");
                        }
                        current = new WaitForSeconds(0.3f);
                        state = 10;
                        return true;
                    }
                case 10:
                    state = -1;
                    return false;
                default:
                    return false;
            }
        }

        private bool WatchAttack()
        {
            // Polled every frame for up to 4 s. The attack counts as over once InAttack has been
            // false for more than 0.4 s after it was first seen.
            if (attackStarted && Time.time - attackStart < 4f)
            {
                trace.Sample();
                float elapsed = Time.time - attackStart;
                if (scope.player.InAttack())
                {
                    if (attackFirst < 0f)
                    {
                        attackFirst = elapsed;
                    }
                    attackLast = elapsed;
                }
                else if (attackFirst >= 0f && elapsed - attackLast > 0.4f)
                {
                    return SettleAttack();
                }
                // The break is timed as the first frame the sword leaves the inventory.
                if (brokeAt < 0f && !scope.player.GetInventory().ContainsItem(sword))
                {
                    brokeAt = elapsed;
                }
                // The break screenshot is taken once, more than 0.05 s after the break, so the
                // shards are already on screen.
                if (brokeAt >= 0f && !breakShotTaken && elapsed - brokeAt > 0.05f)
                {
                    breakShotTaken = true;
                    breakShots.Add(cameraPos, cameraTarget, 45f);
                }
                current = null;
                state = 6;
                return true;
            }
            return SettleAttack();
        }

        private bool SettleAttack()
        {
            // Samples the animator for another 0.6 s so any pose left hanging after the attack is
            // recorded in the trace.
            current = Sample(trace, 0.6f, null);
            state = 7;
            return true;
        }

        bool IEnumerator.MoveNext()
        {
            return MoveNext();
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
    }

    private sealed partial class er : IEnumerator<object>, IEnumerator, IDisposable
    {
        private int btd;

        private object bte;

        public Player player;

        private ci btf;

        private cj btg;

        private ck bth;

        private double bti;

        private Vector3 btj;

        private Quaternion btk;

        private Vector3 btl;

        private SEMan btm;

        private List<string> btn;

        private List<string> bto;

        private AnimatorCullingMode btp;

        private string btq;

        private Transform btr;

        private Quaternion bts;

        private string btt;

        private ItemDrop.ItemData btu;

        private string btv;

        private string btw;

        private string btx;

        private bool bty;

        private bool btz;

        private Shots bua;

        private float bub;

        private float buc;

        private bool bud;

        private float bue;

        private bool buf;

        [DebuggerHidden]
        public er(int initialState)
        {
            btd = initialState;
        }
    }
}
