/*
 * Runs in-game animation checks for mod weapons, tools, fishing rods and food against vanilla
 * reference items. Each coroutine first runs a reference item through a measuring helper (DoDraw,
 * DoBlock, DoPlace, Reel or DoEat), which fills a result object. It then runs each mod item
 * through the same helper and checks the measurements against that reference. A pass goes to
 * WorldTest.Ok and a mismatch goes to Soft as a list of problems. If the reference itself cannot
 * be measured, the comparison for that group is skipped. The helpers reset and reuse the one
 * player, so each run must be yielded to completion before the next starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Elvatec.Dev
{
    internal static partial class WorldTestAnim
    {
        // === Weapons ================================================

        private static System.Collections.IEnumerator Weapons(Player player)
        {
            // Clubs.
            yield return MeleeGroup(player, "Club", new[] { "KM_AppleCudgel", "KM_CooksLadle" },
                false, 22f, 22f);

            // Spears.
            yield return MeleeGroup(player, "SpearWolfFang", new[] { "KM_SloeSpear" },
                true, 22f, 2f);
            yield return MeleeGroup(player, "SpearChitin", new[] { "KM_Gleipnir" },
                true, 2f, 2f);

            // Bows.
            var bow = new BowShot();
            // The vanilla bow is drawn without a Shots collector, so it takes no pictures. Its
            // BowShot is the reference that every mod bow below is compared with.
            yield return DoDraw(player, "BowFineWood", "ArrowWood", bow, null, -4f);
            // This runs after every draw, before the next bow is drawn.
            RemoveDrops(stage, 70f);
            // The mod bows are only compared when the reference was both obtained and fired.
            // Otherwise a single soft warning reports the reference's maximum draw and its fired
            // flag.
            if (!bow.Got || !bow.Fired)
            {
                Soft($"{P}: Vorlage BowFineWood ließ sich nicht spannen und lösen " +
                    $"(Zug {bow.MaxDraw:P0}, Schuss {bow.Fired})");
            }
            else
            {
                WorldTest.Info($"{P}, Vorlage BowFineWood: {bow.Hold.Text}; {bow.Text}");
                foreach (var id in new[] { "KM_CherryBow", "KM_GusirsBow" })
                {
                    var mine = new BowShot();
                    // The collector is named after the item. Its Save result is stored in
                    // mine.File and appears in both the Ok and the Soft message.
                    var shots = new Shots(FileOf(id));
                    yield return DoDraw(player, id, "ArrowWood", mine, shots, -4f);
                    mine.File = shots.Save();
                    RemoveDrops(stage, 70f);
                    var problems = new List<string>();
                    // CompareDraw only appends problem strings, so an empty list after the call
                    // means the bow matched the reference.
                    CompareDraw(mine, bow, problems, true);
                    if (problems.Count == 0)
                    {
                        WorldTest.Ok(
                            $"{P}, {Label(id)} (wie BowFineWood): {mine.Hold.Text}; {mine.Text} " +
                            $"(Vorlage voll nach {Sec(bow.FullAfter)}, {bow.ArrowSpeed:0} m/s); " +
                            "Zustände erreicht und verlassen, nichts hängt – " + mine.File);
                    }
                    else
                    {
                        Soft($"{P}, {Label(id)} (wie BowFineWood): " +
                            string.Join("; ", problems) + $" – gemessen: {mine.Hold.Text}; {mine.Text}" +
                            " – " + mine.File);
                    }
                }
            }

            // Shields.
            var guard = new Guard();
            // The reference shield does record pictures, under a fixed name, unlike the reference
            // bow.
            yield return DoBlock(player, "ShieldSilver", guard, "vorlage_shieldsilver");
            // Both Got and Blocking must hold on the reference. Otherwise there is nothing
            // meaningful to compare the mod shields with.
            if (!guard.Got || !guard.Blocking)
            {
                Soft($"{P}: Vorlage ShieldSilver blockt im Test nicht " +
                    $"({guard.Got}/{guard.Blocking})");
            }
            else
            {
                foreach (var id in new[] { "KM_RowanWard", "KM_Svalinn" })
                {
                    var mine = new Guard();
                    yield return DoBlock(player, id, mine, FileOf(id));
                    var problems = new List<string>();
                    // A missing item becomes the only problem, because none of the other fields
                    // were measured.
                    if (!mine.Got)
                    {
                        problems.Add("Item fehlt");
                    }
                    else
                    {
                        CompareHold(mine.Hold, guard.Hold, problems, true);
                        // Blocking and Param are checked separately, so the report shows which of
                        // the two failed.
                        if (!mine.Blocking || !mine.Param)
                        {
                            problems.Add($"blockt {mine.Blocking}, Animator 'blocking' {mine.Param}");
                        }
                        // Clips are compared as sets, ignoring order and repeats: for example,
                        // A/B/A equals B/A, but A/B does not equal A.
                        if (!new HashSet<string>(mine.Clips).SetEquals(guard.Clips))
                        {
                            problems.Add("Klips " + string.Join("/", mine.Clips) +
                                " statt " + string.Join("/", guard.Clips));
                        }
                        // The shield must return to its starting pose, with no stuck state and at
                        // most 0.05 s spent in a T-pose. Any one failure adds a single combined
                        // problem.
                        if (!mine.Back || mine.Stuck.Length > 0 || mine.TPose > 0.05f)
                        {
                            problems.Add($"zurück in der Ausgangshaltung {mine.Back}, " +
                                $"hängt '{mine.Stuck}', T-Haltung {mine.TPose:0.00} s");
                        }
                    }
                    if (problems.Count == 0)
                    {
                        WorldTest.Ok($"{P}, {Label(id)} (wie ShieldSilver): {mine.Hold.Text}; " +
                            "Blocken setzt 'blocking', Klips " + string.Join("/", mine.Clips) +
                            ", danach wieder die Ausgangshaltung – " + mine.File);
                    }
                    else
                    {
                        Soft($"{P}, {Label(id)} (wie ShieldSilver): {string.Join("; ", problems)}" +
                            " – " + mine.File);
                    }
                }
            }
        }

        /// <summary>
        /// How many pixels of a frame change when the largest mesh keeps only its first material; -1 if it has
        /// fewer than two.
        /// </summary>
        private static int BladePixels(GameObject root, Vector3 camPos, Vector3 camAt, float fov, Shots shots)
        {
            // Picks the MeshRenderer whose MeshFilter has the most vertices, ignoring renderers
            // without a mesh. A null root gives null.
            var blade = root ? root.GetComponentsInChildren<MeshRenderer>()
                .Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null)
                .OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount)
                .FirstOrDefault() : null;
            // A blade with one material would render the same either way, so -1 marks that nothing
            // was measured.
            if (blade == null || blade.sharedMaterials.Length < 2)
            {
                return -1;
            }
            var allMaterials = blade.sharedMaterials;
            var withAll = Frame(camPos, camAt, fov);
            // The second frame is taken with only the first material. The full array is restored
            // before comparing, so the object ends as it started.
            blade.sharedMaterials = new[] { allMaterials[0] };
            var single = Frame(camPos, camAt, fov);
            blade.sharedMaterials = allMaterials;
            var pixels = Differing(withAll, single);
            // Both frames are destroyed once the differing pixel count is known.
            UnityEngine.Object.Destroy(withAll);
            UnityEngine.Object.Destroy(single);
            // The camera setup is recorded only when a collector was passed.
            shots?.Add(camPos, camAt, fov);
            return pixels;
        }

        // === Tools ==================================================

        /// <summary>
        /// Places a piece with the tool held, by calling PlacePiece directly, and records the motion.
        /// </summary>
        private static IEnumerator DoPlace(Player player, string toolId, Piece piece,
            Planting p, string photo)
        {
            Reset(player);
            yield return new WaitForSeconds(0.3f);
            var tool = Give(player, toolId);
            // A missing tool or piece ends the run early, leaving the Planting at its defaults,
            // such as Placed false and no clips.
            if (tool == null || piece == null)
            {
                yield break;
            }
            player.EquipItem(tool, false);
            yield return new WaitForSeconds(0.9f);
            // The held-item check runs after the 0.9 s wait, so it sees the finished equip.
            p.Hold = Held(player, tool);

            var at = player.transform.position;
            // The camera sits ahead of and to the right of the player, looking at chest height.
            // fwd and right are class-level directions shared with the other tests.
            var camPos = at + fwd * 2.7f + right * 1.3f + Vector3.up * 1.45f;
            var camAt = at + Vector3.up * 1.05f;
            var shots = photo == null ? null : new Shots(photo);
            shots?.Add(camPos, camAt, 45f);
            var spot = at + fwd * 1.7f;
            // The target spot is 1.7 m ahead, dropped onto the ground height so the piece is
            // placed on the terrain.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            var trace = new Trace(player.m_animator);
            // The start time is taken just before PlacePiece, so Triggers reports only what the
            // placement fired.
            float since = Time.time;
            player.PlacePiece(piece, spot, Quaternion.identity, true, false);
            int shot = 0;
            // Along with the picture before placement, two more are taken once sampling passes 0.2
            // s and 0.45 s. The shot counter makes each one happen only once. The callback returns
            // false every time.
            yield return Sample(trace, 1.6f, t =>
            {
                if ((shots != null && ((shot == 0 && t > 0.2f) || (shot == 1 && t > 0.45f))))
                {
                    shots.Add(camPos, camAt, 45f);
                    shot++;
                }

                return false;
            });
            // Repeated triggers are collapsed and joined with '+', so a single swing gives one
            // name, such as swing_hammer.
            p.Trigger = string.Join("+", Triggers(player, since).Distinct());
            p.Clips = trace.NewClips;
            p.Back = trace.Back;
            p.Stuck = trace.Stuck();

            // The placed piece is removed again.
            var made = new List<Piece>();
            // Pieces within 1 m whose prefab name matches the placed piece are destroyed. Placed
            // becomes true only if at least one was found.
            Piece.GetAllPiecesInRadius(spot, 1f, made);
            foreach (var built in made.Where(o => o != null && Utils.GetPrefabName(o.gameObject) == piece.name))
            {
                p.Placed = true;
                ZNetScene.instance.Destroy(built.gameObject);
            }
            if (shots != null)
            {
                p.File = shots.Save();
            }
            // The hands are emptied and the tool removed so that the next DoPlace starts from an
            // empty inventory slot.
            EmptyHands(player);
            WorldTest.RemoveAll(player, toolId);
            yield return new WaitForSeconds(0.2f);
        }

        /// <summary>The seed pouch lays the sapling like the hammer builds.</summary>
        private static IEnumerator SeedPouch(Player player)
        {
            // The three pieces are wood_floor from the hammer table, the first piece of the pouch
            // table, and the first cultivator piece that has a Plant component.
            var build = WorldTest.TablePieces("Hammer").FirstOrDefault(p => p != null && p.name == "wood_floor");
            var sapling = WorldTest.TablePieces("KM_SeedPouch").FirstOrDefault();
            var crop = WorldTest.TablePieces("Cultivator").FirstOrDefault(p => p != null && p.GetComponent<Plant>() != null);
            var hammer = new Planting();
            // The hammer and cultivator runs pass a null photo. They only supply clips and
            // triggers for comparison.
            yield return DoPlace(player, "Hammer", build, hammer, null);

            // What the pouch must not share with the cultivator.
            var hoe = new Planting();
            yield return DoPlace(player, "Cultivator", crop, hoe, null);
            var pouch = new Planting();
            yield return DoPlace(player, "KM_SeedPouch", sapling, pouch, "saatbeutel");

            // Away in the hip, nothing left behind.
            Reset(player);
            var item = Give(player, "KM_SeedPouch");
            // These defaults make the final check fail if the pouch cannot be given: hip false,
            // backLeft true and put empty.
            bool hip = false, backLeft = true;
            string put = string.Empty;
            if (item != null)
            {
                player.EquipItem(item, false);
                yield return new WaitForSeconds(0.8f);
                float since = Time.time;
                var trace = new Trace(player.m_animator);
                // Hiding the hand items should move the pouch to the hidden right slot. hip needs
                // both that and no visible right-hand instance.
                player.HideHandItems();
                yield return Sample(trace, 1.4f);
                var vis = player.m_visEquipment;
                hip = player.m_hiddenRightItem == item && vis.m_rightItemInstance == null;
                // Unity's object-to-bool conversion makes this true if either back slot holds an
                // instance.
                backLeft = vis.m_rightBackItemInstance || vis.m_leftBackItemInstance;
                // A stuck state is appended to put. Any stuck state therefore also makes put
                // differ from equip_hip.
                put = string.Join("+", Triggers(player, since).Distinct()) +
                    (trace.Stuck().Length > 0 ? " (hängt: " + trace.Stuck() + ")" : string.Empty);
                EmptyHands(player);
                WorldTest.RemoveAll(player, "KM_SeedPouch");
            }
            // The non-empty check matters because two empty clip sets would compare as equal.
            bool same = new HashSet<string>(pouch.Clips).SetEquals(hammer.Clips) &&
                pouch.Clips.Count > 0;
            // own fails only if the pouch plays exactly the cultivator's clip set.
            bool own = !new HashSet<string>(pouch.Clips).SetEquals(hoe.Clips);
            // The pouch passes only if every check holds: placed; held in the right hand in stance
            // 1 within 0.08 m; trigger exactly swing_hammer; same clips as the hammer but not the
            // cultivator; back in its pose with nothing stuck; hidden at the hip with nothing on
            // the back; put exactly equip_hip.
            if (pouch.Placed && pouch.Hold.InHand && !pouch.Hold.Left && pouch.Hold.Stance == 1 &&
                pouch.Hold.Gap <= 0.08f && pouch.Trigger == "swing_hammer" && same && own &&
                pouch.Back && pouch.Stuck.Length == 0 && hip && !backLeft && put == "equip_hip")
            {
                WorldTest.Ok($"{P}, Saatbeutel: {pouch.Hold.Text}; Pflanzen löst '{pouch.Trigger}' aus " +
                    "und spielt " + String.Join("/", pouch.Clips) + " – dieselben Klips wie der Hammer " +
                    "beim Bauen, nicht die des Kultivators (" + String.Join("/", hoe.Clips) +
                    "); danach wieder die Ausgangshaltung, nichts hängt; Wegstecken spielt " +
                    $"'{put}', nichts am Rücken – " + pouch.File);
            }
            else
            {
                Soft($"{P}, Saatbeutel: gesetzt {pouch.Placed}, {pouch.Hold.Text} " +
                    $"(in der Hand {pouch.Hold.InHand}, Abstand {pouch.Hold.Gap:0.00} m), " +
                    $"Auslöser '{pouch.Trigger}', Klips " + String.Join("/", pouch.Clips) +
                    " (Hammer " + String.Join("/", hammer.Clips) + ", " +
                    $"Kultivator {String.Join("/", hoe.Clips)}), " +
                    $"zurück {pouch.Back}, hängt '{pouch.Stuck}', weggesteckt {hip}, " +
                    $"am Rücken {backLeft}, Hüft-Auslöser '{put}' – {pouch.File}");
            }
        }

        // === Fishing ================================================

        // The float this player has thrown.
        private static FishingFloat FloatOf(Player player) =>
            FishingFloat.GetAllInstances()
                .FirstOrDefault(f => f != null && f.m_nview != null && f.m_nview.IsValid() &&
                    f.GetOwner() == player);

        // Njord's rod against the vanilla one.
        private static IEnumerator Rod(Player player)
        {
            var vanilla = new Cast();
            // The vanilla rod is reeled first and the mod rod second. Each writes its own Cast and
            // picture file.
            yield return Reel(player, vanilla, "vorlage_fishingrod", "FishingRod");
            var njord = new Cast();
            yield return Reel(player, njord, "njords_angel", "KM_NjordsRod");
            // Without a vanilla cast and float there is no reference. Both results are reported
            // and the coroutine ends.
            if (!vanilla.Draw.Fired || !vanilla.Float)
            {
                Soft($"{P}, Njords Angel: die Vanilla-Angel ließ sich im Test nicht auswerfen " +
                    $"(Zug {vanilla.Draw.MaxDraw:P0}, Wurf {vanilla.Draw.Fired}, " +
                    $"Schwimmer {vanilla.Float}) – kein Vergleich möglich; Njords Angel: " +
                    $"Wurf {njord.Draw.Fired}, Schwimmer {njord.Float}");
                yield break;
            }
            var problems = new List<string>();
            CompareDraw(njord.Draw, vanilla.Draw, problems, true);
            // The float must exist and carry exactly the prefab name KM_NjordFloat.
            if (!njord.Float || njord.FloatName != "KM_NjordFloat")
            {
                problems.Add($"Schwimmer '{njord.FloatName}' statt KM_NjordFloat");
            }
            // The line must be visible, end within 0.3 m of the rod tip, and end within 0.6 m of
            // the float.
            if (!njord.Line || njord.LineRodGap > 0.3f || njord.LineFloatGap > 0.6f)
            {
                problems.Add($"Schnur sichtbar {njord.Line}, endet {njord.LineRodGap:0.00} m " +
                    $"neben der Rutenspitze und {njord.LineFloatGap:0.00} m neben dem Schwimmer");
            }
            // Reeling must use 'blocking' and reach at least 0.05 m/s and 90% of the vanilla rate.
            // For example, vanilla at 0.50 needs 0.45 or more. It must also play the same clip
            // set.
            if (!njord.ReelParam || njord.ReelRate < 0.05f || njord.ReelRate < vanilla.ReelRate * 0.9f ||
                !new HashSet<string>(njord.ReelClips).SetEquals(vanilla.ReelClips))
            {
                problems.Add($"Einholen: 'blocking' {njord.ReelParam}, {njord.ReelRate:0.00} m/s " +
                    $"(Vanilla {vanilla.ReelRate:0.00}), Klips " + String.Join("/", njord.ReelClips) +
                    " statt " + String.Join("/", vanilla.ReelClips));
            }
            // After reeling, the float must be gone and the bait returned, with nothing stuck.
            if (!njord.Gone || !njord.Returned || njord.Stuck.Length > 0)
            {
                problems.Add($"nach dem Einholen: Schwimmer fort {njord.Gone}, " +
                    $"Köder zurück {njord.Returned}, hängt '{njord.Stuck}'");
            }
            if (problems.Count == 0)
            {
                WorldTest.Ok($"{P}, Njords Angel (wie FishingRod): {njord.Draw.Hold.Text}; " +
                    $"{njord.Draw.Text}; Schwimmer {njord.FloatName} landet " +
                    $"{njord.Distance:0.0} m weit (Vanilla {vanilla.Distance:0.0} m), " +
                    $"die Schnur läuft von der Rutenspitze zum Schwimmer " +
                    $"(Lücken {njord.LineRodGap:0.00}/{njord.LineFloatGap:0.00} m); Einholen mit " +
                    $"'blocking' {njord.ReelRate:0.00} m/s (Vanilla {vanilla.ReelRate:0.00}), " +
                    $"Klips {String.Join("/", njord.ReelClips)}; am Ende Schwimmer fort, Köder " +
                    $"zurück, nichts hängt – {njord.File}, {vanilla.File}");
            }
            else
            {
                Soft($"{P}, Njords Angel: {String.Join("; ", problems)} – gemessen: " +
                    $"{njord.Draw.Text}; Schwimmer {njord.FloatName} {njord.Distance:0.0} m; " +
                    $"Vanilla: {vanilla.Draw.Text}; Schwimmer {vanilla.FloatName} " +
                    $"{vanilla.Distance:0.0} m – {njord.File}, {vanilla.File}");
            }
        }

        // === Eating and drinking ====================================

        /// <summary>Consumes an item from the menu and watches one food or drink.</summary>
        private static IEnumerator DoEat(Player player, string id, Bite b, string photo)
        {
            // The id is stored before anything can fail, so a missing item still reports under its
            // name.
            b.Id = id;
            Reset(player);
            // Food and status effects are cleared so that earlier test meals cannot block
            // CanConsumeItem or carry over.
            player.ClearFood();
            player.GetSEMan().RemoveAllStatusEffects(true);
            yield return new WaitForSeconds(0.4f);
            var item = Give(player, id, 1, 1);
            if (item == null)
            {
                yield break;
            }
            b.Drink = item.m_shared.m_isDrink;
            b.AnimTime = item.m_shared.m_foodEatAnimTime;
            // Allowed is recorded before use. BiteProblem rejects the item when this is false.
            b.Allowed = player.CanConsumeItem(item, false);

            var vis = player.m_visEquipment;
            // The stable hash is compared with the right-hand hash, so only this item's visual
            // counts as shown.
            int hash = id.GetStableHashCode();
            var at = player.transform.position;
            var camPos = at + fwd * 1.9f + right * 0.7f + Vector3.up * 1.6f;
            var camAt = at + Vector3.up * 1.42f;
            var shots = photo == null ? null : new Shots(photo);
            var trace = new Trace(player.m_animator);
            float since = Time.time;
            player.UseItem(player.GetInventory(), item, true);
            float shownAt = -1f;
            int shot = 0;
            // Sampling lasts the item's eat time plus 0.9 s, but never less than 1.9 s. For
            // example, 1.5 s gives 2.4 s, and 0.8 s gives 1.9 s.
            yield return Sample(trace, Mathf.Max(1.9f, b.AnimTime + 0.9f), t =>
            {
                var instance = vis.m_currentRightItemHash == hash ? vis.m_rightItemInstance : null;
                if (instance != null)
                {
                    // The first frame with the item in hand fixes shownAt and records the parent
                    // joint, or '-' if there is none.
                    if (shownAt < 0f)
                    {
                        shownAt = t;
                        b.Shown = true;
                        b.Joint = instance.transform.parent ? instance.transform.parent.name : "-";
                    }
                    if (MeshBounds(instance, out var bounds))
                    {
                        // Gap keeps the largest distance seen from the hand to the mesh bounds,
                        // which is 0 while the hand is inside them. Reach keeps the largest bounds
                        // extent.
                        b.Gap = Mathf.Max(b.Gap, Mathf.Sqrt(bounds.SqrDistance(vis.m_rightHand.position)));
                        b.Reach = Mathf.Max(b.Reach, Largest(bounds.size));
                    }
                }
                else if (shownAt >= 0f && b.ShownFor < 0f)
                {
                    b.ShownFor = t - shownAt;
                }
                // Pictures are taken past 0.3 s, 0.65 s and 1 s. The && clauses bind before ||, so
                // each stage fires once in order.
                if (shots != null && (shot == 0 && t > 0.3f || shot == 1 && t > 0.65f || shot == 2 && t > 1f))
                {
                    shots.Add(camPos, camAt, 38f);
                    shot++;
                }
                return false;
            });
            // The item counts as eaten when the inventory no longer contains it.
            b.Ate = !player.GetInventory().ContainsItem(item);
            b.Trigger = string.Join("+", Triggers(player, since).Distinct());
            b.Clips = trace.NewClips;
            b.Back = trace.Back;
            b.Stuck = trace.Stuck();
            b.TPose = trace.TPose;
            // Gone requires both that the right-hand hash is cleared and that no instance remains.
            b.Gone = vis.m_currentRightItemHash == 0 && vis.m_rightItemInstance == null;
            if (shots != null)
            {
                b.File = shots.Save();
            }
            WorldTest.RemoveAll(player, id);
        }

        /// <summary>
        /// Returns null when the bite matches the reference, otherwise a '; '-joined list. An item
        /// that could not be consumed returns that reason alone.
        /// </summary>
        private static string BiteProblem(Bite mine, Bite reference)
        {
            if (!mine.Allowed || !mine.Ate)
            {
                return $"ließ sich nicht verzehren (erlaubt {mine.Allowed}, weg {mine.Ate})";
            }
            var problems = new List<string>();
            if (mine.Trigger != reference.Trigger)
            {
                problems.Add($"Auslöser '{mine.Trigger}' statt '{reference.Trigger}'");
            }
            if (!new HashSet<string>(mine.Clips).SetEquals(reference.Clips))
            {
                problems.Add("Klips " + string.Join("/", mine.Clips) +
                    " statt " + string.Join("/", reference.Clips));
            }
            if (!mine.Shown)
            {
                problems.Add("nichts in der Hand");
            }
            else
            {
                // The item may float at most 0.12 m from the hand and be at most 0.6 m in size.
                if (mine.Gap > 0.12f)
                {
                    problems.Add($"schwebt {mine.Gap:0.00} m neben der Hand");
                }
                if (mine.Reach > 0.6f)
                {
                    problems.Add($"{mine.Reach:0.00} m groß");
                }
                // The time in hand must be within 0.35 s of the item's own eat time. For example,
                // 1.0 s passes with 1.3 s and fails with 1.4 s. A negative value means the item
                // never left the hand.
                if (mine.ShownFor < 0f || Mathf.Abs(mine.ShownFor - mine.AnimTime) > 0.35f)
                {
                    problems.Add($"{Sec(mine.ShownFor)} in der Hand statt {mine.AnimTime:0.0} s");
                }
            }
            if (!mine.Gone)
            {
                problems.Add("bleibt in der Hand");
            }
            if (!mine.Back || mine.Stuck.Length > 0 || mine.TPose > 0.05f)
            {
                problems.Add($"zurück {mine.Back}, hängt '{mine.Stuck}', T-Haltung {mine.TPose:0.00} s");
            }
            return problems.Count == 0 ? null : string.Join("; ", problems);
        }

        private static IEnumerator Eating(Player player)
        {
            // The vanilla references, two foods and a drink.
            var references = new List<Bite>();
            // Index 0 (Raspberry) is the food reference and index 2 (MeadTasty) the drink
            // reference. CookedMeat appears only in the info line.
            foreach (var vanilla in new[] { "Raspberry", "CookedMeat", "MeadTasty" })
            {
                var bite = new Bite();
                yield return DoEat(player, vanilla, bite, "vorlage_" + vanilla.ToLowerInvariant());
                references.Add(bite);
            }
            var food = references[0];
            // Only the raspberry and the mead have to be consumable, since only they are used as
            // references.
            if (!food.Ate || !references[2].Ate)
            {
                Soft($"{P}, Essen: Vanilla-Himbeere oder -Met ließ sich im Test nicht verzehren " +
                    $"({food.Ate}/{references[2].Ate})");
                yield break;
            }
            WorldTest.Info($"{P}, Essen in Vanilla: " + string.Join("; ", references.Select(r =>
                r.Id + " (" + (r.Drink ? "Getränk" : "Speise") + ") Auslöser '" + r.Trigger +
                "', Klips " + string.Join("/", r.Clips) + ", " + Sec(r.ShownFor) +
                " in der Hand " + $"({r.Joint}, Abstand {r.Gap:0.00} m, Größe {r.Reach:0.00} m)")));

            var samples = new List<string>
            {
                "KM_RoastFowl", "KM_Bacon", "KM_CrabApple", "KM_TruffleSoup",
                "KM_HoneyBog", "KM_MeadPorter", "KM_Svagdricka", "KM_YarrowTea",
            };
            // FoodOutliers entries not already listed are appended after the fixed samples, so no
            // item runs twice.
            samples.AddRange(FoodOutliers.Where(o => !samples.Contains(o)));
            var good = new List<string>();
            var bad = new List<string>();
            foreach (var sample in samples)
            {
                // An item without shared data is reported as missing and not eaten.
                if (Shared(sample) == null)
                {
                    bad.Add(sample + ": Item fehlt");
                    continue;
                }
                var bite = new Bite();
                yield return DoEat(player, sample, bite, "essen_" + FileOf(sample));
                // Drinks are measured against the mead and everything else against the raspberry.
                var reference = bite.Drink ? references[2] : food;
                var problem = BiteProblem(bite, reference);
                if (problem == null)
                {
                    good.Add(sample + " (" + (bite.Drink ? "Getränk" : "Speise") + ", " +
                        Sec(bite.ShownFor) + " in der Hand, " + $"{bite.Reach:0.00} m)");
                }
                else
                {
                    bad.Add(sample + ": " + problem + " – " + bite.File);
                }
            }
            // Food and effects from the last sample are cleared before the report.
            player.ClearFood();
            player.GetSEMan().RemoveAllStatusEffects(true);
            if (bad.Count == 0)
            {
                WorldTest.Ok($"{P}, Essen und Trinken: {good.Count} Mod-Items verzehrt – Auslöser " +
                    $"'{food.Trigger}' und Klips {string.Join("/", food.Clips)} wie in Vanilla (das " +
                    "Spiel hat für Speisen und Getränke dieselbe Bewegung; 'Trinken' ändert nur den " +
                    "Text), das Item liegt dabei in der rechten Hand und verschwindet danach, nichts " +
                    "hängt: " + string.Join(", ", good) + " – Bilder anim_essen_*.png");
            }
            else
            {
                Soft($"{P}, Essen und Trinken: " + string.Join(" | ", bad) + "; " +
                    $"in Ordnung: " + string.Join(", ", good));
            }
        }
    }
}
