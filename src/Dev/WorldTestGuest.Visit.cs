/*
 * Runs a scripted in-world check of the wandering guest at a fireplace, as a coroutine that pins
 * time and weather, builds a fire near the player and reports each stage through WorldTest.Ok,
 * Fail, Info and Photo. Arrival rules are tested by switching Guest overrides (clock, chance,
 * enabled, no-wish, reward, auto-arrive) and comparing Guest.ArrivalBlock with the expected
 * reason; mismatches collect in steps. Visitors are then driven through walking in, greeting, the
 * wish, wrong and right dishes, leaving in the morning, overdue removal, being struck, arriving on
 * their own, a Dvergr variant, the herbalist check and a line-up of every look. Order matters:
 * later stages reuse fire, guest, wish, allowedWish, seatPosition, forward and right, and each
 * override is reset before the next stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    internal static partial class WorldTestGuest
    {
        /// <summary>
        /// Adds every object it builds to spawned so the caller can clean up, and removes the ones
        /// it destroys itself first. It needs EnvMan.instance, ZNet.instance and
        /// ZNetScene.instance. It ends early with yield break if the fire cannot be built, if the
        /// guaranteed arrival fails, or if the first Summon returns nothing.
        /// </summary>
        private static IEnumerator VisitAtFire(Player player, List<GameObject> spawned)
        {
            EnvMan env = EnvMan.instance;
            // Fixes the rendered time of day and the environment for the whole run; only the
            // "gast_abend" photo later switches m_debugTime to 0.77 and back to 0.45.
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.45f;
            env.m_debugEnv = "Clear";
            double dayLength = Guest.DayLength;
            // Guest checks then read clock values set through ClockOverride rather than the live
            // clock. Example: with a DayLength of 1800 and DayOf giving 10, day is 13, noon is
            // 13·1800 + 900 = 24300 and evening is 13·1800 + 1440 = 24840.
            int day = Guest.DayOf(ZNet.instance.GetTimeSeconds()) + 3;
            double noon = day * dayLength + 0.5 * dayLength;
            double evening = day * dayLength + 0.8 * dayLength;
            TeachAllLeaves(player);
            Vector3 spot = Spot(player);
            WorldTest.Clear(spot, 8f);
            Trample(Disc(spot, 5.4f, 1.8f));
            yield return new WaitForSeconds(1f);

            // Banish returns how many wild animals it removed within 60 m of the spot, and that
            // count goes into the message.
            WorldTest.Info($"Skalde: Feuer {Vector3.Distance(spot, player.transform.position):0} m vom Spieler, " + $"{Banish(spot, 60f)} wilde Tiere im Umkreis entfernt");
            // Read before anything is built. A nonzero value means homestead pieces already stood
            // at the site, so the fire-alone check at 57 is skipped.
            int baseBefore = EffectArea.GetBaseValue(spot, Guest.BaseRange);
            GameObject fireObject = Build(Fire, spot, spawned);
            Fireplace fire = fireObject ? fireObject.GetComponent<Fireplace>() : null;
            // Every later stage uses fire, so a failed build ends the coroutine here.
            if (!fire)
            {
                WorldTest.Fail("Skalde: Feuerstelle ließ sich nicht aufstellen");
                yield break;
            }
            fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 5f);
            Sign(fireObject, player);
            // Moves a player who is more than 18 m away to 9 m along +z from the fire.
            if (Vector3.Distance(spot, player.transform.position) > 18f)
            {
                Move(player, spot + Vector3.forward * 9f);
            }
            yield return new WaitForSeconds(2.5f);

            // Expect (624) writes one entry here for each arrival check whose block reason differs
            // from the expected one. An empty list at 267 means every arrival check passed.
            List<string> steps = new List<string>();
            // At noon the block must read "it is not evening". TryArrive is also called at this
            // hour, and noonGuest must stay empty for the arrival summary at 267.
            Guest.ClockOverride = noon;
            Expect("mittags", "it is not evening");
            GuestVisitor noonGuest = Guest.TryArrive(fire);
            var noonReport = Guest.ArrivalReport(fire);
            Guest.ClockOverride = evening;
            // Clearing m_creator makes the fire look as if no player built it. The value is
            // restored right after Expect, so the later checks see a player-built fire again.
            Piece piece = fireObject.GetComponent<Piece>();
            long creator = piece.m_creator;
            piece.m_creator = 0L;
            Expect("Feuer nicht von einem Spieler", "the fire was not built by a player");
            piece.m_creator = creator;
            // The fire alone must be refused for too small a homestead, but this is only tested on
            // ground that had no homestead pieces beforehand.
            if (baseBefore == 0)
            {
                Expect("Feuer allein", "not enough of a homestead around the fire (it needs three: fire, workbench, bed ...)");
            }
            else
            {
                WorldTest.Info($"Skalde: {baseBefore} fremde Hof-Bauteile am Testplatz, das Feuer allein wurde nicht geprüft");
            }
            List<GameObject> benches = new List<GameObject>();
            // The bench goes 7 m left and 2 m back of the fire and the bed the mirror image 7 m
            // right. bedSpot is reused at 90 for a second bench.
            GameObject bench = Build(Bench, spot + Vector3.left * 7f + Vector3.back * 2f, spawned);
            Sign(bench, player);
            benches.Add(bench);
            Vector3 bedSpot = spot + Vector3.right * 7f + Vector3.back * 2f;
            GameObject bed = Build(BedPiece, bedSpot, spawned);
            Sign(bed, player);
            yield return new WaitForSeconds(1.5f);

            // Wild animals within 60 m are cleared again before every block reading, so only the
            // homestead decides this result.
            Banish(spot, 60f);
            // ArrivalBlock returns null when nothing blocks an arrival; its two out values are not
            // needed here.
            string block = Guest.ArrivalBlock(fire, out _, out _);
            int baseValue = EffectArea.GetBaseValue(spot, Guest.BaseRange);
            if (bed && block == null)
            {
                WorldTest.Ok($"Skalde, Hof: Feuer, Werkbank und Bett reichen ({baseValue} Hof-Bauteile am Feuer, nötig 3)");
            }
            else
            {
                WorldTest.Fail($"Skalde, Hof aus Feuer, Werkbank und Bett: '{block ?? "frei"}' bei {baseValue} Hof-Bauteilen (Bett steht {(bool)bed}) – " + "dann stimmen Guest.BlockBase, Balance.md, Fundorte und Testliste nicht");
            }
            // The bed is taken out of spawned before it is destroyed, so the caller does not
            // handle it a second time. A second bench takes its place, and the evening check at 96
            // then expects no block with fire and two benches.
            spawned.Remove(bed);
            if (bed)
            {
                ZNetScene.instance.Destroy(bed);
            }
            GameObject secondBench = Build(Bench, bedSpot, spawned);
            Sign(secondBench, player);
            benches.Add(secondBench);
            yield return new WaitForSeconds(1.5f);

            Banish(spot, 60f);
            Expect("Hof am Abend", null);
            // The noon and evening reports are compared later in CheckReport (285).
            var eveningReport = Guest.ArrivalReport(fire);
            // Burdock is removed from the player first so that stockBefore cannot already contain
            // it. The chest is placed 4 m left and 5 m forward of the fire.
            WorldTest.RemoveAll(player, "KM_Burdock");
            GameObject chestObject = Build("piece_chest_wood", spot + Vector3.left * 4f + Vector3.forward * 5f, spawned);
            Container chest = chestObject ? chestObject.GetComponentInChildren<Container>() : null;
            Dictionary<string, int> stockBefore = Guest.Stock(player, spot);
            if (chest)
            {
                // Three burdock in the chest must appear in Guest.Stock as exactly 3, and make
                // roasted burdock count as cookable.
                chest.GetInventory().AddItem("KM_Burdock", 3, 1, 0, 0L, string.Empty, false, false);
            }
            Dictionary<string, int> chestStock = Guest.Stock(player, spot);
            // Without a "Wish" line, FirstOrDefault yields a default tuple whose Item2 is not
            // true, so the check at 109 fails.
            var wishLine = Guest.ArrivalReport(fire).FirstOrDefault(l => l.Item1 == "Wish");
            // Only the first inventory item that has a drop prefab is tested. With no such item,
            // Take(1) is empty and All returns true.
            bool inventoryCounted = player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab).Take(1).All(i => chestStock.ContainsKey(i.m_dropPrefab.name));
            if (chest && !stockBefore.ContainsKey("KM_Burdock") && chestStock.TryGetValue("KM_Burdock", out int burdocks) && burdocks == 3 && inventoryCounted && Guest.InStock("KM_RoastedBurdock", 1, chestStock) && wishLine.Item2 == true && !Broken(wishLine.Item3))
            {
                WorldTest.Ok($"Skalde, Vorrat am Hof: Inventar und Truhe am Feuer zählen ({burdocks}× {Guest.ItemName("KM_Burdock")} in der Truhe → " + Guest.ItemName("KM_RoastedBurdock") + " kochbar); km_guest why: \"" + wishLine.Item3 + "\"");
            }
            else
            {
                WorldTest.Fail($"Skalde, Vorrat am Hof: Truhe {(bool)chest}, vorher schon Wurzeln {stockBefore.ContainsKey("KM_Burdock")}, danach " + $"{(chestStock.TryGetValue("KM_Burdock", out int counted) ? counted : 0)}, Inventar gezählt {inventoryCounted}, Bericht '{wishLine.Item3}' ({wishLine.Item2})");
            }
            // Like the bed, the chest leaves spawned before it is destroyed.
            spawned.Remove(chestObject);
            if (chestObject)
            {
                ZNetScene.instance.Destroy(chestObject);
            }
            // Fuel, the enabled switch and sleeping are each changed for a single Expect and
            // restored at once, so each reason is tested on its own and the checks that follow see
            // them cleared.
            fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
            Expect("Feuer aus", "the fire is not burning");
            fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 5f);
            Guest.EnabledOverride = false;
            Expect("abgeschaltet", "the wandering skald is switched off in the config");
            Guest.EnabledOverride = true;
            player.m_sleeping = true;
            Expect("alle schlafen", "you are asleep");
            player.m_sleeping = false;
            // The greyling is skipped if its prefab is missing; enemyNamed then stays false for
            // CheckReport. It is instantiated directly rather than through Build, so it never
            // enters spawned and is destroyed a few lines later.
            GameObject greylingPrefab = ZNetScene.instance.GetPrefab("Greyling");
            bool enemyNamed = false;
            if (greylingPrefab)
            {
                GameObject greyling = UnityEngine.Object.Instantiate(greylingPrefab, spot + Vector3.back * 9f, Quaternion.identity);
                Expect("Gegner in der Nähe", "enemies are near");
                var creatures = Guest.ArrivalReport(fire).FirstOrDefault(l => l.Item1 == "Creatures");
                // True only if the "Creatures" report line fails and its text contains this
                // greyling's hover name.
                enemyNamed = creatures.Item2 == false && creatures.Item3 != null && creatures.Item3.Contains(greyling.GetComponent<Character>().GetHoverName());
                ZNetScene.instance.Destroy(greyling);
                // One frame passes after the destroy, then the area is banished again, before the
                // block must read clear at 143.
                yield return null;
                Banish(spot, 60f);
            }
            Expect("Gegner fort", null);
            List<string> animals = new List<string>();
            // Both animals stand 9 m from the fire, one behind it and one diagonally. While
            // unprovoked they must leave the block clear.
            GameObject hog = Build("KM_TruffleHog", spot + Vector3.back * 9f, spawned);
            GameObject grouse = Build("KM_Capercaillie", spot + (Vector3.back + Vector3.right).normalized * 9f, spawned);
            if (hog && grouse)
            {
                string animalBlock = Guest.ArrivalBlock(fire, out _, out _);
                if (animalBlock != null)
                {
                    animals.Add("Tryffelsvin und Tjäder 9 m vom Feuer: '" + animalBlock + "' statt 'frei'");
                }
                // One point of blunt damage with the player as attacker is meant to aggravate the
                // hog. After 0.4 s the block must then read exactly "enemies are near".
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 1f;
                // The hit point lies half a metre above the hog's position, in the +z direction.
                hit.m_point = hog.transform.position + Vector3.up * 0.5f;
                hit.m_dir = Vector3.forward;
                hit.SetAttacker(player);
                hog.GetComponent<Character>().Damage(hit);
                yield return new WaitForSeconds(0.4f);
                bool angry = hog && hog.GetComponent<BaseAI>().IsAggravated();
                string angryBlock = Guest.ArrivalBlock(fire, out _, out _);
                if (!angry || angryBlock != "enemies are near")
                {
                    animals.Add($"geschlagenes Tryffelsvin (zornig {angry}): '{angryBlock ?? "frei"}' statt 'enemies are near'");
                }
            }
            else
            {
                animals.Add($"Tryffelsvin ({(bool)hog}) oder Tjäder ({(bool)grouse}) ließ sich nicht aufstellen");
            }
            // Both animals are removed from spawned and destroyed even if only one was built; the
            // truthiness test skips the missing one.
            foreach (GameObject animal in new GameObject[] { hog, grouse })
            {
                spawned.Remove(animal);
                if (animal)
                {
                    ZNetScene.instance.Destroy(animal);
                }
            }
            yield return null;

            Banish(spot, 60f);
            Expect("Tiere fort", null);
            if (animals.Count == 0)
            {
                WorldTest.Ok("Skalde, Tiere: ein wildes Tryffelsvin und ein Tjäder 9 m vom Feuer halten ihn nicht fern, ein geschlagenes " + "Tryffelsvin schon (Gegner bis 30 m)");
            }
            else
            {
                WorldTest.Fail("Skalde, Tiere am Feuer: " + string.Join("; ", animals));
            }
            // missesBefore is the baseline for the series check at 275. With no wish available,
            // TryArrive must bring nobody, leave the block clear and leave the miss count
            // unchanged.
            int missesBefore = Guest.Misses(fire);
            Guest.NoWishOverride = true;
            GuestVisitor noWishGuest = Guest.TryArrive(fire);
            Guest.NoWishOverride = false;
            string noWishBlock = Guest.ArrivalBlock(fire, out _, out _);
            int missesNoWish = Guest.Misses(fire);
            // ToList copies the known materials before Clear, so the loop at 203 can put them
            // back. With nothing known, no guest may come, the block stays clear and the Wish line
            // must give the exact "no dish yet" reason.
            List<string> known = player.m_knownMaterial.ToList();
            player.m_knownMaterial.Clear();
            GuestVisitor unknownGuest = Guest.TryArrive(fire);
            string unknownBlock = Guest.ArrivalBlock(fire, out _, out _);
            var unknownWish = Guest.ArrivalReport(fire).FirstOrDefault(l => l.Item1 == "Wish");
            foreach (string material in known)
            {
                player.m_knownMaterial.Add(material);
            }
            int missesUnknown = Guest.Misses(fire);
            // Chance 0 forces a lost roll. The miss count must rise by one, LastOutcome must equal
            // LastLost, and the fire must report that it has had its chance today. The override
            // stays at 0 until 234.
            Guest.ChanceOverride = 0f;
            GuestVisitor unluckyGuest = Guest.TryArrive(fire);
            int missesAfterRoll = Guest.Misses(fire);
            int outcome = Guest.LastOutcome(fire);
            Expect("nach dem Wurf", "this fire has had its chance today");
            // The neighbour fire goes 6 m toward the player and 5 m sideways. Example: with
            // toPlayer = (0,0,1), Cross(up, toPlayer) is (1,0,0), so it stands at spot + (5,0,6),
            // about 7.8 m away. A player straight above the spot normalises to zero, which puts
            // the neighbour on the spot itself.
            Vector3 toPlayer = player.transform.position - spot;
            toPlayer.y = 0f;
            toPlayer.Normalize();
            GameObject neighbour = Build(Fire, spot + toPlayer * 6f + Vector3.Cross(Vector3.up, toPlayer) * 5f, spawned);
            Sign(neighbour, player);
            // Stays -1 if the neighbour could not be built. It then never equals missesAfterRoll,
            // so the series check at 275 fails.
            int missesNeighbour = -1;
            if (neighbour)
            {
                neighbour.GetComponent<Fireplace>().m_nview.GetZDO().Set(ZDOVars.s_fuel, 5f);
                // A second fueled fire at the same homestead must be blocked by the first fire's
                // roll, and it must read the same miss count as that fire.
                string neighbourBlock = Guest.ArrivalBlock(neighbour.GetComponent<Fireplace>(), out _, out _);
                if (neighbourBlock != "a fire nearby has had its chance today, or a skald already sits there")
                {
                    steps.Add("zweites Feuer am selben Hof: '" + (neighbourBlock ?? "frei") + "'");
                }
                missesNeighbour = Guest.Misses(neighbour.GetComponent<Fireplace>());
                spawned.Remove(neighbour);
                ZNetScene.instance.Destroy(neighbour);
            }
            // After the day is forgotten the block must be clear again, while the miss count has
            // to remain at missesAfterRoll.
            Guest.ForgetDay(fire);
            int missesNewDay = Guest.Misses(fire);
            Expect("neuer Tag", null);
            // Chance 1 makes the roll certain. allowed is taken from the player and the biome tier
            // before the arrival, so the wish and tier can be checked against it at 294.
            Guest.ChanceOverride = 1f;
            var allowed = Guest.Allowed(player, Loot.TierOfBiome(Heightmap.FindBiome(spot)));
            GuestVisitor guest = Guest.TryArrive(fire);
            Guest.ChanceOverride = null;
            if (!guest)
            {
                WorldTest.Fail($"Skalde: kam trotz sicherem Wurf nicht (mittags {(bool)noonGuest}, Pech {(bool)unluckyGuest}); {string.Join("; ", steps)}");
                yield break;
            }
            // Only the horizontal distance counts. The guest must start more than 10 m out, be
            // walking, and not be sitting after one frame.
            Vector3 offset = guest.transform.position - spot;
            offset.y = 0f;
            float startDistance = offset.magnitude;
            bool walking = guest.Walking;
            yield return null;

            bool sittingOnTheWay = guest.Sitting;
            // The clock moves 20 units past evening (the messages read them as 20 s) for two
            // frames, after which the guest must have arrived. The clock is then put back to
            // evening.
            Guest.ClockOverride = evening + 20d;
            yield return null;
            yield return null;

            Guest.ClockOverride = evening;
            if (walking && startDistance > 10f && !sittingOnTheWay && !guest.Walking)
            {
                WorldTest.Ok($"Skalde, Anmarsch: beginnt {startDistance:0} m vom Feuer, geht in {Guest.WalkSpeed:0.0} m/s zu seinem Platz, setzt sich erst dort");
            }
            else
            {
                WorldTest.Fail($"Skalde, Anmarsch: unterwegs {walking}, Start {startDistance:0.0} m vom Feuer, sitzt unterwegs {sittingOnTheWay}, " + $"nach 20 s noch unterwegs {guest.Walking}");
            }
            // A guest arriving must set the miss count to 0 and the outcome to LastCame. With the
            // day forgotten again, the block must now come from the guest already sitting there.
            int missesAfterGuest = Guest.Misses(fire);
            int outcomeAfterGuest = Guest.LastOutcome(fire);
            Guest.ForgetDay(fire);
            Expect("Gast sitzt schon da", "a fire nearby has had its chance today, or a skald already sits there");
            if (steps.Count == 0 && !noonGuest && !unluckyGuest)
            {
                WorldTest.Ok("Skalde, Ankunft: nur abends, nur am brennenden Feuer eines Hofs (3 Hof-Bauteile, von Spielern gebaut), nicht bei Gegnern und nicht, während alle schlafen; ein Wurf pro Tag und Hof, kein zweiter Gast");
            }
            else
            {
                WorldTest.Fail($"Skalde, Ankunft: mittags gekommen {(bool)noonGuest}, bei Chance 0 gekommen {(bool)unluckyGuest}; {string.Join("; ", steps)}");
            }
            // The whole series must hold: no-wish and no-ingredient attempts change nothing, a
            // lost roll adds one, the neighbour and a new day keep that count, and a guest resets
            // it to 0.
            if (!noWishGuest && noWishBlock == null && missesNoWish == missesBefore && !unknownGuest && unknownBlock == null && missesUnknown == missesBefore
                && unknownWish.Item2 == false && unknownWish.Item3 == "he can think of no dish yet – he only asks for dishes whose ingredients you have already found"
                && missesAfterRoll == missesBefore + 1 && outcome == Guest.LastLost && missesNeighbour == missesAfterRoll && missesNewDay == missesAfterRoll && missesAfterGuest == 0 && outcomeAfterGuest == Guest.LastCame)
            {
                WorldTest.Ok($"Skalde, Serie: ein leerer Wurf zählt die Abende ohne Gast hoch ({missesBefore} → {missesAfterRoll}), das Nachbarfeuer liest " + "sie mit, ein neuer Tag lässt sie stehen, ein Gast setzt sie auf 0; fällt ihm kein Gericht ein (auch, weil der Charakter noch keine Zutat gefunden hat), wird weder gewürfelt noch der Tag vermerkt, und km_guest why nennt den Grund");
            }
            else
            {
                WorldTest.Fail($"Skalde, Serie: ohne Wunsch gekommen {(bool)noWishGuest}, danach '{noWishBlock ?? "frei"}'; ohne Zutaten gekommen " + $"{(bool)unknownGuest}, danach '{unknownBlock ?? "frei"}', Serie {missesUnknown}, Bericht '{unknownWish.Item3}' " + $"({unknownWish.Item2}); Abende ohne Gast vorher " + $"{missesBefore}, ohne Wunsch {missesNoWish}, nach leerem Wurf {missesAfterRoll} (Ausgang {outcome}), am Nachbarfeuer " + $"{missesNeighbour}, nach neuem Tag {missesNewDay}, nach dem Gast {missesAfterGuest} (Ausgang {outcomeAfterGuest})");
            }
            CheckReport(noonReport, eveningReport, baseBefore, enemyNamed);
            // dropsBefore is the baseline for the "nothing left behind" checks at 411 and 481.
            Vector3 seatPosition = guest.transform.position;
            int dropsBefore = DropsNear(seatPosition);
            Vector3 toFire = spot - seatPosition;
            toFire.y = 0f;
            float fireDistance = toFire.magnitude;
            string wish = guest.Wish;
            string dish = Guest.ItemName(wish);
            // If the wish is not among the allowed dishes, allowedWish is the default with Item1
            // null and the check fails. Its Item3 is also passed as the tier to every later
            // Summon.
            var allowedWish = allowed.FirstOrDefault(a => a.Item1.Id == wish);
            // The seat must be between 1.5 and 3.5 m from the fire horizontally and within 1 m of
            // its height. The guest must face the fire: a dot product above 0.9 means within about
            // 25.8° of it.
            if (guest.IsOwner && allowedWish.Item1 != null && guest.Tier == allowedWish.Item3 && fireDistance > 1.5f && fireDistance < 3.5f
                && Vector3.Dot(guest.transform.forward, toFire.normalized) > 0.9f && Mathf.Abs(seatPosition.y - spot.y) < 1f
                && guest.LeaveAt == Guest.LeaveTime(evening) && guest.State == GuestVisitor.Waiting && !Broken(guest.DisplayName))
            {
                WorldTest.Ok($"Skalde: {guest.DisplayName} sitzt {fireDistance:0.0} m vom Feuer, schaut hinein und wünscht sich {dish} " + $"(Stufe {guest.Tier}, erlaubt für diesen Charakter)");
            }
            else
            {
                WorldTest.Fail($"Skalde am Feuer: Besitzer {guest.IsOwner}, Wunsch '{wish}' erlaubt {allowedWish.Item1 != null}, Stufe {guest.Tier}, " + $"Abstand {fireDistance:0.0} m, Blick {Vector3.Dot(guest.transform.forward, toFire.normalized):0.00}, " + $"Abschied {guest.LeaveAt} statt {Guest.LeaveTime(evening)}, Name '{guest.DisplayName}'");
            }
            // forward points from the seat to the fire, so the stand point lies 6 m beyond the
            // fire on the far side and 4 m to the right. If a bench is within 3 m of that point,
            // the mirrored point 5.5 m forward and 4.5 m left is used instead.
            Vector3 forward = toFire.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 stand = spot + forward * 6f + right * 4f;
            if (benches.Any(b => b && Vector3.Distance(b.transform.position, stand) < 3f))
            {
                stand = spot + forward * 5.5f - right * 4.5f;
            }
            Move(player, stand);
            // The greeting is read 2.6 s after the player approaches, while the guest must still
            // be standing. The emote animation is only reported with Info and does not decide pass
            // or fail.
            yield return new WaitForSeconds(2.6f);

            string greeting = guest.LastSaid;
            bool standingGreeting = !guest.Sitting;
            Animator animator = guest.GetComponentInChildren<Animator>();
            int emote = Animator.StringToHash("emote");
            WorldTest.Info("Skalde: winkt beim Gruß (Animation mit Marke 'emote' läuft oder beginnt): " + (animator && (animator.GetCurrentAnimatorStateInfo(0).tagHash == emote || animator.GetNextAnimatorStateInfo(0).tagHash == emote)));
            // After another 6.4 s the guest must be sitting with an animator state tagged
            // "sitting". Interact must then repeat the wish as a new line that names the dish and
            // both parts returned by HowTo.
            yield return new WaitForSeconds(6.4f);

            string wishSaid = guest.LastSaid;
            Animator sitAnimator = guest.GetComponentInChildren<Animator>();
            bool sittingAnimation = sitAnimator && sitAnimator.GetCurrentAnimatorStateInfo(0).tagHash == Animator.StringToHash("sitting");
            string hover = guest.GetHoverText();
            bool answered = guest.Interact(player, false, false);
            string repeated = guest.LastSaid;
            var howTo = Guest.HowTo(wish, player);
            if (!Broken(greeting) && Guest.Lines["arrive"].Contains(greeting) && standingGreeting && wishSaid.Contains(dish) && guest.Sitting && sittingAnimation
                && hover.Contains(guest.DisplayName) && hover.Contains("Offer a dish") && !hover.Contains("$") && answered && repeated.Contains(dish) && repeated != wishSaid
                && howTo.HasValue && repeated.Contains(howTo.Value.Item1) && repeated.Contains(howTo.Value.Item2) && !Broken(repeated))
            {
                WorldTest.Ok("Skalde: grüßt im Stehen (\"" + greeting + "\"), setzt sich, nennt den Wunsch (\"" + wishSaid + "\") und wiederholt ihn auf Ansprache mit Rezept (\"" + repeated + "\")");
            }
            else
            {
                WorldTest.Fail($"Skalde, Gespräch: Gruß '{greeting}' im Stehen {standingGreeting}, Wunsch '{wishSaid}', sitzt {guest.Sitting} " + $"(Animation 'sitting' {sittingAnimation}), Hover '{hover.Replace("\n", " | ")}', Ansprache {answered} '{repeated}' " + "(Rezept '" + howTo?.Item1 + "' am '" + howTo?.Item2 + "')");
            }
            // The camera points for the photos are placed relative to the seat using forward and
            // right, so they follow the direction the guest faces.
            WorldTest.Photo("gast_am_feuer", seatPosition + forward * 5.6f + right * 2.2f + Vector3.up * 1.7f, seatPosition + forward * 1f + Vector3.up * 0.7f, 45f);
            WorldTest.Photo("gast_nah", seatPosition + forward * 1.9f + right * 0.9f + Vector3.up * 1f, seatPosition + Vector3.up * 0.75f, 45f);
            Move(player, seatPosition + forward * 1.3f - right * 2.6f);
            yield return new WaitForSeconds(1.8f);

            WorldTest.Photo("gast_blick", seatPosition + forward * 1.9f - right * 0.9f + Vector3.up * 1f, seatPosition + Vector3.up * 0.8f, 50f);
            Move(player, stand);
            // Evening light is used only for the "gast_abend" photo; the time is set back to 0.45
            // right after.
            env.m_debugTime = 0.77f;
            yield return new WaitForSeconds(2.5f);

            WorldTest.Photo("gast_abend", seatPosition + forward * 5.6f + right * 2.2f + Vector3.up * 1.7f, seatPosition + forward * 1f + Vector3.up * 0.7f, 45f);
            env.m_debugTime = 0.45f;
            Inventory inventory = player.GetInventory();
            // The wished dish and WrongDish are cleared first, so the counts that follow start
            // from a known state: two wrong dishes and one NoDish.
            WorldTest.RemoveAll(player, wish);
            WorldTest.RemoveAll(player, WrongDish);
            ItemDrop.ItemData wrong = inventory.AddItem(WrongDish, 2, 1, 0, 0L, string.Empty, false, false);
            ItemDrop.ItemData wood = inventory.AddItem(NoDish, 1, 1, 0, 0L, string.Empty, false, false);
            // Comparing food counts before and after shows whether an offered item was eaten
            // instead of handed over.
            int foods = player.GetFoods().Count;
            if (wrong != null)
            {
                Offer(wrong);
            }
            string refusal = guest.LastSaid;
            // A refusal must produce a new line, different from the repeated wish, and must leave
            // nothing eaten.
            bool refused = refusal != repeated && player.GetFoods().Count == foods;
            if (wood != null)
            {
                Offer(wood);
            }
            // Offering the inedible item must change nothing: the guest says nothing new, UseItem
            // returns false and the item stays at 1. If wood is null, the && stops at the first
            // test.
            bool passedOn = wood != null && guest.LastSaid == refusal && !guest.UseItem(player, wood) && WorldTest.Count(player, NoDish) == 1;
            if (refused && passedOn && WorldTest.Count(player, WrongDish) == 2 && guest.State == GuestVisitor.Waiting && refusal.Contains(dish) && refusal != repeated)
            {
                WorldTest.Ok("Skalde: falsches Gericht bleibt beim Spieler und wird nicht gegessen (\"" + refusal + "\"); Unessbares lässt er durch");
            }
            else
            {
                WorldTest.Fail($"Skalde, falsches Gericht: abgefangen {refused}, noch da {WorldTest.Count(player, WrongDish)}/2, " + $"Zustand {guest.State}, Satz '{refusal}', Holz durchgelassen {passedOn}");
            }
            WorldTest.RemoveAll(player, WrongDish);
            WorldTest.RemoveAll(player, NoDish);
            SEMan seman = player.GetSEMan();
            // Forcing the song reward makes the reward checkable. Two of the wished dish are
            // offered, so exactly one must remain.
            Guest.RewardOverride = GuestReward.Song;
            ItemDrop.ItemData offered = inventory.AddItem(wish, 2, 1, 0, 0L, string.Empty, false, false);
            bool accepted = offered != null;
            if (accepted)
            {
                Offer(offered);
            }
            yield return new WaitForSeconds(0.6f);

            // The songs are found by looking up each name's stable hash among the player's status
            // effects.
            List<string> songs = Guest.Songs.Where(s => seman.HaveStatusEffect(s.GetStableHashCode())).ToList();
            string thanks = guest ? guest.LastSaid : string.Empty;
            // The song's name is looked up only when exactly one song is active; otherwise it
            // becomes "?".
            string songName = songs.Count == 1 ? Localized(ObjectDB.instance.GetStatusEffect(songs[0].GetStableHashCode()).m_name) : "?";
            int left = WorldTest.Count(player, wish);
            bool served = guest && guest.State == GuestVisitor.Served;
            // A second offer of the same dish must be refused: the line must change from the
            // thanks and nothing may be eaten.
            ItemDrop.ItemData second = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == wish);
            if (guest && second != null)
            {
                Offer(second);
            }
            bool secondRefused = guest && guest.LastSaid != thanks && player.GetFoods().Count == foods;
            // The reward override is reset before the results are judged, so later visitors draw
            // rewards normally.
            Guest.RewardOverride = null;
            if (accepted && left == 1 && served && songs.Count == 1 && thanks.Contains(songName) && secondRefused && WorldTest.Count(player, wish) == 1 && guest && !guest.Sitting)
            {
                WorldTest.Ok("Skalde: nimmt genau ein " + dish + ", steht auf und singt " + songName + " (\"" + thanks + "\") – der Effekt wirkt beim Spieler " + $"{Vector3.Distance(player.transform.position, seatPosition):0} m entfernt; ein zweites Gericht nimmt er nicht");
            }
            else
            {
                WorldTest.Fail($"Skalde, richtiges Gericht: angenommen {accepted}, übrig {left} (soll 1), bedient {served}, Lieder {string.Join(",", songs)}, " + $"Dank '{thanks}', zweites abgefangen {secondRefused}, danach {WorldTest.Count(player, wish)}");
            }
            WorldTest.RemoveAll(player, wish);
            // Waits up to 17 s for the guest to disappear. Afterwards there must be no new drops
            // near the seat and no waiting guest within 30 m.
            yield return WaitGone(guest, 17f);
            yield return null;

            if (!guest && DropsNear(seatPosition) <= dropsBefore && !Guest.WaitingNear(seatPosition, 30f, false))
            {
                WorldTest.Ok("Skalde: nach dem Dank binnen 12 s fort, nichts bleibt liegen");
            }
            else
            {
                WorldTest.Fail($"Skalde: nach dem Dank noch da {(bool)guest}, liegengebliebene Items {DropsNear(seatPosition)} (vorher {dropsBefore})");
            }
            // The songs are removed from the player so the morning check at 447 can require that
            // none is active.
            foreach (string song in Guest.Songs)
            {
                seman.RemoveStatusEffect(song.GetStableHashCode(), true);
            }
            Quaternion facing = Quaternion.LookRotation(forward);
            // The total stack count is recorded so the morning visitor can be shown to take and
            // give nothing.
            int itemsBefore = inventory.GetAllItems().Sum(i => i.m_stack);
            // The fourth argument takes the same values as the look index used in the line-up at
            // 596.
            GuestVisitor morning = Guest.Summon(seatPosition, facing, wish, allowedWish.Item3, 1, false, false, false);
            if (!morning)
            {
                WorldTest.Fail("Skalde: ließ sich nicht herbeirufen");
                yield break;
            }
            yield return new WaitForSeconds(2.2f);

            // With the clock still at evening, the visitor must keep waiting. It must still wait 5
            // units before LeaveAt and be leaving 1 unit after it.
            bool waitsAtNight = morning.State == GuestVisitor.Waiting;
            Guest.ClockOverride = morning.LeaveAt - 5d;
            yield return new WaitForSeconds(1.2f);

            bool waitsBeforeLeave = morning && morning.State == GuestVisitor.Waiting;
            Guest.ClockOverride = morning.LeaveAt + 1d;
            yield return new WaitForSeconds(1.2f);

            bool leaves = morning && morning.State == GuestVisitor.Leaving;
            string farewell = morning ? morning.LastSaid : string.Empty;
            yield return WaitGone(morning, 12f);

            // A line with an insert ($1) is said with the dish in its place.
            bool fitting = Guest.Lines["leave"].Any(line => farewell.Contains(line.Replace("$1", dish)));
            if (waitsAtNight && waitsBeforeLeave && leaves && fitting && !morning
                && inventory.GetAllItems().Sum(i => i.m_stack) == itemsBefore && !Guest.Songs.Any(s => seman.HaveStatusEffect(s.GetStableHashCode())))
            {
                WorldTest.Ok($"Skalde: bleibt bis zum Morgen und geht 90 s nach Sonnenaufgang (\"{farewell}\") – ohne Lohn, ohne Strafe");
            }
            else
            {
                WorldTest.Fail($"Skalde, Morgen: wartet nachts {waitsAtNight}, kurz vor Abschied {waitsBeforeLeave}, geht {leaves}, Satz '{farewell}' " + $"passend {fitting}, fort {!morning}");
            }
            // A visitor summoned at evening, with the clock then jumped three days ahead, must
            // vanish within 3 s. If it is still there, it is dismissed so it cannot affect the
            // strike test.
            Guest.ClockOverride = evening;
            GuestVisitor overdue = Guest.Summon(seatPosition, facing, wish, allowedWish.Item3, 2, false, false, false);
            Guest.ClockOverride = evening + 3d * dayLength;
            yield return WaitGone(overdue, 3f);

            bool silentlyGone = !overdue;
            if (overdue)
            {
                overdue.Dismiss();
            }
            Guest.ClockOverride = evening;
            GuestVisitor struck = Guest.Summon(seatPosition, facing, wish, allowedWish.Item3, 3, false, false, false);
            yield return new WaitForSeconds(1f);

            if (struck)
            {
                // An empty HitData is enough. The visitor must answer with a line from
                // Lines["ouch"], turn Offended and be gone within 6.2 s, leaving no drops.
                struck.Damage(new HitData());
            }
            yield return new WaitForSeconds(0.4f);

            string ouch = struck ? struck.LastSaid : string.Empty;
            bool offended = struck && struck.State == GuestVisitor.Offended;
            yield return WaitGone(struck, 6.2f);
            yield return null;

            if (silentlyGone && offended && Guest.Lines["ouch"].Contains(ouch) && !struck && DropsNear(seatPosition) <= dropsBefore)
            {
                WorldTest.Ok("Skalde: ein Schlag vertreibt ihn (\"" + ouch + "\"), nichts fällt; ein längst überfälliger Gast verschwindet ohne Worte");
            }
            else
            {
                WorldTest.Fail($"Skalde, Schlag: beleidigt {offended}, Satz '{ouch}', fort {!struck}, Items {DropsNear(seatPosition)}; überfällig still fort {silentlyGone}");
            }
            // The loop runs over a copy of Instances, so dismissing visitors cannot disturb it.
            foreach (GuestVisitor visitor in GuestVisitor.Instances.ToList())
            {
                visitor.Dismiss();
            }
            yield return null;

            // The clock is still at evening from 466. With the day forgotten, chance at 1 and
            // AutoArrive on, the loop polls every frame for up to 6 s until any visitor exists.
            // Both overrides are reset straight after.
            Banish(spot, 60f);
            Guest.ForgetDay(fire);
            Guest.ChanceOverride = 1f;
            Guest.AutoArrive = true;
            float deadline = Time.time + 6f;
            while (GuestVisitor.Instances.Count == 0 && Time.time < deadline)
            {
                yield return null;
            }
            Guest.AutoArrive = false;
            Guest.ChanceOverride = null;
            GuestVisitor arrived = GuestVisitor.Instances.FirstOrDefault();
            // A self-arrived visitor passes if it is still walking in or already within 3.5 m of
            // the fire.
            if (arrived && (arrived.Walking || Vector3.Distance(arrived.transform.position, spot) < 3.5f))
            {
                WorldTest.Ok("Skalde: kommt von selbst über den Takt der Feuerstelle (" + arrived.DisplayName + " wünscht sich " + Guest.ItemName(arrived.Wish) + (arrived.Walking ? ", ist zu Fuß unterwegs" : string.Empty) + ")");
                arrived.Dismiss();
            }
            else
            {
                WorldTest.Fail("Skalde: kam nicht von selbst – Hindernis: " + (Guest.ArrivalBlock(fire, out _, out _) ?? "keines"));
            }
            yield return null;

            // The failure message calls FindSeat again only when DvergrReady is true, because &&
            // short-circuits.
            if (!Guest.DvergrReady || !Guest.FindSeat(fire.transform.position, out Vector3 dvergrSeat, out Quaternion dvergrRotation))
            {
                WorldTest.Fail($"Skalde, Dvergr: Prefab da {Guest.DvergrReady}, Platz am Feuer gefunden {Guest.DvergrReady && Guest.FindSeat(fire.transform.position, out _, out _)}");
            }
            else
            {
                Banish(spot, 60f);
                // Unlike the other summons, this one passes true as its second flag and uses the
                // Meadows tier with look 0.
                GuestVisitor dvergr = Guest.Summon(dvergrSeat, dvergrRotation, wish, LootTier.Meadows, 0, false, true, false);
                // The lines are read after 2.5 s, 6.5 s and 9.5 s more, so greeting, wish and
                // story each show in turn. The story must differ from the wish, and the Dvergr
                // must still be standing.
                yield return new WaitForSeconds(2.5f);

                string dvergrGreeting = dvergr ? dvergr.LastSaid : string.Empty;
                yield return new WaitForSeconds(6.5f);

                string dvergrWish = dvergr ? dvergr.LastSaid : string.Empty;
                yield return new WaitForSeconds(9.5f);

                string story = dvergr ? dvergr.LastSaid : string.Empty;
                bool dvergrStands = dvergr && !dvergr.Sitting;
                WorldTest.Photo("gast_dvergr", dvergrSeat + dvergrRotation * Vector3.forward * 2.2f + Vector3.up * 1.4f, dvergrSeat + Vector3.up * 1f, 50f);
                // ToDictionary requires the gift names and the idol names to be unique, or it
                // throws. The before-counts let 547 and 548 list only items that increased.
                Dictionary<string, int> before = Guest.DvergrGifts.ToDictionary(g => g.Item1, g => WorldTest.Count(player, g.Item1));
                Dictionary<string, int> idolsBefore = Refining.Idols.ToDictionary(i => i, i => WorldTest.Count(player, i));
                ItemDrop.ItemData dvergrDish = dvergr ? inventory.AddItem(wish, 1, 1, 0, 0L, string.Empty, false, false) : null;
                if (dvergrDish != null)
                {
                    // The dish is handed over directly rather than through Offer, because Offer
                    // always targets guest.
                    player.m_hovering = dvergr.gameObject;
                    player.UseItem(inventory, dvergrDish, false);
                }
                yield return new WaitForSeconds(0.8f);

                List<string> gifts = Guest.DvergrGifts.Where(g => WorldTest.Count(player, g.Item1) > before[g.Item1]).Select(g => g.Item1).ToList();
                List<string> idols = Refining.Idols.Where(i => WorldTest.Count(player, i) > idolsBefore[i]).ToList();
                string dvergrThanks = dvergr ? dvergr.LastSaid : string.Empty;
                string dvergrName = dvergr ? dvergr.DisplayName : string.Empty;
                // At least one gift must arrive, and exactly one idol whose name begins with
                // "Upgrader0".
                if (dvergr && dvergr.Dvergr && !Broken(dvergrName) && dvergrStands && Guest.DvergrTalk != null && dvergrGreeting.Length > 0
                    && dvergrWish.Contains(Guest.ItemName(wish)) && story.Length > 0 && story != dvergrWish && gifts.Count >= 1 && idols.Count == 1
                    && idols[0].StartsWith("Upgrader0", StringComparison.Ordinal) && dvergrThanks.Length > 0 && dvergrThanks != story && dvergr.State == GuestVisitor.Served)
                {
                    WorldTest.Ok("Skalde, Dvergr: " + dvergrName + " steht am Feuer, redet mit Gemurmel (\"" + dvergrGreeting + "\" – \"" + story + "\") und dankt mit " + string.Join(", ", gifts.Concat(idols)) + " (\"" + dvergrThanks + "\"); Foto gast_dvergr");
                }
                else
                {
                    WorldTest.Fail($"Skalde, Dvergr: da {(bool)dvergr}, Name '{dvergrName}', steht {dvergrStands}, Gemurmel {Guest.DvergrTalk != null}, Gruß '{dvergrGreeting}', " + "Wunsch '" + dvergrWish + "', Geschichte '" + story + "', Geschenke [" + string.Join(", ", gifts) + "], Idole [" + string.Join(", ", idols) + "], Dank '" + dvergrThanks + "'");
                }
                if (dvergr)
                {
                    dvergr.Dismiss();
                }
                // Every gift, idol and leftover dish is removed, so nothing carries over into the
                // herbalist check.
                foreach (string gift in Guest.DvergrGifts.Select(g => g.Item1).Concat(Refining.Idols))
                {
                    WorldTest.RemoveAll(player, gift);
                }
                WorldTest.RemoveAll(player, wish);
                yield return null;
            }
            // The herbalist check runs at the same fire while both benches are still standing;
            // they are destroyed after it.
            yield return CheckHerbalist(player, fire);

            foreach (GameObject benchObject in benches)
            {
                spawned.Remove(benchObject);
                if (benchObject)
                {
                    ZNetScene.instance.Destroy(benchObject);
                }
            }
            yield return null;

            List<GuestVisitor> looks = new List<GuestVisitor>();
            // middle lies 9 m from the fire on the seat's side, at ground height. Seven trampled
            // discs cover offsets from -4.5 m to +4.5 m along right, 1.5 m apart.
            Vector3 middle = spot - forward * 9f;
            middle.y = ZoneSystem.instance.GetGroundHeight(middle);
            WorldTest.Clear(middle, 7f);
            WorldTest.Clear(middle - forward * 4f, 5f);
            Trample(Enumerable.Range(-3, 7).SelectMany(i => Disc(middle + right * (i * 1.5f), 1.5f, 0.75f)));
            yield return new WaitForSeconds(1f);

            for (int look = 0; look < Guest.Looks.Length; look++)
            {
                // The looks are centred on middle, 1.5 m apart. Example: five looks stand at -3,
                // -1.5, 0, 1.5 and 3 m; four stand at -2.25, -0.75, 0.75 and 2.25 m thanks to the
                // float division.
                Vector3 at = middle + right * ((look - (Guest.Looks.Length - 1) / 2f) * 1.5f);
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                // Facing -forward turns each figure toward the camera point at 600.
                looks.Add(Guest.Summon(at, Quaternion.LookRotation(-forward), wish, allowedWish.Item3, look, false, false, false));
            }
            yield return new WaitForSeconds(3.3f);

            Vector3 view = middle - forward * 5.4f + Vector3.up * 1.5f;
            // The standing photo comes after 3.3 s and the sitting one 4.5 s later.
            WorldTest.Photo("gast_gestalten", view, middle + Vector3.up * 0.95f, 55f);
            yield return new WaitForSeconds(4.5f);

            WorldTest.Photo("gast_gestalten_sitzend", view, middle + Vector3.up * 0.6f, 55f);
            // A summon that failed counts toward neither names nor dressed, so both must equal
            // Looks.Length. "Dressed" means at least three renderers.
            int names = looks.Where(g => g).Select(g => g.DisplayName).Distinct().Count();
            int dressed = looks.Count(g => g && g.GetComponentsInChildren<Renderer>().Length >= 3);
            if (names == Guest.Looks.Length && dressed == Guest.Looks.Length)
            {
                WorldTest.Ok($"Skalde: {names} Gestalten mit eigenem Namen und Kleidern (Fotos gast_gestalten)");
            }
            else
            {
                WorldTest.Fail($"Skalde, Gestalten: {names} Namen, {dressed} angezogen von {Guest.Looks.Length}");
            }
            foreach (GuestVisitor visitor in looks)
            {
                if (visitor)
                {
                    visitor.Dismiss();
                }
            }
            yield return new WaitForSeconds(0.5f);

            // Compares the main fire's block reason with the expected one, where null means free.
            // A mismatch is recorded in steps, with null shown as "frei", and is judged later
            // instead of failing at once.
            void Expect(string label, string expected)
            {
                string found = Guest.ArrivalBlock(fire, out _, out _);
                if (found != expected)
                {
                    steps.Add(label + ": '" + (found ?? "frei") + "'");
                }
            }

            // Sets the player's hovered object to the guest from 236, so UseItem hands the item to
            // that guest. The item is taken from the inventory captured at 350.
            void Offer(ItemDrop.ItemData item)
            {
                player.m_hovering = guest.gameObject;
                player.UseItem(inventory, item, false);
            }
        }
    }
}
