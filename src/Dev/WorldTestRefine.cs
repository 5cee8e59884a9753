/*
 * Checks idol refining against the live game data and a real forge, and reports each result
 * through WorldTest.Ok, Fail or Info. Run goes through the checks in a fixed order: recipe costs
 * and chances, both refining modes, guest gifts, and then the forge and Haldor as coroutines that
 * place objects and wait for them. The checks that change shared state put it back afterwards.
 * CheckModes restores the mode setting, CheckGifts removes what the Dvergr handed over, CheckForge
 * stashes every unequipped item and restores it along with god mode, and CheckHaldor resets the
 * player's known materials. Snapshot and TakeBack work as a pair to measure inventory gains and
 * undo them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    // Prüft das Verfeinern mit Idolen in der echten Welt: Rezeptvarianten (vanilla-Kosten, Erfolgschance,
    // Idol im Bau), die echte Meldung, die Geschenke und Haldors Angebote. Was der Testcharakter nicht
    // angelegt hat, verwahrt er während der Prüfung und legt es danach zurück.
    internal static class WorldTestRefine
    {
        /// <summary>
        /// Starts every message these checks report.
        /// </summary>
        private const string Prefix = "Verfeinern";
        // Das Eisenschwert, sonst irgendein Rezept mit Idol und mehr als einer Stufe
        private const string Preferred = "SwordIron";

        // So oft wird über die Höchststufe hinaus verfeinert
        private const int Steps = 8;

        /// <summary>
        /// The three synchronous checks run first. Each coroutine is then yielded in turn, so the
        /// forge test has finished, including its cleanup and the removal of the station, before
        /// Haldor is placed.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            CheckRecipes();
            CheckModes();
            CheckGifts(player);
            yield return CheckForge(player);
            yield return CheckHaldor(player);
        }

        // Idole je Versuch über der Höchststufe (als Vielfaches der Grundmenge)
        private static readonly int[] Ladder = { 1, 2, 4, 6, 8, 10, 12, 14 };

        /// <summary>
        /// Returns the first loaded recipe whose crafted item prefab has the given name, or null
        /// when none matches; CheckForge handles that case by falling back to another recipe.
        /// </summary>
        private static Recipe RecipeOf(string id)
        {
            return ObjectDB.instance.m_recipes.FirstOrDefault(r => r &&
                r.m_item && r.m_item.name == id);
        }

        /// <summary>
        /// Adds the pieces at quality 1. A zero or negative amount adds nothing, so callers can
        /// pass amount - 1 without checking it first.
        /// </summary>
        private static void Give(Player player, string id, int amount)
        {
            if (amount <= 0)
            {
                return;
            }
            player.GetInventory().AddItem(id, amount, 1, 0, 0L, string.Empty, false, false);
        }

        // Alles, was von einer Sorte da ist
        private static List<ItemDrop.ItemData> All(Player player, string id)
        {
            return player.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == id).ToList();
        }

        // Der eine Stapel einer Sorte, sonst nichts
        private static ItemDrop.ItemData Only(Player player, string id)
        {
            // Returns null both when the kind is missing and when it is split over two or more
            // stacks, so a refine that leaves a duplicate stack counts as a deviation.
            var items = All(player, id);
            return items.Count == 1 ? items[0] : null;
        }

        // Stück je Sorte im Inventar, über alle Stapel zusammengezählt
        private static Dictionary<string, int> Snapshot(Player player)
        {
            // Items without a drop prefab are left out, and stacks of the same prefab name are
            // summed; for example, stacks of 30 and 12 give 42.
            return player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab)
                .GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
        }

        /// <summary>
        /// Removes whatever the inventory gained since the before snapshot and returns the removed
        /// counts per kind. Kinds that stayed the same or shrank are neither touched nor listed.
        /// </summary>
        private static Dictionary<string, int> TakeBack(Player player, Dictionary<string, int> before)
        {
            var taken = new Dictionary<string, int>();
            foreach (var now in Snapshot(player))
            {
                // A kind missing from before counts as zero, so a new kind with 3 pieces gives
                // gained 3.
                var gained = now.Value - (before.TryGetValue(now.Key, out var had) ? had : 0);
                var probe = player.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == now.Key);
                if (gained > 0 && probe != null)
                {
                    // Removal goes by the shared display name of the first stack found for the
                    // kind, with the gained count as the amount.
                    player.GetInventory().RemoveItem(probe.m_shared.m_name, gained);
                    taken[now.Key] = gained;
                }
            }
            return taken;
        }

        private static int TierOf(string idol)
        {
            // Reads the single character right after the "Upgrader" prefix as the tier, so an id
            // whose ninth character is 3 gives 3. Only one digit is read, and int.Parse throws if
            // that character is not a digit.
            return int.Parse(idol.Substring("Upgrader".Length, 1));
        }

        // ObjectDB.GetRecipe-Abwandlung: bis Stufe 4 die volle Erhöhung je Stufe, darüber nur noch die
        // halbe; Verfeinerungszutaten kommen mit ihrer Grundmenge dazu.
        private static int VanillaAmount(Piece.Requirement requirement, int quality)
        {
            // At quality 1 or below the result is the base amount alone, with no per-level part.
            if (quality <= 1)
            {
                return requirement.m_amount;
            }

            // Below quality 4 the level count is quality - 1. From quality 4 on it is 4 plus half
            // a level for each further quality: quality 3 gives 2, quality 5 gives 4.5 and quality
            // 6 gives 5.
            var levels = quality >= 4 ? 4f + (quality - 4) / 2f : quality - 1;
            // The float product is floored before the cast. With 3 per level at quality 5 that is
            // floor(13.5) = 13, and an upgrader resource adds its base amount on top, for example
            // 13 + 2 = 15.
            return (int)Math.Floor(levels * requirement.m_amountPerLevel +
                                   (requirement.m_upgraderResource ? requirement.m_amount : 0));
        }

        private static void CheckRecipes()
        {
            // Resolve runs before any idol requirement is read, so every comparison below sees the
            // state it leaves behind.
            Refining.Resolve();
            var problems = new List<string>();
            var idolRecipes = 0;
            foreach (var recipe in ObjectDB.instance.m_recipes.Where(r => r && r.m_item))
            {
                var idol = Refining.IdolRequirementOf(recipe);
                // Recipes with no idol requirement, or whose idol requirement has no item, are
                // neither counted nor checked.
                if (idol == null || !idol.m_resItem)
                {
                    continue;
                }

                idolRecipes++;
                var top = recipe.m_item.m_itemData.m_shared.m_maxQuality;
                // Reads the idol amounts for the eight qualities above the item's maximum; a
                // maximum of 4 reads qualities 5 to 12.
                var amounts = Ladder.Select((n, i) => idol.GetAmount(top + 1 + i)).ToList();
                // Im Vanilla-Modus die Vanilla-Mengen, sonst die erste Stufe Vanilla und danach die Leiter
                var vanilla = Refining.VanillaMode
                    ? Enumerable.Range(0, Ladder.Length).Select(i => VanillaAmount(idol, top + 1 + i)).ToList()
                    : Ladder.Select((n, i) => i == 0 ? VanillaAmount(idol, top + 1) : n * idol.m_amount).ToList();
                // Jede andere Zutat und das Idol bis zur Höchststufe bleiben Vanilla
                var others = recipe.m_resources.Where(r => r != null && r != idol)
                    .SelectMany(r => Enumerable.Range(2, Math.Max(0, top - 1))
                        .Where(q => r.GetAmount(q) != VanillaAmount(r, q))
                        .Select(q => $"{r.m_resItem?.name} Q{q}"))
                    .Concat(Enumerable.Range(2, Math.Max(0, top - 1))
                        .Where(q => idol.GetAmount(q) != VanillaAmount(idol, q)).Select(q => $"Idol Q{q}")).ToList();
                // The idol item's own upgrade chance is compared: in vanilla mode against the
                // original value that Refining reports, otherwise against 1, which means certain
                // success.
                var chance = idol.m_resItem.m_itemData.m_shared.m_upgradeChance;
                var vanillaChance = Refining.VanillaMode
                    ? Refining.OriginalChance(idol.m_resItem.name, chance)
                    : 1f;
                // A recipe is listed if any of three things is off: the eight idol amounts, an
                // ingredient or the idol itself at qualities 2 to the maximum compared with
                // VanillaAmount, or the chance. Outside vanilla mode the first step above the
                // maximum is still expected at VanillaAmount, and later steps at ladder multiples
                // of the base amount; with base 1 that gives 2, 4, 6 and so on up to 14.
                if (!amounts.SequenceEqual(vanilla) || others.Count > 0 ||
                    !Mathf.Approximately(chance, vanillaChance))
                {
                    // Only the first four changed ingredients are quoted for each recipe.
                    problems.Add($"{recipe.m_item.name}: Idole {string.Join("/", amounts)} statt " +
                                 $"{string.Join("/", vanilla)}, Chance {chance:P0}; verändert: " +
                                 string.Join(", ", others.Take(4)));
                }
            }

            // Mengen und Bruchregeln der Idole, nach Rezeptgruppen gemeldet
            var rules = ObjectDB.instance.m_recipes.Where(r => r && r.m_item && Refining.IdolOf(r))
                .Select(r => (idol: Refining.IdolRequirementOf(r), shared: Refining.IdolOf(r).m_itemData.m_shared))
                .GroupBy(x => $"Vanilla-Menge {x.idol.m_amount} + {x.idol.m_amountPerLevel} je Stufe, " +
                              $"Bruch {x.shared.m_breakChance:P0}, Rückgabe {x.shared.m_breakReturnIngreientsAmount:P0}");
            // Recipes are grouped by a text key built from base amount, per-level amount, break
            // chance and returned share, so each distinct rule set is logged once with its count
            // and its sorted idol names.
            foreach (var group in rules)
            {
                WorldTest.Info($"{Prefix}: {group.Count()} Rezepte – {group.Key} (" +
                               string.Join(", ", group.Select(x => x.idol.m_resItem.name).Distinct()
                                   .OrderBy(n => n)) + ")");
            }

            // The check fails when no idol recipe exists at all, because a zero count would
            // otherwise pass without testing anything.
            if (problems.Count == 0 && idolRecipes > 0)
            {
                WorldTest.Ok(Refining.VanillaMode
                    ? $"{Prefix}: Vanilla-Modus lässt {idolRecipes} Rezepte mit Idol unverändert (Chance, " +
                      "Kosten und Bruchregeln)"
                    : $"{Prefix}: {idolRecipes} Rezepte mit Idol – jedes Idol gelingt zu {Refining.Chance:P0}, je Versuch " +
                      "über der Höchststufe " + string.Join(", ", Ladder) +
                      " … Idole, bis dahin und bei allen anderen Zutaten Vanilla; ein zweiter Durchlauf " +
                      "ändert nichts");
            }
            else
            {
                // At most eight problem recipes are listed.
                WorldTest.Fail($"{Prefix}: {idolRecipes} Rezepte mit Idol, Probleme: " +
                               string.Join("; ", problems.Take(8)));
            }
        }

        // Beide Modi auf der echt geladenen Rezeptliste: Chancen und Kosten je Modus, danach wird die
        // Einstellung zurückgesetzt
        private static void CheckModes()
        {
            // This is the mode on entry, which the finally block restores even if a check throws.
            var initial = Refining.VanillaMode;
            var problems = new List<string>();
            // The recipe list is built once and reused for both modes. The checks read the live
            // items and requirements right after each switch of VanillaModeForTest, so they pass
            // only if the switch takes effect on the loaded data straight away.
            var recipes = ObjectDB.instance.m_recipes.Where(recipe =>
                recipe && recipe.m_item && Refining.IdolOf(recipe)).ToList();
            try
            {
                Refining.VanillaModeForTest = true;
                // On an empty recipe list All returns true, so both modes pass without anything
                // being checked.
                var vanillaChances = recipes.All(recipe =>
                {
                    var idol = Refining.IdolOf(recipe);
                    return Mathf.Approximately(idol.m_itemData.m_shared.m_upgradeChance,
                        Refining.OriginalChance(idol.name, idol.m_itemData.m_shared.m_upgradeChance));
                });
                // In vanilla mode every requirement, not only the idol, must match VanillaAmount
                // at qualities 1 to maximum + 2; a maximum of 4 checks qualities 1 through 6.
                var vanillaCosts = recipes.All(recipe => recipe.m_resources.All(requirement =>
                    Enumerable.Range(1, recipe.m_item.m_itemData.m_shared.m_maxQuality + 2)
                        .All(level => requirement.GetAmount(level) == VanillaAmount(requirement, level))));
                if (!vanillaChances || !vanillaCosts)
                {
                    problems.Add($"Vanilla: Idolchancen unverändert {vanillaChances}, Vanilla-Kosten {vanillaCosts}");
                }

                Refining.VanillaModeForTest = false;
                // With vanilla mode off, every idol must succeed with chance 1.
                var assuredChances = recipes.All(recipe => Mathf.Approximately(
                    Refining.IdolOf(recipe).m_itemData.m_shared.m_upgradeChance, 1f));
                var higherCosts = recipes.All(recipe =>
                {
                    var idol = Refining.IdolRequirementOf(recipe);
                    var peak = recipe.m_item.m_itemData.m_shared.m_maxQuality;
                    // Up to maximum + 1 the idol still costs the vanilla amount. At maximum + 2,
                    // the second attempt above the maximum, it must equal IdolCost of the base
                    // amount for step 2.
                    return Enumerable.Range(1, peak + 1)
                               .All(level => idol.GetAmount(level) == VanillaAmount(idol, level)) &&
                           idol.GetAmount(peak + 2) == Refining.IdolCost(idol.m_amount, 2);
                });
                if (!assuredChances || !higherCosts)
                {
                    problems.Add($"Kinger's Feast: Erfolgschance {assuredChances}, steigende Idolkosten " +
                                 $"{higherCosts}");
                }
            }
            finally
            {
                // Puts back the mode that was active on entry.
                Refining.VanillaModeForTest = initial;
            }

            if (problems.Count == 0)
            {
                WorldTest.Ok("Forge of Potential: Vanilla-Modus stellt Vanilla-Chancen und -Kosten wieder her; " +
                             "Kinger's Feast garantiert Erfolg und erhöht Idolkosten; Ausgangseinstellung " +
                             "wurde zurückgesetzt");
            }
            else
            {
                WorldTest.Fail("Forge of Potential-Modi: " + string.Join("; ", problems));
            }
        }

        // Skalde und Dvergr auf der echt geladenen Idol-Liste: die Idolstufe richtet sich nach dem Biom
        private static void CheckGifts(Player player)
        {
            var problems = new List<string>();
            // The fixed seed 11 makes the 3000 rolls per biome and the Dvergr gift repeatable. The
            // Dvergr gift draws from the same generator after all biome rolls.
            var rng = new System.Random(11);
            var chances = new List<string>();
            foreach (var home in new[] { LootTier.Meadows, LootTier.Ocean, LootTier.Swamp, LootTier.DeepNorth })
            {
                // The wanted tier is the index of the last IdolBiomes entry that does not exceed
                // the home tier. For example, with entries 0 to 2 at or below home and every later
                // entry above it, the wanted tier is 2.
                var wanted = Array.FindLastIndex(Refining.IdolBiomes, b => b <= home);
                // Each of the 3000 calls may return several gifts; only idols are kept, as id and
                // count.
                var rolls = Enumerable.Range(0, 3000).SelectMany(_ => Guest.RollGift(home, rng))
                    .Where(g => Refining.Idols.Contains(g.Item1)).ToList();
                // The share is idol gifts per call, not per gift, and it must lie within 0.03 of
                // 0.1; that is roughly 210 to 390 idols in 3000 calls.
                var odds = rolls.Count / 3000f;
                var seen = rolls.Select(g => g.Item1).Distinct().OrderBy(n => n).ToList();
                // Exactly two distinct idol ids must appear, each of the wanted tier, and every
                // idol gift must be a single piece.
                if (Mathf.Abs(odds - 0.1f) > 0.03f || seen.Count != 2 ||
                    seen.Any(k => TierOf(k) != wanted) || rolls.Any(g => g.Item2 != 1))
                {
                    problems.Add($"Skalde {home}: {odds:P1} Idole ({string.Join(", ", seen)}), erwartet " +
                                 $"Stufe {wanted}");
                }

                // The entry is added for the success message whether or not this biome passed.
                chances.Add($"{home} {odds:P0} Stufe {wanted}");
            }

            // Ein Dvergr in den Plains bringt genau ein Idol der Stufe 4 mit
            var before = Snapshot(player);
            // The gift goes into the real inventory. TakeBack then removes all of it again, idols
            // and any other items, and its returned counts are what gets checked.
            Guest.DvergrGift(player, LootTier.Plains, rng);
            var taken = TakeBack(player, before);
            var got = taken.Where(g => Refining.Idols.Contains(g.Key)).ToList();
            // The check accepts exactly one idol kind, with exactly one piece, of tier 4; other
            // items in the gift do not matter.
            if (got.Count != 1 || got[0].Value != 1 || TierOf(got[0].Key) != 4)
            {
                problems.Add("Dvergr in den Plains: " + string.Join(", ",
                    taken.Select(g => $"{g.Value}× {g.Key}")));
            }

            if (problems.Count == 0)
            {
                WorldTest.Ok($"{Prefix}: Skalde schenkt Idole der Lohn-Stufe ({string.Join(", ", chances)} der " +
                             $"Geschenke, Kampf und Schutz), Dvergr bringt immer eines mit " +
                             $"({string.Join(", ", taken.Select(g => $"{g.Value}× {g.Key}"))})");
            }
            else
            {
                WorldTest.Fail($"{Prefix}, Geschenke: " + string.Join("; ", problems));
            }
        }

        private static IEnumerator CheckHaldor(Player player)
        {
            // These are the configured Haldor offers for idols, checked against the price rule
            // further down.
            var offers = Content.ContentLoader.Offers
                .Where(o => o.Trader == "Haldor" && Refining.Idols.Contains(o.Item)).ToList();

            // Haldor vor dem Spieler aufstellen
            var spot = player.transform.position + player.transform.forward * 4f;
            // Haldor is placed four metres ahead of the player and given half a second before his
            // Trader component is read.
            var go = WorldTest.Place("Haldor", spot, Quaternion.identity);
            yield return new WaitForSeconds(0.5f);
            var trader = go ? go.GetComponent<Trader>() : null;
            if (!trader)
            {
                WorldTest.Fail($"{Prefix}: Haldor ließ sich nicht aufstellen");
                yield break;
            }

            // Erst ohne bekanntes Idol, dann mit dem Eisen-Idol: angeboten wird nur, was schon gefunden wurde
            var known = player.m_knownMaterial;
            // Maps each idol id to its item's display name, which is the form m_knownMaterial
            // holds. A missing prefab gives null, and that fails the check below.
            var names = Refining.Idols.ToDictionary(i => i,
                i => ObjectDB.instance.GetItemPrefab(i)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name);
            // known is the player's own set, so the changes below act on the player directly.
            // learned keeps the idol names the player already knew, so they can be put back after
            // all of them are wiped.
            var learned = names.Values.Where(n => n != null && known.Contains(n))
                .ToList();
            foreach (var name in names.Values.Where(n => n != null))
            {
                known.Remove(name);
            }

            // With no idol known, Haldor must sell none of them.
            var without = Refining.Idols.Where(i => WorldTest.Sells(trader, i)).ToList();
            // The id from IdolId(2, false); making only this idol known must make Haldor list
            // exactly that one.
            var iron = Refining.IdolId(2, false);
            known.Add(names[iron]);
            var with = Refining.Idols.Where(i => WorldTest.Sells(trader, i)).ToList();
            // The iron idol's price as Haldor lists it, or 0 if it is not among his available
            // items.
            var cost = trader.GetAvailableItems().FirstOrDefault(t => t.m_prefab &&
                t.m_prefab.name == iron)?.m_price ?? 0;

            // Bekanntes wiederherstellen und Haldor wieder entfernen
            known.Remove(names[iron]);
            // The iron name is removed first and everything learned is then re-added, which
            // restores the set, including the iron idol if it was known before.
            foreach (var name in learned)
            {
                known.Add(name);
            }
            // Haldor is destroyed before any result is reported, so both outcomes leave the world
            // without him.
            ZNetScene.instance.Destroy(go);

            // An offer counts as stale if its price differs from IdolPrice for its tier or if it
            // is not flagged Known.
            var staleOffers = offers.Where(o => o.Price != Refining.IdolPrice(TierOf(o.Item)) || !o.Known)
                .Select(o => $"{o.Item} {o.Price}").ToList();
            // Success needs one Haldor offer per idol and no stale offer. Every name must also
            // resolve, nothing may be sold without a find, and after the find only the iron idol
            // may be sold, at IdolPrice(2). Anything else falls through to the single Fail report.
            if (offers.Count == Refining.Idols.Count() && staleOffers.Count == 0)
            {
                if (names.Values.All(n => n != null) && without.Count == 0 && with.Count == 1 &&
                    with[0] == iron && cost == Refining.IdolPrice(2))
                {
                    // Lists IdolPrice for each of the IdolTiers tiers, counting from 0.
                    WorldTest.Ok($"{Prefix}: Haldor führt alle {offers.Count} Idole " +
                                 $"({string.Join(", ", Enumerable.Range(0, Refining.IdolTiers).Select(Refining.IdolPrice))} " +
                                 $"Münzen je Stufe), zeigt aber nur gefundene – ohne keins, mit {iron} genau " +
                                 $"das für {cost}");
                    yield break;
                }
            }

            WorldTest.Fail($"{Prefix}: Haldor {offers.Count} Idol-Angebote, falsche Preise " +
                           $"{string.Join(", ", staleOffers)}; ohne Fund sichtbar " +
                           $"{string.Join(", ", without)}; mit {iron} sichtbar " +
                           $"{string.Join(", ", with)} für {cost}");
        }

        private static IEnumerator CheckForge(Player player)
        {
            // The iron sword is tried first. If it has no idol, the first recipe with a maximum
            // quality above 1 and an idol is used instead.
            var recipe = RecipeOf(Preferred);
            if (!Refining.IdolOf(recipe))
            {
                recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item &&
                    r.m_item.m_itemData.m_shared.m_maxQuality > 1 && Refining.IdolOf(r));
            }

            var gui = InventoryGui.instance;
            if (!recipe || !gui)
            {
                WorldTest.Fail($"{Prefix}: Rezept mit Idol {(bool)recipe}, Inventar-Oberfläche {(bool)gui}");
                yield break;
            }

            // The forge goes ten metres behind the player, on ground cleared within a 4 m radius.
            // It gets a second before its CraftingStation is checked for m_upgrader.
            var spot = player.transform.position - player.transform.forward * 10f;
            WorldTest.Clear(spot, 4f);
            var go = WorldTest.Place("UpgradeStation", spot, Quaternion.identity);
            yield return new WaitForSeconds(1f);
            var station = go ? go.GetComponent<CraftingStation>() : null;
            if (!station || !station.m_upgrader)
            {
                WorldTest.Fail($"{Prefix}: Schmiede des Potenzials {(bool)station}, " +
                               $"verfeinert {station && station.m_upgrader}");
                // A placed object that is not a usable forge is removed before the check gives up.
                if (go)
                {
                    ZNetScene.instance.Destroy(go);
                }
                yield break;
            }

            // Was der Charakter nicht angelegt hat, kommt für die Prüfung aus dem Inventar und danach zurück
            var inventory = player.GetInventory();
            // Every unequipped item is taken out, so the name-based counts below see only what the
            // test adds. The same item objects go back in at the end.
            var stash = inventory.GetAllItems().Where(i => !i.m_equipped).ToList();
            foreach (var item in stash)
            {
                inventory.RemoveItem(item);
            }
            var idol = Refining.IdolOf(recipe);
            // Ein Erfolgs-Effekt der Schmiede träfe den Testcharakter; für die Zeit der Prüfung in den Godmodus
            var godMode = player.InGodMode();
            // God mode stays on through Attempts and the effect below. It is set back to its entry
            // state only after the damage has been reported.
            player.SetGodMode(true);
            try
            {
                // An exception from Attempts is reported as a failure and does not stop the
                // cleanup that follows.
                Attempts(player, station, gui, recipe, idol);
            }
            catch (Exception error)
            {
                WorldTest.Fail($"{Prefix}: abgestürzt: {error}");
            }

            // Mit vollem Leben einmal den Erfolgs-Effekt auslösen und melden, wie viel Schaden er macht
            yield return new WaitForSeconds(1f);
            // Health is filled first so that whatever is missing after the effect is its damage;
            // for example, 25 max and 21 left reports 4.
            player.SetHealth(player.GetMaxHealth());
            // Fires the station's craft-done effects once at the player's position.
            station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
            yield return new WaitForSeconds(1f);
            WorldTest.Info($"{Prefix}: ein Erfolgs-Effekt der Schmiede trifft den Spieler mit " +
                           $"{player.GetMaxHealth() - player.GetHealth():0.#} " +
                           $"Schaden (Vanilla-Aoe; der Testcharakter hat {player.GetMaxHealth():0} Leben, ohne Essen)");
            player.SetHealth(player.GetMaxHealth());
            player.SetGodMode(godMode);

            // Clears the crafting target that the refine attempts set, so the GUI no longer points
            // at the forge or the refined item.
            player.m_currentStation = null;
            gui.m_craftRecipe = null;
            gui.m_craftUpgradeItem = null;

            // The refined item and any leftover idols are removed before the stashed items return.
            WorldTest.RemoveAll(player, recipe.m_item.name);
            WorldTest.RemoveAll(player, idol.name);
            foreach (var item in stash)
            {
                inventory.AddItem(item);
            }
            ZNetScene.instance.Destroy(go);
            yield return new WaitForSeconds(0.3f);
        }

        private static void Attempts(Player player, CraftingStation station, InventoryGui gui,
            Recipe recipe, ItemDrop idol)
        {
            // Sets every field that DoCrafting reads for one refine of target at the forge:
            // variant 0, as a single craft.
            Action<ItemDrop.ItemData> Refine = target =>
            {
                player.m_currentStation = station;
                gui.m_craftRecipe = recipe;
                gui.m_craftUpgradeItem = target;
                gui.m_craftVariant = 0;
                gui.m_multiCrafting = false;
                gui.DoCrafting(player);
            };
            // Counts idol pieces by name. This only works because the stash left nothing else in
            // the inventory.
            Func<int> Idols = () => WorldTest.Count(player, idol.name);
            var inventory = player.GetInventory();
            var name = recipe.m_item.name;
            var requirement = Refining.IdolRequirementOf(recipe);
            // The test item starts at its maximum quality, so every attempt goes beyond it.
            var item = inventory.AddItem(name, 1, recipe.m_item.m_itemData.m_shared.m_maxQuality, 0, 0L,
                string.Empty, false, false);
            if (item == null)
            {
                WorldTest.Fail($"{Prefix}: {name} auf Stufe {recipe.m_item.m_itemData.m_shared.m_maxQuality} " +
                               $"nicht ins Inventar bekommen");
                return;
            }

            var start = recipe.m_item.m_itemData.m_shared.m_maxQuality;
            // The first two costs above the maximum must be 1 and 2 to pass, and that also holds
            // the idol's cost for the first attempt to 1.
            var cost = requirement.GetAmount(start + 1);
            var twoMore = requirement.GetAmount(start + 2);
            var untouched = true;
            var shortAllowed = false;
            var rates = new List<int>();
            var off = new List<string>();
            var message = string.Empty;
            var expected = string.Empty;
            // At most eight attempts; the loop stops early once the refined item can no longer be
            // found as a single stack.
            for (var step = 1; step <= Steps && item != null; step++)
            {
                var quality = item.m_quality;
                // The cost for an item at quality q is read at q + 1; from a maximum of 4, the
                // first attempt reads quality 5.
                var amount = requirement.GetAmount(quality + 1);
                rates.Add(amount);
                if (step == 2)
                {
                    // Ein Idol zu wenig, alles andere da: die Schmiede prüft erst, dann darf nichts
                    // passieren, und das eine Idol bleibt
                    Give(player, idol.name, amount - 1);
                    // The station is set before HaveRequirements, which must report false when one
                    // idol is short.
                    player.m_currentStation = station;
                    shortAllowed = player.HaveRequirements(recipe, false, quality + 1);
                    // The refine with too few idols must leave the same single stack at the same
                    // quality, with all amount - 1 idols still there. The missing idol is then
                    // added, so the real attempt below has the full amount.
                    Refine(item);
                    untouched = Only(player, name) == item && item.m_quality == quality &&
                             Idols() == amount - 1;
                    Give(player, idol.name, 1);
                }
                else
                {
                    Give(player, idol.name, amount);
                }
                // Each real attempt must raise the quality by exactly one and use up every idol
                // given; for example, 4 given must leave 0.
                Refine(item);
                var next = Only(player, name);
                if (next == null || next.m_quality != quality + 1 || Idols() != 0)
                {
                    off.Add($"Stufe {quality}: danach {(next != null ? next.m_quality.ToString() : "weg")}, " +
                            $"Idole übrig {Idols()}");
                }

                // Only the center message after the last attempt is compared. expected is the
                // localized success text with the item's name and the new quality.
                message = MessageHud.instance ? MessageHud.instance.m_messageCenterText.text : null;
                expected = Localization.instance.Localize("$msg_upgrader_success",
                    Localization.instance.Localize(item.m_shared.m_name), (quality + 1).ToString());
                // A null next ends the loop.
                item = next;
            }

            // Die Meldung erscheint in der Mitte des Bildschirms; bei ausgeblendeter HUD zählt sie nicht
            var visible = Hud.IsUserHidden() || message == expected;
            // Passes only if the recorded costs equal the eight ladder values 1, 2, 4, 6, 8, 10,
            // 12 and 14 exactly. The short attempt must also have been refused and changed
            // nothing, every step must have gone up by one, and the message must match.
            if (cost == 1 && twoMore == 2 && untouched && !shortAllowed && off.Count == 0 && visible &&
                Enumerable.SequenceEqual(rates, Ladder.Take(Steps)))
            {
                WorldTest.Ok($"{Prefix}: {name} an der Schmiede des Potenzials von Stufe " +
                             $"{recipe.m_item.m_itemData.m_shared.m_maxQuality} auf {item?.m_quality} verfeinert, " +
                             $"jedes Mal gelungen, je Versuch {string.Join(", ", rates)} {idol.name} verbraucht; " +
                             $"ein Idol zu wenig: nichts passiert; Meldung „{message}“");
            }
            else
            {
                WorldTest.Fail($"{Prefix}: {name} – Idole je Versuch {string.Join(", ", rates)}; mit einem " +
                               $"zu wenig möglich {shortAllowed}, unberührt {untouched}; Meldung „{message}“ " +
                               $"(erwartet „{expected}“); " +
                               $"Abweichungen: {string.Join("; ", off.Take(6))}");
            }
        }
    }
}
