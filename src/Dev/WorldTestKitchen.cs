/*
 * Runs in-world checks on the kitchen content as one Unity coroutine. Run calls the registration
 * checks on the decoration pieces and the mead check inline, and yields into the other checks so
 * frames or seconds can pass between spawning objects and reading results. The world checks place
 * pieces, trees, a trader and a fish at offsets from the player, measure them, then destroy them
 * again. Every outcome is reported through WorldTest.Ok, Fail or Info, so a failing check logs and
 * the run continues.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Dev
{
    // In-world checks for the kitchen content: the decoration pieces and the comfort they give,
    // the comfort meads, the Fellir axe and Njord's rod.
    internal static class WorldTestKitchen
    {
        /// <summary>
        /// The synchronous checks finish before the next step starts. Each yield return of a nested
        /// IEnumerator makes the coroutine run that check to its end before moving on, so the order
        /// below is also the order of the log lines.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player)
        {
            CheckDecorPieces();
            yield return CheckComfort(player);
            CheckComfortMead(player);
            yield return CheckFellir(player);
            yield return CheckRod(player);
            yield return DecorPhoto(player);
        }

        // Every decoration piece: on the hammer's table, enabled, with its comfort and group and
        // the right usage flags, ceiling-only when hanging and kept off the floor otherwise,
        // a km_model child and exactly one solid collider.
        private static void CheckDecorPieces()
        {
            // CheckPiece reports a missing or misregistered piece itself, so the loop only
            // inspects in detail the pieces actually found in the hammer's table list.
            var pieces = WorldTest.TablePieces("Hammer");
            foreach (var def in Content.Decor.Defs)
            {
                WorldTest.CheckPiece(pieces, def.Id, "Hammer");
                // Prefab names are matched against def.Id; a def with no matching piece has
                // already been reported above and is skipped.
                var piece = pieces.FirstOrDefault(p => p.name == def.Id);
                if (!piece) continue;
                // Inactive children are included and trigger colliders are dropped, so only solid
                // colliders count toward the required total of one.
                var colliders = piece.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToList();
                var problems = new List<string>();
                if (piece.m_comfort != def.Comfort || piece.m_comfortGroup != def.Group)
                    problems.Add(string.Format("Komfort {0}/{1}", piece.m_comfort, (int)piece.m_comfortGroup));
                if (!piece.m_enabled) problems.Add("deaktiviert");
                // The piece must carry the Building usage flag and must not carry the Hoe flag;
                // any other combination is logged with the raw flag value.
                if ((piece.m_usage & Piece.UsageTagFlags.Building) == 0 || (piece.m_usage & Piece.UsageTagFlags.Hoe) != 0)
                    problems.Add(string.Format("Reiter {0}", piece.m_usage));
                // Hanging and floor rules mirror each other. A hanging def needs m_inCeilingOnly
                // true and m_notOnFloor false, and a wall def needs m_inCeilingOnly false and
                // m_notOnFloor true. Any mix is reported as a placement problem.
                if (piece.m_inCeilingOnly != def.Hanging || piece.m_notOnFloor == def.Hanging)
                    problems.Add("Platzierung");
                if (!piece.transform.Find("km_model")) problems.Add("ohne Modell");
                if (colliders.Count != 1) problems.Add(string.Format("{0} Kollider", colliders.Count));
                // colliders[0] can only be read here because an empty problem list implies exactly
                // one solid collider.
                if (problems.Count == 0)
                    WorldTest.Ok(string.Format("Deko {0}: Komfort +{1}, {2}, ", def.Id, def.Comfort,
                        def.Hanging ? "hängend" : "Wand") + string.Format("Kollider {0}", colliders[0].bounds.size));
                else
                    WorldTest.Fail("Deko " + def.Id + ": " + string.Join(", ", problems));
            }
        }

        // Comfort in the world: each newly placed comfort group must raise the level, several
        // pieces of one group count once, and outside shelter the level stays at 1.
        private static System.Collections.IEnumerator CheckComfort(Player player)
        {
            // The test site is 60 m to the player's right and 3 m above the ground there, so the
            // comfort scan is not affected by what stands around the player.
            var spot = player.transform.position + player.transform.right * 60f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 3f;
            // The baseline is taken with the shelter argument set to true and nothing placed yet.
            // Every later step is measured against it.
            var before = SE_Rested.CalculateComfortLevel(true, spot);
            var placed = new List<GameObject>();
            var steps = new List<int>();
            // Each inner array is placed as one batch before the level is read. The two identical
            // spice shelves test that a duplicate in one group adds nothing extra.
            var groups = new[]
            {
                new[] { "KM_piece_DryingHerbs" },
                new[] { "KM_piece_LeekBraid", "KM_piece_AppleGarland", "KM_piece_SausageString" },
                new[] { "KM_piece_SmokedHam" },
                new[] { "KM_piece_CopperPot" },
                new[] { "KM_piece_SpiceShelf", "KM_piece_SpiceShelf" },
            };
            foreach (var group in groups)
            {
                // PlaceNear scatters each piece randomly within 2 m of the spot, so exact
                // positions differ between runs, while the comfort result should not.
                foreach (var id in group)
                    WorldTestKitchen.PlaceNear(id, ref spot, ref placed);
                // The freshly instantiated pieces get one frame before the level is read.
                yield return null;
                // Steps are cumulative differences from the baseline. The expected 1,1,2,3,4 means
                // the second batch leaves the level unchanged, and each later batch adds exactly
                // one, including the batch of two shelves.
                steps.Add(SE_Rested.CalculateComfortLevel(true, spot) - before);
            }
            // This is read while all pieces still stand, but with the shelter argument false, and
            // must come out as 1.
            var outside = SE_Rested.CalculateComfortLevel(false, spot);
            // Cleanup happens before reporting, so a failed comparison does not leave pieces in
            // the world.
            foreach (var go in placed) ZNetScene.instance.Destroy(go);
            var expectedSteps = new[] { 1, 1, 2, 3, 4 };
            if (steps.SequenceEqual(expectedSteps) && outside == 1)
                WorldTest.Ok(string.Format("Komfort: Grundwert {0}, mit Deko +{1} (nur das beste Stück je Gruppe)",
                    before, string.Join("/+", steps)));
            else
                WorldTest.Fail(string.Format("Komfort: Grundwert {0}, Schritte +{1} (erwartet +1/+1/+2/+3/+4), draußen {2}",
                    before, string.Join("/+", steps), outside));
        }

        // The comfort meads raise the comfort level that sets the Rested duration: Fireside by 2,
        // Frigg's by 4 and half again as long, and the duration stays after the mead is gone.
        private static void CheckComfortMead(Player player)
        {
            var seman = player.GetSEMan();
            var template = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
            // Ttl removes Rested and adds it again, so the duration is recalculated from the
            // current comfort and active meads. It returns -1 when the effect did not appear.
            float Ttl()
            {
                seman.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
                seman.AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
                var effect = seman.GetStatusEffect(SEMan.s_statusEffectRested);
                return effect ? effect.m_ttl : -1f;
            }
            // Expected duration is base plus one per-level increment for each level above 1, times
            // the factor. For example, with a base of 300 s, 60 s per level, level 3 and factor
            // 1.5: (300 + 2 × 60) × 1.5 = 630 s.
            float Expected(int level, float factor) =>
                (template.m_baseTTL + (level - 1) * template.m_TTLPerComfortLevel) * factor;
            // This guard runs before Ttl and Expected are first called, since Expected reads the
            // template's fields.
            if (!template) { WorldTest.Fail("Komfort-Met: Vanilla-Effekt Rested fehlt"); return; }

            // The comfort level is read once at the player's position, and each mead is expected
            // to add on top of this value.
            var comfort = player.GetComfortLevel();
            var outside = Ttl();                       // in the kitchen: kitchen comfort applies
            // The mead effect is added by the stable hash of its name. ComfortWithMead must then
            // report the comfort level plus 2.
            seman.AddStatusEffect("KM_SE_MeadFireside".GetStableHashCode(), false, 0, 0f, -1);
            var amount = Content.Patches.ComfortWithMead(player);
            var mead = Ttl();                          // with Fireside Mead: comfort +2
            // Fireside is removed before Frigg is added, so the bonuses never stack and Frigg's +4
            // is measured alone.
            seman.RemoveStatusEffect("KM_SE_MeadFireside".GetStableHashCode(), true);
            seman.AddStatusEffect("KM_SE_MeadFrigg".GetStableHashCode(), false, 0, 0f, -1);
            var bonus = Content.Patches.ComfortWithMead(player);
            var boosted = Ttl();                       // with Frigg's Best Mead: comfort +4 ×1.5
            seman.RemoveStatusEffect("KM_SE_MeadFrigg".GetStableHashCode(), true);
            // Ttl left the boosted Rested running. Adding Rested again without removing it, after
            // Frigg is gone, checks that the running duration is kept rather than recalculated
            // down.
            seman.AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
            var after = seman.GetStatusEffect(SEMan.s_statusEffectRested)?.m_ttl ?? -1f;
            seman.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            // Each duration may differ from its expectation by less than half a second. The
            // comfort values returned by ComfortWithMead must match exactly.
            var good = Mathf.Abs(outside - Expected(comfort, 1f)) < 0.5f
                       && amount == comfort + 2 && Mathf.Abs(mead - Expected(comfort + 2, 1f)) < 0.5f
                       && bonus == comfort + 4 && Mathf.Abs(boosted - Expected(comfort + 4, 1.5f)) < 0.5f
                       && Mathf.Abs(after - boosted) < 0.5f;
            // Durations are in seconds and are divided by 60 so the log shows minutes.
            var line = string.Format("Komfort {0}: Ausgeruht {1:0.#} min, Fireside (Komfort {2}) {3:0.#} min, ",
                    comfort, outside / 60f, amount, mead / 60f)
                + string.Format("Frigg (Komfort {0}) {1:0.#} min, danach {2:0.#} min", bonus, boosted / 60f, after / 60f);
            if (good) WorldTest.Ok("Komfort-Met: " + line);
            else WorldTest.Fail("Komfort-Met: " + line);
        }

        // Fellir: an axe that chops trees much harder, fells an oak in one hit and earns
        // woodcutting more experience.
        private static System.Collections.IEnumerator CheckFellir(Player player)
        {
            // The item, its recipe and an SE_Stats equip effect must all exist. Otherwise the rest
            // of the check would dereference null, so it ends after one failure line.
            var item = ObjectDB.instance.GetItemPrefab("KM_Fellir")?.GetComponent<ItemDrop>();
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r && r.m_item && r.m_item.name == "KM_Fellir");
            var se = item ? item.m_itemData.m_shared.m_equipStatusEffect as SE_Stats : null;
            if (!item || !recipe || !se)
            {
                WorldTest.Fail(string.Format("Fellir: Item {0}, Rezept {1}, Effekt {2}",
                    item != null, recipe != null, se != null));
                yield break;
            }
            // Each cost is shown as "name xN", with "?" for a requirement whose item reference is
            // empty.
            var costs = string.Join(", ", recipe.m_resources.Select(r =>
                string.Format("{0} x{1}", r.m_resItem ? r.m_resItem.name : "?", r.m_amount)));
            WorldTest.Info(string.Format("Fellir: Stufe {0}, Station {1} ",
                item.m_itemData.m_shared.m_toolTier,
                recipe.m_craftingStation ? recipe.m_craftingStation.name : "-")
                + string.Format("{0}, Kosten {1}", recipe.m_minStationLevel, costs));

            // The Elder always drops the heartwood, once per player.
            var king = ZNetScene.instance.GetPrefab("gd_king")?.GetComponent<CharacterDrop>();
            // The Elder's drop table must contain the heartwood with a chance of at least 1 and
            // the one-per-player flag set.
            var drop = king
                ? king.m_drops.FirstOrDefault(d => d.m_prefab && d.m_prefab.name == "KM_ElderHeartwood") : null;
            if (drop != null && drop.m_onePerPlayer && drop.m_chance >= 1f)
                WorldTest.Ok("Fellir: Herzholz vom Ältesten (100 %, einmal pro Spieler)");
            else
                WorldTest.Fail("Fellir: Herzholz-Drop beim Ältesten " + (drop == null
                    ? "fehlt" : string.Format("Chance {0}, pro Spieler {1}", drop.m_chance, drop.m_onePerPlayer)));

            // Felling: every big tree and birch can be felled, and the heartwood knot drops
            // from about 5 % of oaks.
            var oak = ZNetScene.instance.GetPrefab("Oak1");
            // A tree counts as not fellable when its prefab is missing or has no TreeBase, since
            // the null from ?. also tests false.
            var notFellable = Content.Lumber.BigTrees.Concat(Content.Lumber.Birches)
                .Where(t => !ZNetScene.instance.GetPrefab(t)?.GetComponent<TreeBase>()).ToList();
            if (notFellable.Count > 0) WorldTest.Fail("Fellir: Bäume ohne TreeBase: " + string.Join(", ", notFellable));
            if (oak)
            {
                var treeBase = oak.GetComponent<TreeBase>();
                var count = 0;
                // 4000 simulated oak drops give an expected 200 knots at 5 %. The accepted window,
                // 120 to 280 knots, is about six standard deviations (about 14 knots) wide on each
                // side.
                for (var i = 0; i < 4000; ++i)
                    count += Content.Patches.SimulateTreeDrops(treeBase)
                        .Count(d => d && d.name == "KM_HeartwoodKnot");
                var rate = count / 4000f;
                if (rate > 0.030f && rate < 0.070f)
                    WorldTest.Ok(string.Format("Fellir: Maserknolle aus {0:P1} der Eichen", rate));
                else
                    WorldTest.Fail(string.Format("Fellir: Maserknolle aus {0:P1} der Eichen (erwartet {1:P0})",
                        rate, 0.05f));
            }

            // In the hand: the vanilla iron axe is logged first for comparison, then Fellir
            // with its equip effect.
            var iron = player.GetInventory().AddItem("AxeIron", 1, 1, 0, 0, string.Empty, false);
            // The one-second wait lets the equipped axe show in the hand before LogHeld reads the
            // right-hand instance, and the iron axe is removed again before Fellir is equipped.
            if (iron != null)
            {
                player.EquipItem(iron);
                yield return new WaitForSeconds(1f);
                WorldTestKitchen.LogHeld(player, "AxeIron");
                player.UnequipItem(iron);
                player.GetInventory().RemoveItem(iron);
                yield return new WaitForSeconds(0.5f);
            }
            var inventory = player.GetInventory();
            // If adding Fellir fails, nothing is equipped, and the effect check below then fails
            // instead of throwing.
            var axe = inventory.AddItem("KM_Fellir", 1, 1, 0, 0, string.Empty, false);
            if (axe != null) player.EquipItem(axe);
            yield return new WaitForSeconds(1f);
            WorldTestKitchen.LogHeld(player, "Fellir");

            var effect = player.GetSEMan().HaveStatusEffect("KM_SE_Fellir".GetStableHashCode());
            var cutHit = new HitData();
            // With the effect active, a woodcutting hit of 50 chop must become 800 (×16), while
            // the Axes hit stays at 50 and one point of woodcutting experience becomes 5.
            cutHit.m_damage.m_chop = 50f;          // woodcutting hits get the effect's multiplier
            player.GetSEMan().ModifyAttack(Skills.SkillType.WoodCutting, ref cutHit);
            var axeHit = new HitData();
            axeHit.m_damage.m_chop = 50f;          // axe combat hits stay untouched
            player.GetSEMan().ModifyAttack(Skills.SkillType.Axes, ref axeHit);
            var experience = 1f;
            player.GetSEMan().ModifyRaiseSkill(Skills.SkillType.WoodCutting, ref experience);

            var cut = false;
            if (oak)
            {
                // The felling site is 40 m to the right and 10 m ahead on the ground, cleared
                // within 6 m so nothing else absorbs the hit.
                var spot = player.transform.position + player.transform.right * 40f + player.transform.forward * 10f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                WorldTest.Clear(spot, 6f);
                var tree = Object.Instantiate(oak, spot, Quaternion.identity);
                yield return null;
                var hit = new HitData { m_point = spot + Vector3.up, m_dir = player.transform.forward,
                                        m_toolTier = (short)item.m_itemData.m_shared.m_toolTier };
                // With the multiplier working, this is 800 × 0.25 = 200 chop. It carries Fellir's
                // tool tier and must still fell the oak in one hit.
                hit.m_damage.m_chop = cutHit.m_damage.m_chop * 0.25f;  // a quarter of what Fellir cuts for
                hit.SetAttacker(player);
                tree.GetComponent<TreeBase>().Damage(hit);
                yield return new WaitForSeconds(0.5f);
                // The tree counts as felled when it is destroyed or deactivated half a second
                // after the hit; an intact tree is destroyed here as cleanup.
                cut = !tree || !tree.activeSelf;
                if (tree) ZNetScene.instance.Destroy(tree);
            }

            // All four conditions must hold; Approximately absorbs float rounding in the
            // multiplied values.
            var good = effect && Mathf.Approximately(cutHit.m_damage.m_chop, 800f)
                       && Mathf.Approximately(axeHit.m_damage.m_chop, 50f)
                       && Mathf.Approximately(experience, 5f) && cut;
            if (good)
                WorldTest.Ok(string.Format("Fellir in der Hand: Bäume {0:0} Hacken (sonst {1:0}), ",
                        cutHit.m_damage.m_chop, axeHit.m_damage.m_chop)
                    + string.Format("Holzfällen ×{0:0}, Eiche mit einem Schlag gefällt", experience));
            else
                WorldTest.Fail(string.Format("Fellir: Effekt {0}, Bäume {1:0}, sonst {2:0}, ",
                        effect, cutHit.m_damage.m_chop, axeHit.m_damage.m_chop)
                    + string.Format("Erfahrung ×{0:0.##}, Eiche gefällt {1}", experience, cut));

            var ahead = player.transform.forward;
            // The photo is taken while Fellir is still equipped, before the axe is unequipped and
            // removed below.
            WorldTest.Photo("fellir_hand", player.transform.position + player.transform.right * 2.4f + ahead * 0.6f
                                           + Vector3.up * 1.2f, player.transform.position + Vector3.up, 50f);
            if (axe != null)
            {
                player.UnequipItem(axe);
                inventory.RemoveItem(axe);
            }
        }

        /// <summary>
        /// Logs the transform of the right-hand visual instance and its parent joint. For every
        /// mesh under it, it also logs where the mesh's bounding box lands in the instance's local
        /// space, to check grip position and scale.
        /// </summary>
        private static void LogHeld(Player player, string label)
        {
            var held = player.m_visEquipment ? player.m_visEquipment.m_rightItemInstance : null;
            if (!held) { WorldTest.Info("Hand " + label + ": nichts in der rechten Hand"); return; }
            var anchor = held.transform;
            WorldTest.Info(string.Format("Hand {0}: Instanz {1}, lokal pos {2:F3} rot {3:F1} scale {4:F3}, ",
                    label, held.name, anchor.localPosition, anchor.localEulerAngles, anchor.localScale)
                + string.Format("lossy {0:F3}, Gelenk {1} lossy {2:F3}", anchor.lossyScale,
                    anchor.parent ? anchor.parent.name : "-", anchor.parent ? anchor.parent.lossyScale : Vector3.zero));
            foreach (var filter in held.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                if (!mesh) continue;
                var bounds = mesh.bounds;
                // The extremes start at the largest and most negative float, so the first corner
                // always replaces both.
                var low = Vector3.one * float.MaxValue;
                var high = Vector3.one * float.MinValue;
                // The three low bits of i pick min or max per axis. For example, i = 5 (binary
                // 101) gives max.x, min.y, max.z, so the loop visits all eight corners once.
                for (var i = 0; i < 8; ++i)
                {
                    var corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                                             (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                                             (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                    // Each corner goes from mesh space to world space through the filter's
                    // transform, then into the instance's local space. low and high thus enclose
                    // the mesh as seen from the hand anchor.
                    var onAnchor = anchor.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    low = Vector3.Min(low, onAnchor);
                    high = Vector3.Max(high, onAnchor);
                }
                WorldTest.Info(string.Format("  Mesh {0} (aktiv {1}): lokal pos {2:F3} ",
                        filter.name, filter.gameObject.activeInHierarchy, filter.transform.localPosition)
                    + string.Format("rot {0:F1} scale {1:F3}, Mesh-Bounds {2:F3}..{3:F3}, ",
                        filter.transform.localEulerAngles, filter.transform.localScale, bounds.min, bounds.max)
                    + string.Format("im Instanz-Raum {0:F3}..{1:F3}, Weltgröße {2:F3}",
                        low, high, filter.GetComponent<Renderer>()?.bounds.size));
            }
        }

        // Njord's rod: wired to its own float projectile, thrown faster than the vanilla rod,
        // with a longer line that is hauled in faster. Haldor sells its line after being given
        // a tuna, and its blessing raises a caught fish's quality.
        private static System.Collections.IEnumerator CheckRod(Player player)
        {
            // The rod, its recipe, the float and the float projectile must all exist before any
            // comparison, or the check stops after one failure line.
            var rod = ObjectDB.instance.GetItemPrefab("KM_NjordsRod")?.GetComponent<ItemDrop>();
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r && r.m_item && r.m_item.name == "KM_NjordsRod");
            var floatObj = ZNetScene.instance.GetPrefab("KM_NjordFloat");
            var projectile = ZNetScene.instance.GetPrefab("KM_NjordFloatProjectile")?.GetComponent<Projectile>();
            if (!rod || !recipe || !floatObj || !projectile)
            {
                WorldTest.Fail(string.Format("Njords Angel: Item {0}, Rezept {1}, Schwimmer {2}, Wurf {3}",
                    rod != null, recipe != null, floatObj != null, projectile != null));
                yield break;
            }
            var attack = rod.m_itemData.m_shared.m_attack;
            var vanillaAttack = ObjectDB.instance.GetItemPrefab("FishingRod")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
            var vanillaFloat = ZNetScene.instance.GetPrefab("FishingRodFloat")?.GetComponent<FishingFloat>();
            var ownFloat = floatObj.GetComponent<FishingFloat>();
            var costs = string.Join(", ", recipe.m_resources.Select(r =>
                string.Format("{0} x{1}", r.m_resItem ? r.m_resItem.name : "?", r.m_amount)));
            // The rod counts as wired when its attack shoots this projectile, the projectile
            // spawns this float on hit, every recipe requirement resolves to an item and an equip
            // effect is set.
            var wired = attack.m_attackProjectile == projectile.gameObject
                        && projectile.m_spawnOnHit == floatObj
                        && recipe.m_resources.All(r => r.m_resItem) && rod.m_itemData.m_shared.m_equipStatusEffect;
            // Each of throw speed, line length and haul speed must be strictly greater than the
            // vanilla rod's. A missing vanilla prefab fails the check.
            if (wired && vanillaAttack != null && vanillaFloat
                && attack.m_projectileVel > vanillaAttack.m_projectileVel
                && ownFloat.m_maxDistance > vanillaFloat.m_maxDistance
                && ownFloat.m_pullLineSpeed > vanillaFloat.m_pullLineSpeed)
                WorldTest.Ok(string.Format("Njords Angel: Wurf {0:0}→{1:0} m/s, Schnur {2:0}→",
                        vanillaAttack.m_projectileVel, attack.m_projectileVel, vanillaFloat.m_maxDistance)
                    + string.Format("{0:0} m, Einholen {1:0.#}→{2:0.#} m/s; kostet {3}",
                        ownFloat.m_maxDistance, vanillaFloat.m_pullLineSpeed, ownFloat.m_pullLineSpeed, costs));
            else
                WorldTest.Fail(string.Format("Njords Angel: verdrahtet {0}, Kosten {1}", wired, costs));

            // Haldor only sells Njord's line once he has been given a tuna.
            ZoneSystem.instance.RemoveGlobalKey("km_haldor_njord");
            // The global key is cleared first, so Haldor starts in the state before any tuna was
            // given. He is spawned 30 m to the right and gets one frame to initialise.
            var haldor = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"),
                player.transform.position + player.transform.right * 30f, Quaternion.identity);
            yield return null;
            var trader = haldor.GetComponent<Trader>();
            // The line must not be on sale before the tuna and must be on sale after it. The
            // offered fish must also be gone from the inventory, showing it was consumed.
            var before = WorldTest.Sells(trader, "KM_NjordsLine");
            var offered = player.GetInventory().AddItem("Fish3", 1, 1, 0, 0, string.Empty, false);
            var took = offered != null && trader.UseItem(player, offered);
            var after = WorldTest.Sells(trader, "KM_NjordsLine");
            var tuna = WorldTest.Count(player, "Fish3");
            ZNetScene.instance.Destroy(haldor);
            if (!before && took && after && tuna == 0) WorldTest.Ok("Njords Angel: Haldor nimmt den Thunfisch und verkauft danach Njords Schnur");
            else WorldTest.Fail(string.Format("Njords Angel: Schnur vorher {0}, Thunfisch angenommen {1}, Schnur danach {2}, Thunfisch übrig {3}",
                before, took, after, tuna));
            // Any tuna left after a refusal is removed, so the test does not leave fish in the
            // player's inventory.
            WorldTest.RemoveAll(player, "Fish3");

            var prefab = ZNetScene.instance.GetPrefab("Fish1");
            if (prefab)
            {
                // The fish is spawned 2 m ahead and 1 m up and gets one frame before its ItemDrop
                // is read.
                var fish = Object.Instantiate(prefab, player.transform.position + player.transform.forward * 2f + Vector3.up, Quaternion.identity);
                yield return null;
                var drop = fish.GetComponent<ItemDrop>();
                // Without an ItemDrop both readings are -1, so the "one level higher" condition
                // fails.
                var was = drop ? drop.m_itemData.m_quality : -1;
                var blessed = Content.NjordsRod.TryBless(fish.GetComponent<Fish>(), player, 1f);
                var now = drop ? drop.m_itemData.m_quality : -1;
                var top = drop ? drop.m_itemData.m_shared.m_maxQuality : -1;
                ZNetScene.instance.Destroy(fish);
                // The blessing must succeed and raise quality by exactly one level; the maximum
                // quality is only logged.
                if (blessed && now == was + 1)
                    WorldTest.Ok(string.Format("Njords Segen: Barsch Stufe {0} → {1} (höchstens {2})", was, now, top));
                else
                    WorldTest.Fail(string.Format("Njords Segen: gesegnet {0}, Stufe {1} → {2}, höchstens {3}", blessed, was, now, top));
            }
        }

        // Photos of the decoration: two walls with beams above, the hanging pieces in a row
        // under the beams and the spice shelf on the wall.
        private static System.Collections.IEnumerator DecorPhoto(Player player)
        {
            var ahead = player.transform.forward;
            var side = player.transform.right;
            // The photo set sits 20 m to the right and 6 m ahead on cleared ground with a 9 m
            // radius. onWall turns pieces to face back toward the camera side, and faces turns the
            // walls and beams forward.
            var spot = player.transform.position + side * 20f + ahead * 6f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            WorldTest.Clear(spot, 9f);
            var onWall = Quaternion.LookRotation(-ahead);
            var faces = Quaternion.LookRotation(ahead);
            var placed = new List<GameObject>();
            WorldTestKitchen.PlaceAt("woodwall", spot + ahead * 1.2f - side * 1.0f + Vector3.up * 1f, faces, ref placed);
            WorldTestKitchen.PlaceAt("woodwall", spot + ahead * 1.2f + side * 1.0f + Vector3.up * 1f, faces, ref placed);
            WorldTestKitchen.PlaceAt("wood_beam", spot + ahead * 0.2f - side * 1.0f + Vector3.up * 2.4f, faces, ref placed);
            WorldTestKitchen.PlaceAt("wood_beam", spot + ahead * 0.2f + side * 1.0f + Vector3.up * 2.4f, faces, ref placed);
            // The hanging pieces sit 2.2 m up, just under the beams at 2.4 m. They are spread
            // sideways from −1.6 m to +1.65 m so they do not overlap.
            var hang = Vector3.up * 2.2f;
            WorldTestKitchen.PlaceAt("KM_piece_DryingHerbs", spot + ahead * 0.2f - side * 1.6f + hang, onWall, ref placed);
            WorldTestKitchen.PlaceAt("KM_piece_LeekBraid", spot + ahead * 0.2f - side * 0.95f + hang, onWall, ref placed);
            WorldTestKitchen.PlaceAt("KM_piece_AppleGarland", spot + ahead * 0.2f - side * 0.35f + hang, onWall, ref placed);
            WorldTestKitchen.PlaceAt("KM_piece_SausageString", spot + ahead * 0.2f + side * 0.5f + hang, onWall, ref placed);
            WorldTestKitchen.PlaceAt("KM_piece_SmokedHam", spot + ahead * 0.2f + side * 1.1f + hang, onWall, ref placed);
            WorldTestKitchen.PlaceAt("KM_piece_CopperPot", spot + ahead * 0.2f + side * 1.65f + hang, onWall, ref placed);
            // The shelf is set 1.05 m ahead, just in front of the walls at 1.2 m, at 0.9 m height.
            WorldTestKitchen.PlaceAt("KM_piece_SpiceShelf", spot + ahead * 1.05f + Vector3.up * 0.9f, onWall, ref placed);
            // Two seconds let the placed pieces settle and render before the first shot.
            yield return new WaitForSeconds(2f);
            WorldTest.Photo("kuechendeko", spot - ahead * 4.5f + Vector3.up * 1.7f,
                spot + ahead * 0.6f + Vector3.up * 1.4f, 60f);
            // A close-up of the same row, so the art is legible, not just the cluster.
            WorldTest.Photo("kuechendeko_nah", spot - ahead * 2.0f + Vector3.up * 1.6f + side * 0.6f,
                spot + ahead * 0.6f + Vector3.up * 1.6f + side * 0.6f, 60f);
            // Objects that no longer exist are skipped before destroying the rest.
            foreach (var go in placed.Where(g => g)) ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Drops the piece at a random point within 2 m of the spot with no rotation; an unknown id
        /// is skipped without a report.
        /// </summary>
        private static void PlaceNear(string id, ref Vector3 spot, ref List<GameObject> placed)
        {
            var prefab = ZNetScene.instance.GetPrefab(id);
            if (prefab) placed.Add(Object.Instantiate(prefab,
                spot + Random.insideUnitSphere * 2f, Quaternion.identity));
        }

        /// <summary>
        /// Places the piece at exactly the given position and rotation and records it for cleanup;
        /// an unknown id is skipped silently.
        /// </summary>
        private static void PlaceAt(string id, Vector3 position, Quaternion rotation,
            ref List<GameObject> placed)
        {
            var prefab = ZNetScene.instance.GetPrefab(id);
            if (prefab) placed.Add(Object.Instantiate(prefab, position, rotation));
        }
    }
}
