/*
 * Runs an in-world coroutine check of the hidden special items in Content.Mysteries. It first
 * checks that each one has item data, a first icon, and a translated name and description. It then
 * goes through the items by number and tests how each is found and what it does when held or worn.
 * Each section places its own props (roof, cauldron, chests, forge, boars), calls the game hooks
 * directly, compares the results with expected numbers and reference items, takes a photo and
 * removes what it made. Results go through the local Ok helper into a list of passed numbers and a
 * list of problem texts, which the last step turns into one WorldTest.Ok or WorldTest.Fail. All
 * sections share the player, its inventory and its status effects, so each one resets the unique
 * keys, m_customData counters and items it relies on, and undoes its equips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elvatec.Content;
using UnityEngine;


namespace Elvatec.Dev
{
    internal static partial class WorldTestOrchard
    {
        // Verborgene Sondergegenstände: Vollständigkeit, Fundweg und Wirkung.
        private static IEnumerator CheckMysteries(Player player)
        {
            // The inventory and status-effect manager are fetched once and reused by every section
            // below, including the fill-up loops and the speed and jump measurements.
            Inventory inventar = player.GetInventory();
            SEMan seman = player.GetSEMan();
            // problems collects failure texts and good collects the numbers whose Ok check passed;
            // a failing section never stops the coroutine, so every number is tried and both lists
            // feed the closing report.
            var problems = new List<string>();
            var good = new List<string>();

            // A pass adds the number, formatted with the invariant culture, to good; a failure
            // adds "Nr. n: detail" to the list passed by ref, and every call here passes the outer
            // problems list.
            void Ok(int number, bool ok, string detail, ref List<string> problems)
            {
                if (ok) good.Add(number.ToString(CultureInfo.InvariantCulture));
                else problems.Add($"Nr. {number}: {detail}");
            }

            // Hebt die Kochkunst an und liefert, um wie viel der Zähler km_myst_2n dabei gestiegen ist.
            int CookCount(float value, ref List<string> problems)
            {
                int before = Content.Mysteries.Counter(player, "km_myst_2n");
                player.RaiseSkill(Skills.SkillType.Cooking, value);
                return Content.Mysteries.Counter(player, "km_myst_2n") - before;
            }

            // Summe aller Tropf-Einträge zu einem Gegenstand aus 40 Würfen.
            int DropCount(string prefab, ref CharacterDrop drops)
            {
                // GenerateDropList rolls again on each call, so 40 rolls make an occasional drop
                // show up; entries whose prefab is missing fail the Unity truthiness check and are
                // skipped, and stack amounts (Value) are summed rather than entries counted.
                int total = 0;
                for (int i = 0; i < 40; i++)
                    total += drops.GenerateDropList().Where(p => p.Key && p.Key.name == prefab).Sum(p => p.Value);
                return total;
            }

            // Wie viele Holzpfeile shots Schüsse mit weapon verbrauchen.
            int ArrowsUsed(ItemDrop.ItemData weapon, int shots, ref List<string> problems)
            {
                // Arrows are counted in the player's inventory before and after, so the result is
                // how many were taken from there across all shots.
                int before = WorldTest.Count(player, "ArrowWood");
                // The shared attack is cloned, and the character and weapon are set on the copy,
                // so that UseAmmo can run for this weapon without starting a swing or shot.
                Attack attack = weapon.m_shared.m_attack.Clone();
                attack.m_character = player;
                attack.m_weapon = weapon;
                for (int i = 0; i < shots; i++)
                {
                    // The ammo item handed back is not used; only the change in the inventory
                    // count matters.
                    ItemDrop.ItemData ammo = default;
                    attack.UseAmmo(out ammo);
                }
                return before - WorldTest.Count(player, "ArrowWood");
            }

            // An entry counts as incomplete when it has no shared item data, no icons, a missing
            // first icon, or a name or description that still starts with "[" after localisation;
            // the first tuple element is reported.
            var unvollstaendig = Content.Mysteries.All.Where(a => { var s = Shared(a.Item2); return s == null || s.m_icons.Length == 0 || !s.m_icons[0] || Localization.instance.Localize(s.m_name).StartsWith("[", StringComparison.Ordinal) || Localization.instance.Localize(s.m_description).StartsWith("[", StringComparison.Ordinal); }).Select(a => a.Item1).ToList();
            if (unvollstaendig.Count > 0) problems.Add("unvollständig (Item, Text oder Icon): Nr. " + String.Join(", ", unvollstaendig));

            // All sections are laid out relative to deck, so the player is moved there first and
            // given a moment before anything is placed.
            Move(player, deck + new Vector3(-10f, 0.297f, 6f));
            yield return new WaitForSeconds(0.3f);

            // Nr. 1: Porridge unter Dach und im Freien
            {
                // A workbench and two roof pieces facing opposite ways form a covered spot around
                // x 9, z -3 to -5; the pieces are kept in a list so Remove can take them down at
                // the end of the section.
                var bauten = new List<GameObject> {
                    Put("piece_workbench", new Vector3(6f, FloorTop, -3f), 0f),
                    Put("wood_roof", new Vector3(9f, 2.4f, -3f), 0f),
                    Put("wood_roof", new Vector3(9f, 2.4f, -5f), 180f)};
                yield return new WaitForSeconds(1.0f);

                // The covered spot lies under the roof pieces, and the open spot is 6.6 units
                // further along z; both get an instance of the first prefab in
                // Content.Mysteries.Porridge.
                Vector3 unter = deck + new Vector3(9.0f, 0.397f, -3.6f);
                Vector3 frei = deck + new Vector3(9.0f, 0.397f, 3.0f);
                GameObject nahrung = ZNetScene.instance.GetPrefab(Content.Mysteries.Porridge.First());
                GameObject gabe = UnityEngine.Object.Instantiate(nahrung, unter, Quaternion.identity);
                GameObject verworfen = UnityEngine.Object.Instantiate(nahrung, frei, Quaternion.identity);
                Spawned.Add(gabe);
                Spawned.Add(verworfen);
                yield return new WaitForSeconds(1.5f);

                // The Unity truthiness checks turn a porridge instance that is already gone into
                // false instead of reading a destroyed transform.
                bool unterDach = gabe && Content.Mysteries.TomteLikes(gabe.transform.position);
                bool freiAbseits = verworfen && !Content.Mysteries.TomteLikes(verworfen.transform.position);
                // Morning is called directly instead of waiting for a game morning; its returned
                // visit count must be exactly 1, matching the one accepted offering.
                int besucht = Content.Mysteries.Morning();
                yield return new WaitForSeconds(0.5f);
                // After half a second, exactly one KM_TomteCap must lie within 3 units of the
                // covered spot, the covered porridge must be gone, and the one in the open must
                // still exist.
                int lohn = OnGround("KM_TomteCap", unter, 3f);
                // == binds tighter than &, so the first part reads unterDach & freiAbseits &
                // (besucht == 1); the non-short-circuit & here only combines bools that are
                // already computed.
                Ok(1, unterDach & freiAbseits & besucht == 1 && lohn == 1 && !gabe && verworfen,
                    $"Platz unter Dach erkannt {unterDach}, im Freien abgelehnt {freiAbseits}, " +
                    $"Besuche {besucht} (soll 1), Lohn liegt da {lohn}, " +
                    $"Gabe genommen {!gabe}, die im Freien blieb {verworfen != null}", ref problems);
                WorldTest.Photo("geheim_1", unter + new Vector3(0.9f, 0.8f, 1.6f),
                    unter + Vector3.down * 0.15f, 35f);
                Remove(bauten);
                // Clearing drops within 30 units of deck removes the cap and the leftover porridge
                // before the later OnGround checks near the player.
                RemoveDrops(deck, 30f);
            }

            // Nr. 2: die Kelle am Kessel
            {
                // The unique key and any ladle left from an earlier run are removed first;
                // otherwise the "no ladle yet" checks below would fail.
                player.RemoveUniqueKey("km_myst_2");
                WorldTest.RemoveAll(player, "KM_CooksLadle");

                // The crafting skill is read from the cauldron prefab, not the placed piece, so
                // this check does not depend on the placement succeeding.
                Skills.SkillType? kesselSkill = ZNetScene.instance.GetPrefab("piece_cauldron")
                    ?.GetComponent<CraftingStation>()?.m_craftingSkill;
                GameObject kessel = Put("piece_cauldron", new Vector3(3.0f, FloorTop, -6f), 0f);
                yield return new WaitForSeconds(0.5f);
                CraftingStation kochstelle = kessel ? kessel.GetComponent<CraftingStation>() : null;
                // With the counter removed, the four raises start from zero; the expected counts
                // for 0.4, 0.6, 1.0 and 5.0 are 0, 1, 1 and 5.
                player.m_customData.Remove("km_myst_2n");
                int[] gezaehlt =
                {
                    CookCount(0.4f, ref problems),
                    CookCount(0.6f, ref problems),
                    CookCount(1.0f, ref problems),
                    CookCount(5.0f, ref problems),
                };
                // While KM_SE_Scullion is active, raises of 0.4 and 1.0 must again count 0 and 1,
                // so the buff must not change how the counter grows; it is removed right after.
                int scullion = "KM_SE_Scullion".GetStableHashCode();
                seman.AddStatusEffect(scullion, true, 0, 0f, (short)-1);
                bool buffAktiv = seman.HaveStatusEffect(scullion);
                int[] gezaehltMitBuff = {
                    CookCount(0.4f, ref problems),
                    CookCount(1.0f, ref problems)};
                seman.RemoveStatusEffect(scullion, true);
                bool zaehltRichtig = gezaehlt.SequenceEqual(new[] { 0, 1, 1, 5 }) && buffAktiv &&
                                gezaehltMitBuff.SequenceEqual(new[] { 0, 1 });
                // The counter is preset to 118 so that the following raises reach
                // Content.Mysteries.LadleStirs; from here on the test checks where the ladle may
                // be granted.
                player.m_customData["km_myst_2n"] = 118.ToString(CultureInfo.InvariantCulture);
                // No crafting station is set yet, so Practised must report false, and no ladle may
                // be in the inventory.
                bool abseitsGeuebt = Content.Mysteries.Practised(player, Skills.SkillType.Cooking, 1f);
                int fernab = WorldTest.Count(player, "KM_CooksLadle");

                // Two 0.6 raises away from the cauldron must bring the counter exactly to
                // LadleStirs without granting the ladle or the key; the goal is held, not passed.
                player.RaiseSkill(Skills.SkillType.Cooking, 0.6f);
                player.RaiseSkill(Skills.SkillType.Cooking, 0.6f);
                bool fernZielMissed = WorldTest.Count(player, "KM_CooksLadle") == 0
                    && !player.HaveUniqueKey("km_myst_2") && Content.Mysteries.Counter(player, "km_myst_2n") == Content.Mysteries.LadleStirs;

                var fuellung = new List<ItemDrop.ItemData>();
                // Every free slot is filled with single clubs so the reward has nowhere to go; the
                // cap of 100 and the null check end the loop if slots never run out or AddItem
                // refuses an item.
                while (inventar.HaveEmptySlot() && fuellung.Count < 100)
                {
                    ItemDrop.ItemData e = inventar.AddItem("Club", 1, 1, 0, 0L, "", false, false);
                    if (e == null) break;
                    fuellung.Add(e);
                }

                bool voll = !inventar.HaveEmptySlot();

                // At the cauldron with a full inventory, a raise must grant nothing and drop
                // nothing within 6 units, and the counter must stay at LadleStirs, so the reward
                // is still pending.
                player.SetCraftingStation(kochstelle);
                player.RaiseSkill(Skills.SkillType.Cooking, 1.0f);
                bool nahVolleMissed = WorldTest.Count(player, "KM_CooksLadle") == 0
                    && !player.HaveUniqueKey("km_myst_2") && Content.Mysteries.Counter(player, "km_myst_2n") == Content.Mysteries.LadleStirs
                    && OnGround("KM_CooksLadle", player.transform.position, 6f) == 0;

                // Exactly one slot is freed, which is just enough room for the ladle.
                if (fuellung.Count > 0)
                {
                    inventar.RemoveItem(fuellung[0]);
                    fuellung.RemoveAt(0);
                }

                // With one slot free, this raise must place exactly one ladle and set km_myst_2;
                // the following 5-point raise must not add a second one.
                player.RaiseSkill(Skills.SkillType.Cooking, 1.0f);

                int erste = WorldTest.Count(player, "KM_CooksLadle");
                bool schluessel = player.HaveUniqueKey("km_myst_2");
                player.RaiseSkill(Skills.SkillType.Cooking, 5.0f);
                int danach = WorldTest.Count(player, "KM_CooksLadle");

                // Clearing the station keeps it from applying to any later skill raise.
                player.SetCraftingStation(null);

                // The remaining clubs and the cauldron are removed before the boar test, so the
                // inventory has room and the ladle is the only item of interest.
                foreach (ItemDrop.ItemData i in fuellung) inventar.RemoveItem(i);
                Remove(new[] { kessel });

                GameObject eber = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"),
                    deck + new Vector3(8.0f, 1.0f, 5.0f), Quaternion.identity);
                Spawned.Add(eber);
                // The boar is given two frames before its CharacterDrop is read and its last hit
                // is set.
                yield return null;
                yield return null;
                CharacterDrop drops = eber.GetComponent<CharacterDrop>();
                // The player is set as the attacker of the last hit before any drop roll, so the
                // rolls with and without the ladle differ only in what the player holds.
                eber.GetComponent<Character>().m_lastHit = new HitData { m_attacker = player.GetZDOID() };

                // Without the ladle the boar must drop raw meat and no cooked meat; with it
                // equipped, both counts must flip: no raw meat and some cooked meat.
                int roh = DropCount("RawMeat", ref drops);
                int gar = DropCount("CookedMeat", ref drops);
                // The ladle was added by the skill raise, not by this code, so it is found by its
                // drop prefab name; if it is missing, nothing is equipped and the with-ladle
                // counts fail.
                ItemDrop.ItemData kelle = inventar.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "KM_CooksLadle");
                if (kelle != null) player.EquipItem(kelle, false);
                yield return new WaitForSeconds(1.2f);

                int rohMitKelle = DropCount("RawMeat", ref drops);
                int garMitKelle = DropCount("CookedMeat", ref drops);
                WorldTest.Photo("geheim_2",
                    player.transform.position + player.transform.right * 1.7f + player.transform.forward * 0.9f + Vector3.up * 1.3f,
                    player.transform.position + player.transform.right * 0.25f + Vector3.up * 1.05f, 45f);
                var kellenDaten = Shared("KM_CooksLadle");
                var referenz = Shared("MaceBronze");
                // The ladle must deal less total damage than MaceBronze and must not use
                // durability; a missing item for either gives false.
                bool schwach = kellenDaten != null && referenz != null
                    && kellenDaten.m_damages.GetTotalDamage() < referenz.m_damages.GetTotalDamage()
                    && !kellenDaten.m_useDurability;
                Ok(2, kesselSkill == Skills.SkillType.Cooking && zaehltRichtig && !abseitsGeuebt && fernab == 0 && fernZielMissed
                    && voll && nahVolleMissed && erste == 1 && schluessel && danach == 1 && player.HaveUniqueKey("km_myst_2")
                    && roh > 0 && gar == 0 && rohMitKelle == 0 && garMitKelle > 0 && schwach,
                    $"Kessel übt {kesselSkill}, gezählt {string.Join("/", gezaehlt)} (soll 0/1/1/5), " +
                    $"mit Buff {buffAktiv}: {string.Join("/", gezaehltMitBuff)} (soll 0/1), " +
                    $"vor der Schwelle {abseitsGeuebt}/{fernab}, am Ziel abseits vom Kessel gewartet {fernZielMissed}, " +
                    $"am Kessel mit vollem Gepäck ({voll}) gewartet {nahVolleMissed}, " +
                    $"mit Platz {erste}, Schlüssel {schluessel}, danach {danach}, ohne: roh {roh}/gar {gar}, " +
                    $"in der Hand: roh {rohMitKelle}/gar {garMitKelle}, unter der Referenz und unverwüstlich {schwach}", ref problems);
                // Cleanup removes the ladle, its key and its counter, so a repeat run starts from
                // the same state.
                if (kelle != null) player.UnequipItem(kelle, false);
                ZNetScene.instance.Destroy(eber);
                Spawned.Remove(eber);
                WorldTest.RemoveAll(player, "KM_CooksLadle");
                player.RemoveUniqueKey("km_myst_2");
                player.m_customData.Remove("km_myst_2n");
            }

            // Nr. 3: der Bogen in der Truhe und sein Verbrauch
            {
                // A troll cave chest and a meadows chest are placed two units apart and given two
                // frames before their Container components are read.
                GameObject hoehle = Put("TreasureChest_trollcave", new Vector3(6f, FloorTop, 2f), 0f);
                GameObject wiese = Put("TreasureChest_meadows", new Vector3(8f, FloorTop, 2f), 0f);
                yield return null;
                yield return null;
                Container inHoehle = hoehle ? hoehle.GetComponent<Container>() : null;
                Container aufWiese = wiese ? wiese.GetComponent<Container>() : null;
                // Bows already in the cave chest are counted first, so that the check is that
                // exactly one bow is added, whatever the chest held at spawn.
                int vorher = inHoehle ? inHoehle.GetInventory().GetAllItems().Count(i => i.m_dropPrefab && i.m_dropPrefab.name == "KM_GusirsBow") : 0;
                // The second argument of StockChest acts as the roll: 0.21000001 must miss and 0
                // must hit in the cave chest, while 0 must add nothing to the meadows chest.
                bool daneben = inHoehle && !Content.Mysteries.StockChest(inHoehle, 0.21000001f);
                bool treffer = inHoehle && Content.Mysteries.StockChest(inHoehle, 0f);
                bool falscherOrt = aufWiese && Content.Mysteries.StockChest(aufWiese, 0f);
                int nachher = inHoehle ? inHoehle.GetInventory().GetAllItems().Count(i => i.m_dropPrefab && i.m_dropPrefab.name == "KM_GusirsBow") : 0;
                // Existing arrows are removed and 300 are added; 50 shots with the plain bow plus
                // at most 200 with Gusir's bow use at most 250, so the stock cannot run out and
                // cap the count.
                WorldTest.RemoveAll(player, "ArrowWood");
                ItemDrop.ItemData gusir = inventar.AddItem("KM_GusirsBow", 1, 1, 0, 0L, "", false, false);
                ItemDrop.ItemData bogen = inventar.AddItem("Bow", 1, 1, 0, 0L, "", false, false);
                inventar.AddItem("ArrowWood", 100, 1, 0, 0L, "", false, false);
                inventar.AddItem("ArrowWood", 100, 1, 0, 0L, "", false, false);
                inventar.AddItem("ArrowWood", 100, 1, 0, 0L, "", false, false);
                // -1 marks a bow that could not be added and fails the checks; the plain bow must
                // use exactly one arrow per shot.
                int normal = bogen != null ? ArrowsUsed(bogen, 50, ref problems) : -1;
                int damit = gusir != null ? ArrowsUsed(gusir, 200, ref problems) : -1;
                // Gusir's bow is expected to use an arrow on about 60% of shots: 200 × 0.6 = 120,
                // and anything strictly between 90 and 150 passes.
                float erwartet = 200 * 0.6f;
                var gusirDaten = Shared("KM_GusirsBow");
                var fein = Shared("BowFineWood");
                var einfach = Shared("Bow");
                // Pierce damage must lie strictly between Bow and BowFineWood, and the bow must
                // not use durability.
                bool zwischen = gusirDaten != null && fein != null && einfach != null
                    && gusirDaten.m_damages.m_pierce < fein.m_damages.m_pierce
                    && gusirDaten.m_damages.m_pierce > einfach.m_damages.m_pierce
                    && !gusirDaten.m_useDurability;
                if (gusir != null)
                {
                    player.EquipItem(gusir, false);
                    yield return new WaitForSeconds(1.2f);
                    WorldTest.Photo("geheim_3",
                        player.transform.position + player.transform.right * 1.7f + player.transform.forward * 0.9f + Vector3.up * 1.3f,
                        player.transform.position + player.transform.right * 0.25f + Vector3.up * 1.05f, 45f);
                    player.UnequipItem(gusir, false);
                }
                // nachher == vorher + 1 holds only if one bow was added overall across all three
                // StockChest calls.
                Ok(3, daneben && treffer && !falscherOrt && nachher == vorher + 1 && normal == 50
                    && damit > erwartet - 30f && damit < erwartet + 30f && zwischen,
                    $"Wurf daneben {daneben}, Treffer {treffer}, falscher Ort {falscherOrt}, im Behälter {vorher}→{nachher}, " +
                    $"Verbrauch normal {normal}/50, " +
                    $"damit {damit}/200 (erwartet etwa {erwartet:0}), zwischen den Referenzen {zwischen}", ref problems);
                WorldTest.RemoveAll(player, "ArrowWood");
                WorldTest.RemoveAll(player, "KM_GusirsBow");
                WorldTest.RemoveAll(player, "Bow");
                Remove(new[] { hoehle, wiese });
            }

            // Rezepte aus den Einfällen, Schild und Fessel
            {
                // The forge is the station at which the learned recipes must appear; the wait lets
                // the placed piece settle before its CraftingStation is read.
                GameObject esse = Put("forge", new Vector3(6f, FloorTop, -6f), 0f);
                yield return new WaitForSeconds(0.8f);
                CraftingStation schmiede = esse ? esse.GetComponent<CraftingStation>() : null;
                var rezepte = new List<Recipe>();
                // For each idea, the unique key and all its Held items are removed first, so
                // learning starts from nothing.
                foreach (Content.Mysteries.Idea idee in Content.Mysteries.Ideas)
                {
                    player.RemoveUniqueKey(idee.Key);
                    foreach (string teil in idee.Held) WorldTest.RemoveAll(player, teil);
                    Recipe rezept = Content.Mysteries.RecipeOf(idee);
                    // The recipe must exist, be disabled, name a crafting station, have exactly as
                    // many resources as idea.Cost, and reference only resolved items.
                    bool vollstaendig = rezept && !rezept.m_enabled && rezept.m_craftingStation
                        && rezept.m_resources.Length == idee.Cost.Length
                        && rezept.m_resources.All(r => r.m_resItem && !Unresolved(r.m_resItem.gameObject));
                    // m_currentStation is set directly around each GetAvailableRecipes call and
                    // cleared again, so each listing reflects either the forge or no station at
                    // all.
                    player.m_currentStation = schmiede;
                    player.GetAvailableRecipes(ref rezepte);
                    bool verborgen = !rezepte.Contains(rezept);
                    player.m_currentStation = null;
                    // All Held items but the last are added, and the key must not be set yet;
                    // adding the last one must set it, so Held needs at least one entry.
                    for (int n = 0; n < idee.Held.Length - 1; n++)
                        inventar.AddItem(idee.Held[n], 1, 1, 0, 0L, "", false, false);
                    bool nochNicht = !player.HaveUniqueKey(idee.Key);
                    inventar.AddItem(idee.Held[idee.Held.Length - 1], 1, 1, 0, 0L, "", false, false);
                    bool gelernt = player.HaveUniqueKey(idee.Key);
                    player.m_currentStation = schmiede;
                    player.GetAvailableRecipes(ref rezepte);
                    bool gelistet = rezepte.Contains(rezept);
                    player.m_currentStation = null;
                    // With no station, the recipe must not be listed.
                    player.GetAvailableRecipes(ref rezepte);
                    bool nurDort = !rezepte.Contains(rezept);
                    // After the Held items are taken away, the recipe must still be listed at the
                    // forge, so once the key is set, knowledge does not depend on holding the
                    // parts.
                    foreach (string teil in idee.Held) WorldTest.RemoveAll(player, teil);
                    player.m_currentStation = schmiede;
                    player.GetAvailableRecipes(ref rezepte);
                    bool bleibt = rezepte.Contains(rezept);
                    player.m_currentStation = null;
                    Ok(idee.Number, vollstaendig && verborgen && nochNicht && gelernt && gelistet && nurDort && bleibt,
                        $"Rezept vollständig und abgeschaltet {vollstaendig}, vorher verborgen {verborgen}, " +
                        $"unvollständig noch nichts {nochNicht}, vollständig gelernt {gelernt}, " +
                        $"an der Station gelistet {gelistet}, nur dort {nurDort}, bleibt {bleibt}", ref problems);
                    // The key is removed again so that later runs start with the recipe hidden.
                    player.RemoveUniqueKey(idee.Key);
                }
                Remove(new[] { esse });

                var svalinn = Shared("KM_Svalinn");
                var silber = Shared("ShieldSilver");
                var gebaendert = Shared("ShieldBanded");
                // The pattern match gives false when svalinn is null or its equip effect is not
                // SE_Stats; a fire Resistant modifier is required.
                bool wirkung = svalinn?.m_equipStatusEffect is SE_Stats stats && stats.m_mods.Any(m =>
                    m.m_type == HitData.DamageType.Fire && m.m_modifier == HitData.DamageModifier.Resistant);
                // These shield checks only add a problem text and do not report to good; block
                // power must lie strictly between ShieldBanded and ShieldSilver.
                if (svalinn == null || silber == null || gebaendert == null || !wirkung
                    || svalinn.m_blockPower >= silber.m_blockPower || svalinn.m_blockPower <= gebaendert.m_blockPower)
                {
                    problems.Add(string.Format("Nr. 4: Wirkung {0}, Stärke {1:0} zwischen den Referenzen {2:0} und {3:0}?",
                        wirkung, svalinn?.m_blockPower, gebaendert?.m_blockPower, silber?.m_blockPower));
                }

                var gleipnir = Shared("KM_Gleipnir");
                int fessel = "KM_SE_Fettered".GetStableHashCode();
                GameObject eber = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"),
                    deck + new Vector3(8.0f, 1.0f, 5.0f), Quaternion.identity);
                Spawned.Add(eber);
                yield return null;
                yield return null;
                Character tier = eber.GetComponent<Character>();
                // Speed is measured from a base of 10 with and without the fetter effect on a
                // freshly spawned boar; fettered it must be about 3.0 (10 × 0.3).
                float ungebunden = 10f;
                tier.GetSEMan().ApplyStatusEffectSpeedMods(ref ungebunden, Vector3.forward);
                tier.GetSEMan().AddStatusEffect(fessel, true, 0, 0f, (short)-1);
                float gefesselt = 10f;
                tier.GetSEMan().ApplyStatusEffectSpeedMods(ref gefesselt, Vector3.forward);
                // m_boss is set only for one measurement and then restored; as a boss the boar
                // must keep its unfettered speed within 0.05.
                bool warBoss = tier.m_boss;
                tier.m_boss = true;
                float alsBoss = 10f;
                tier.GetSEMan().ApplyStatusEffectSpeedMods(ref alsBoss, Vector3.forward);
                tier.m_boss = warBoss;
                // Gleipnir must carry this fetter as its attack effect, ObjectDB must hold it as
                // SE_Fetter, and the total damage must be at most 15.01.
                if (!(gleipnir != null && gleipnir.m_attackStatusEffect
                      && gleipnir.m_attackStatusEffect.NameHash() == fessel
                      && ObjectDB.instance.GetStatusEffect(fessel) is SE_Fetter
                      && Mathf.Abs(gefesselt - ungebunden * 0.3f) < 0.05f
                      && Mathf.Abs(alsBoss - ungebunden) < 0.05f
                      && gleipnir.m_damages.GetTotalDamage() <= 15.01f))
                {
                    // The (bool) cast uses Unity's Object-to-bool conversion, which gives false
                    // for a null effect, so the message also works when Gleipnir is missing.
                    problems.Add(string.Format("Nr. 7: Wirkung – Tempo {0:0.0} → {1:0.0} (Ausnahme {2:0.0}), Zustand am Stück {3}",
                        ungebunden, gefesselt, alsBoss, (bool)(gleipnir?.m_attackStatusEffect)));
                }
                ZNetScene.instance.Destroy(eber);
                Spawned.Remove(eber);
            }

            // Nr. 5: der Gurt beim Reiten
            {
                player.RemoveUniqueKey("km_myst_5");
                WorldTest.RemoveAll(player, "KM_SleipnirsGirth");
                // Starting from 298, three 1-point Ride raises must give no girth, then exactly
                // one girth, then still one; the girth appears on the second raise.
                player.m_customData["km_myst_5n"] = 298.ToString(CultureInfo.InvariantCulture);
                player.RaiseSkill(Skills.SkillType.Ride, 1f);
                int vorSchwelle = WorldTest.Count(player, "KM_SleipnirsGirth");
                player.RaiseSkill(Skills.SkillType.Ride, 1f);
                int anSchwelle = WorldTest.Count(player, "KM_SleipnirsGirth");
                player.RaiseSkill(Skills.SkillType.Ride, 1f);
                int danach = WorldTest.Count(player, "KM_SleipnirsGirth");
                yield return null;

                WorldTest.RemoveAll(player, "KM_SleipnirsGirth");
                player.RemoveUniqueKey("km_myst_5");
                // With the counter at 299 and a full inventory, the next raise must hold the
                // reward back: no girth in the inventory or within 6 units on the ground, no key,
                // and the counter at GallopSeconds.
                player.m_customData["km_myst_5n"] = 299.ToString(CultureInfo.InvariantCulture);
                var fuellung = new List<ItemDrop.ItemData>();
                while (inventar.HaveEmptySlot() && fuellung.Count < 100)
                {
                    ItemDrop.ItemData e = inventar.AddItem("Club", 1, 1, 0, 0L, "", false, false);
                    if (e == null) break;
                    fuellung.Add(e);
                }
                bool voll = !inventar.HaveEmptySlot();
                player.RaiseSkill(Skills.SkillType.Ride, 1f);
                bool gewartet = WorldTest.Count(player, "KM_SleipnirsGirth") == 0
                    && !player.HaveUniqueKey("km_myst_5") && Content.Mysteries.Counter(player, "km_myst_5n") == Content.Mysteries.GallopSeconds
                    && OnGround("KM_SleipnirsGirth", player.transform.position, 6f) == 0;
                foreach (ItemDrop.ItemData i in fuellung) inventar.RemoveItem(i);
                // Once the clubs are removed, the next raise must add the girth and set km_myst_5.
                player.RaiseSkill(Skills.SkillType.Ride, 1f);
                bool mitPlatz = WorldTest.Count(player, "KM_SleipnirsGirth") == 1 && player.HaveUniqueKey("km_myst_5");
                ItemDrop.ItemData gurt = inventar.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "KM_SleipnirsGirth");
                // Speed is measured from 10 before and after equipping; KM_SE_EightLegs must be
                // active, and the ratio must be 1.08 within 0.05, e.g. 10 → 10.8.
                float tempoOhne = 10f;
                seman.ApplyStatusEffectSpeedMods(ref tempoOhne, Vector3.forward);
                if (gurt != null) player.EquipItem(gurt, false);
                yield return new WaitForSeconds(1.2f);

                float tempoMit = 10f;
                seman.ApplyStatusEffectSpeedMods(ref tempoMit, Vector3.forward);
                bool aktiv = seman.HaveStatusEffect("KM_SE_EightLegs".GetStableHashCode());
                WorldTest.Photo("geheim_5",
                    player.transform.position + player.transform.forward * 2.2f + Vector3.up * 1.1f,
                    player.transform.position + Vector3.up * 0.95f, 40f);
                Ok(5, vorSchwelle == 0 && anSchwelle == 1 && danach == 1 && voll && gewartet && mitPlatz && aktiv
                    && Mathf.Abs(tempoMit - tempoOhne * 1.08f) < 0.05f,
                    $"vor der Schwelle {vorSchwelle}, an der Schwelle {anSchwelle}, danach {danach}, " +
                    $"mit vollem Gepäck ({voll}) gewartet {gewartet}, mit Platz {mitPlatz}, " +
                    $"Wirkung aktiv {aktiv}: Tempo {tempoOhne:0.00} → {tempoMit:0.00}", ref problems);
                if (gurt != null) player.UnequipItem(gurt, false);
                WorldTest.RemoveAll(player, "KM_SleipnirsGirth");
                player.RemoveUniqueKey("km_myst_5");
                player.m_customData.Remove("km_myst_5n");
            }

            // Nr. 6: der Mantel aus den Bäumen
            {
                int funde = 0;
                int anderswo = 0;
                // Each listed tree gets an equal share of 3000 simulated drop rolls; a missing
                // tree is reported, and its share is not rolled.
                foreach (string quelle in Content.Mysteries.CloakTrees)
                {
                    TreeBase baum = ZNetScene.instance.GetPrefab(quelle)?.GetComponent<TreeBase>();
                    if (!baum)
                    {
                        problems.Add("Nr. 6: Quelle " + quelle + " fehlt");
                    }
                    else
                    {
                        // The integer division rounds down, so with 7 trees each gets 428 rolls
                        // (2996 in all), while the rate below still divides by 3000.
                        for (int n = 0; n < 3000 / Content.Mysteries.CloakTrees.Length; n++)
                            funde += Patches.SimulateTreeDrops(baum).Count(d => d && d.name == "KM_RatatoskCoat");
                    }
                }
                // Beech1 serves as a tree outside the list: 300 rolls must yield no coat, and if
                // Beech1 is missing the loop stops at once and the count stays 0.
                TreeBase buche = ZNetScene.instance.GetPrefab("Beech1")?.GetComponent<TreeBase>();
                for (int n = 0; buche && n < 300; n++)
                    anderswo += Patches.SimulateTreeDrops(buche).Count(d => d && d.name == "KM_RatatoskCoat");
                // The rate must lie strictly between 2% and 6.4%, around a target of 4%; e.g. 120
                // coats in 3000 rolls give 4.0%.
                float rate = funde / 3000f;
                ItemDrop.ItemData mantel = inventar.AddItem("KM_RatatoskCoat", 1, 1, 0, 0L, "", false, false);
                // The jump vector's y is measured from 10 before and after equipping the coat and
                // must grow by a factor of 1.25, i.e. to 12.5.
                Vector3 sprungOhne = new Vector3(0f, 10f, 0f);
                seman.ApplyStatusEffectJumpMods(ref sprungOhne);
                if (mantel != null) player.EquipItem(mantel, false);
                yield return new WaitForSeconds(1.2f);

                Vector3 sprungMit = new Vector3(0f, 10f, 0f);
                seman.ApplyStatusEffectJumpMods(ref sprungMit);
                WorldTest.Photo("geheim_6",
                    player.transform.position - player.transform.forward * 2.3f + player.transform.right * 0.8f + Vector3.up * 1.4f,
                    player.transform.position + Vector3.up * 1.1f, 45f);
                Ok(6, rate > 0.02f && rate < 0.064f && anderswo == 0 && mantel != null
                    && Mathf.Abs(sprungMit.y - sprungOhne.y * 1.25f) < 0.05f,
                    $"Fundrate {rate * 100f:0.0} % (soll {4f:0.#} %), anderswo {anderswo}, " +
                    $"Wirkung {sprungOhne.y:0.0} → {sprungMit.y:0.0}", ref problems);
                if (mantel != null) player.UnequipItem(mantel, false);
                WorldTest.RemoveAll(player, "KM_RatatoskCoat");
            }

            // Nr. 1: die Kappe getragen
            {
                ItemDrop.ItemData kappe = inventar.AddItem("KM_TomteCap", 1, 1, 0, 0L, "", false, false);
                // Wearing the cap must raise the comfort value by exactly 1; like the other
                // effect-only checks, this only adds a problem text on failure.
                int komfortOhne = Patches.ComfortWithMead(player);
                if (kappe != null) player.EquipItem(kappe, false);
                yield return new WaitForSeconds(1.2f);

                int komfortMit = Patches.ComfortWithMead(player);
                // The photo is taken only when a helmet transform is visible to aim at.
                Transform helm = player.m_visEquipment ? player.m_visEquipment.m_helmet : null;
                if (helm)
                {
                    WorldTest.Photo("geheim_1_getragen",
                        helm.position + player.transform.forward * 1.2f + Vector3.up * 0.15f,
                        helm.position + Vector3.up * 0.1f, 45f);
                }
                if (kappe == null || komfortMit != komfortOhne + 1)
                    problems.Add($"Nr. 1: Wirkung {komfortOhne} → {komfortMit}");
                if (kappe != null) player.UnequipItem(kappe, false);
                WorldTest.RemoveAll(player, "KM_TomteCap");
            }

            // Numbers 4 and 7 are photographed here; seite puts the camera on the player's left
            // for 4 and on the right for 7, and an item that cannot be added is skipped.
            foreach (var (nummer, name) in new[] { (4, "KM_Svalinn"), (7, "KM_Gleipnir") })
            {
                ItemDrop.ItemData stueck = inventar.AddItem(name, 1, 1, 0, 0L, "", false, false);
                if (stueck == null) continue;
                player.EquipItem(stueck, false);
                yield return new WaitForSeconds(1.2f);
                float seite = nummer == 4 ? -1f : 1f;
                WorldTest.Photo($"geheim_{nummer}",
                    player.transform.position + player.transform.right * (1.7f * seite) + player.transform.forward * 0.9f + Vector3.up * 1.3f,
                    player.transform.position + player.transform.right * (0.25f * seite) + Vector3.up * 1.05f, 45f);
                player.UnequipItem(stueck, false);
                WorldTest.RemoveAll(player, name);
            }

            // The icon sheet is built from the second tuple element of every entry in
            // Content.Mysteries.All.
            Step("Icon-Blatt", () => IconSheet(Content.Mysteries.All.Select(a => a.Item2).ToList(), "geheim_icons"));
            // good is sorted as ordinal strings, so a "10" would come before a "2".
            if (problems.Count == 0)
            {
                WorldTest.Ok($"Verborgene Gegenstände: {Content.Mysteries.All.Length} vorhanden (Item, Text, Icon); " +
                    $"Fundweg und Wirkung geprüft für Nr. {String.Join(", ", good.OrderBy(s => s, StringComparer.Ordinal))} " +
                    "(Fotos geheim_*.png)");
            }
            else
            {
                WorldTest.Fail("Verborgene Gegenstände: " + String.Join("; ", problems));
            }
            // Drops within 40 units of deck are cleared, a wider radius than the 30 units cleared
            // after number 1.
            RemoveDrops(deck, 40f);
        }
    }
}
