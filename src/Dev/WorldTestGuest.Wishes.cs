/*
 * Exercises the guest's dish-wish logic against a simulated player by rewriting the player's known
 * recipes and materials between steps and reporting each scenario through WorldTest.Ok or
 * WorldTest.Fail. The steps cover a fresh character, one lacking a single root, recipe tips, stock
 * counting with wish frequency, and an experienced character with a learned scroll. Each step
 * builds on the knowledge the previous one taught, so their order matters. CountWishes supplies
 * the frequency measurement with a fixed seed, and the player's knowledge is cleared again before
 * the method returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Elvatec.Content;
using Biomes = Elvatec.Content.Biomes;
namespace Elvatec.Dev
{
    internal static partial class WorldTestGuest
    {
        /// <summary>
        /// Runs the wish scenarios in sequence; a failing scenario is reported and the method moves
        /// on, except when no example dishes are found, which ends it early.
        /// </summary>
        private static void CheckWishes(Player player)
        {
            // Holds every scroll's taught ids plus its product, so secret dishes can be rejected
            // in the Deep North list and excluded when picking example dishes.
            var secret = new HashSet<string>(Biomes.Secrets.Scrolls
                .SelectMany(s => s.Teaches.Append(s.Product)));
            // Ein frischer Charakter: kein Rezept gewusst, nichts gefunden.
            player.m_knownRecipes.Clear();
            player.m_knownMaterial.Clear();
            // With no recipe or material known, even the Deep North list is expected to be empty.
            var empty = Guest.Allowed(player, LootTier.DeepNorth);
            // From here the base ingredients are known, and the five tier lists below are expected
            // to grow strictly from Meadows to Deep North.
            TeachAllLeaves(player);
            var meadows = Guest.Allowed(player, LootTier.Meadows);
            var black = Guest.Allowed(player, LootTier.BlackForest);
            var swamp = Guest.Allowed(player, LootTier.Swamp);
            var plains = Guest.Allowed(player, LootTier.Plains);
            var north = Guest.Allowed(player, LootTier.DeepNorth);
            // Station-related ids that must not be offered too early: bronze ones in the Meadows
            // or Black Forest lists, iron ones in the Swamp list.
            string[] bronze = { "piece_cauldron", "KM_piece_HunterCauldron",
                "KM_piece_HarvestCauldron", "piece_MeadCauldron", "fermenter" };
            string[] iron = { "piece_preptable", "piece_cookingstation_iron",
                "FishRaw", "FishCooked" };
            string[] artisan = { "piece_oven", "windmill" };
            // In Meadows, an entry counts as wrong if it is already known (Item2) or is not a
            // non-drink food of Meadows tier; an id with no tier counts as Meadows. In Plains, a
            // null tier makes the lifted comparison "null <= Plains" false, so untiered ids also
            // count as wrong there. Distinct keeps an id flagged by two rules from appearing
            // twice.
            var wrong = meadows
                .Where(e => e.Item2 || !((Loot.TierOf(e.Item1.Id) ?? LootTier.Meadows) == LootTier.Meadows
                                         && e.Item1.Food != null
                                         && !e.Item1.Drink)).Select(e => e.Item1.Id)
                .Concat(plains.Where(e => !(Loot.TierOf(e.Item1.Id) <= LootTier.Plains))
                              .Select(e => e.Item1.Id))
                .Concat(north.Where(e => secret.Contains(e.Item1.Id))
                             .Select(e => e.Item1.Id))
                .Concat(meadows.Where(e => bronze.Contains(e.Item1.Id))
                              .Select(e => e.Item1.Id + " (Station fehlt in den Meadows)"))
                .Concat(black.Where(e => bronze.Contains(e.Item1.Id))
                             .Select(e => e.Item1.Id + " (Station fehlt im Black Forest)"))
                .Concat(swamp.Where(e => iron.Contains(e.Item1.Id))
                              .Select(e => e.Item1.Id + " (Station fehlt im Swamp)"))
                .Distinct().ToList();
            // Requires at least five Meadows dishes and strictly rising counts per tier, e.g.
            // 6/9/12/15/18 passes, while 6/9/9 fails.
            if (empty.Count == 0 && meadows.Count >= 5 && black.Count > meadows.Count
                && swamp.Count > black.Count && plains.Count > swamp.Count
                && north.Count > plains.Count && wrong.Count == 0)
            {
                WorldTest.Ok($"Skalde, Wunsch (frischer Charakter): ohne gefundene Zutat keiner; mit allen Grundzutaten {meadows.Count} Gerichte "
                    + $"in den Meadows, {black.Count} bis Black Forest, {swamp.Count} bis Swamp, {plains.Count} bis Plains, {north.Count} "
                    + $"bis Deep North von {Guest.Dishes.Count}; nichts aus späteren Biomen, nichts Geheimes, nichts, wofür am Hof noch "
                    + "die Station fehlt");
                // Lists at most eight Meadows dish names so the log stays short.
                WorldTest.Info("Meadows: " + string.Join(", ", meadows.Take(8)
                    .Select(e => Guest.ItemName(e.Item1.Id))));
            }
            else
            {
                WorldTest.Fail($"Skalde, Wunsch (frisch): ohne Zutaten {empty.Count} (soll 0), mit allen Grundzutaten "
                    + $"{meadows.Count}/{black.Count}/{swamp.Count}/{plains.Count}/{north.Count} erlaubt, falsch: {string.Join(", ", wrong.Take(8))}");
            }
            // Die Jagd ist Arbeit: Hash und Braten gelten erst als erreichbar, wenn Burdock selbst zu haben ist.
            player.m_knownMaterial.Remove(MaterialName("KM_Burdock"));
            // With the root forgotten, no Black Forest dish for which Needs reports KM_Burdock may
            // remain allowed, and the roast must not count as reachable.
            var blackNoRoot = Guest.Allowed(player, LootTier.BlackForest);
            var missing = blackNoRoot.Where(e => Needs(e.Item1.Id, new[] { "KM_Burdock" })).Select(e => e.Item1.Id).ToList();
            var rootWish = Guest.Reachable(player, "KM_RoastedBurdock");
            // Teaching the root back must add both the roast and the hash and make the list
            // strictly longer.
            Teach(player, new[] { "KM_Burdock" });
            var withRoot = Guest.Allowed(player, LootTier.BlackForest);
            if (missing.Count == 0 && !rootWish && Listed(withRoot, "KM_RoastedBurdock")
                && Listed(withRoot, "KM_BurdockHash") && withRoot.Count > blackNoRoot.Count)
            {
                WorldTest.Ok("Skalde, Wunsch: ohne " + Guest.ItemName("KM_Burdock") + " kein " + Guest.ItemName("KM_RoastedBurdock")
                    + " und nichts daraus " + $"({blackNoRoot.Count} Gerichte bis Black Forest); einmal aufgehoben, kommen {Guest.ItemName("KM_RoastedBurdock")} und "
                    + $"{Guest.ItemName("KM_BurdockHash")} dazu ({withRoot.Count})");
            }
            else
            {
                WorldTest.Fail("Skalde, Wunsch ohne KM_Burdock: trotzdem erlaubt " + string.Join(", ", missing.Take(6)) + ", Braten erreichbar "
                    + $"{rootWish}; danach Braten {Listed(withRoot, "KM_RoastedBurdock")}, Hash {Listed(withRoot, "KM_BurdockHash")} ({blackNoRoot.Count} → {withRoot.Count})");
            }
            // Gerichtstipps gehen über Tisch und Grill: Hash aus dem Braten, Braten aus der Wurzel, mit Zutatenliste.
            var burdockHash = Guest.Dishes.First(d => d.Id == "KM_BurdockHash");
            // While the roast is unknown, the hash tip is expected to expand it into "2 <roast>
            // (<root>, <clay oven>)" before the other ingredients. That expected prefix is built
            // on the next line.
            var tipLine = Guest.HowTo("KM_BurdockHash", player);
            var roastedLine = "2 " + Guest.ItemName("KM_RoastedBurdock") + " (" + Guest.ItemName("KM_Burdock") + ", " + Guest.StationName("KM_piece_ClayOven") + ")";
            // Once the roast is known, the hash tip should name it plainly ("2 <roast>, ..."). The
            // roast's own tip should be just the root at the clay oven, and the raw root should
            // have no tip at all (null).
            Teach(player, new[] { "KM_RoastedBurdock" });
            var withRoast = Guest.HowTo("KM_BurdockHash", player);
            var roastLine = Guest.HowTo("KM_RoastedBurdock", player);
            if (tipLine != null && tipLine.Value.Item1.StartsWith(roastedLine)
                && tipLine.Value.Item1.Contains(Guest.ItemName("KM_WildLeek"))
                && tipLine.Value.Item2 == Guest.StationName(burdockHash.Station) && !Broken(tipLine.Value.Item2)
                && withRoast != null && withRoast.Value.Item1.StartsWith("2 " + Guest.ItemName("KM_RoastedBurdock") + ", ")
                && roastLine != null && roastLine.Value.Item1 == Guest.ItemName("KM_Burdock")
                && roastLine.Value.Item2 == Guest.StationName("KM_piece_ClayOven")
                && Guest.HowTo("KM_Burdock", player) == null)
            {
                WorldTest.Ok("Skalde, Rezept-Tipp: " + Guest.ItemName("KM_BurdockHash") + " = \"" + tipLine.Value.Item1
                    + "\" am " + tipLine.Value.Item2 + "; wer " + Guest.ItemName("KM_RoastedBurdock")
                    + " schon hatte, hört \"" + withRoast.Value.Item1 + "\"");
            }
            else
            {
                WorldTest.Fail("Skalde, Rezept-Tipp: Hash '" + tipLine?.Item1 + "' / '" + tipLine?.Item2
                    + "' (erwartet Anfang '" + roastedLine + "'), mit bekanntem Braten '" + withRoast?.Item1 + "', Braten '" + roastLine?.Item1
                    + "' / '" + roastLine?.Item2 + "'");
            }
            // Der Vorrat am Hof: was aus Rohware, Zwischenstufen oder fertig in der Truhe zu haben ist.
            var stocked = new (string id, Dictionary<string, int> items, bool expected, string what)[]
            {
                ("KM_RoastedBurdock", new Dictionary<string, int> { ["KM_Burdock"] = 1 }, true,
                    "Braten aus einer Wurzel"),
                ("KM_BurdockHash", new Dictionary<string, int> { ["KM_Burdock"] = 1 }, false,
                    "Hash nur aus einer Wurzel"),
                ("KM_BurdockHash", new Dictionary<string, int> { ["KM_RoastedBurdock"] = 2, ["KM_Bacon"] = 1, ["KM_WildLeek"] = 1 }, true, "Hash aus fertigen Zutaten"),
                ("KM_BurdockHash", new Dictionary<string, int> { ["KM_Burdock"] = 2,
                    ["KM_BoarBelly"] = 1, ["KM_WildLeek"] = 1 }, true, "Hash aus Rohware"),
                ("KM_BurdockHash", new Dictionary<string, int> { ["KM_Burdock"] = 1,
                    ["KM_BoarBelly"] = 1, ["KM_WildLeek"] = 1 }, false, "Hash mit einer Wurzel zu wenig"),
                ("KM_BurdockHash", new Dictionary<string, int> { ["KM_BurdockHash"] = 1 }, true,
                    "Hash liegt fertig in der Truhe")
            };
            // Each case compares InStock for one portion against its expectation. One root is
            // enough for a roast, but the hash needs two roots because it takes two roasts, so the
            // case with a single root fails.
            var wrongStock = stocked.Where(c => Guest.InStock(c.id, 1, c.items) != c.expected)
                                    .Select(c => c.what).ToList();
            // Re-read because the root and the roast have been taught since the last Meadows
            // query.
            meadows = Guest.Allowed(player, LootTier.Meadows);
            var oneRoot = new Dictionary<string, int> { ["KM_Burdock"] = 1 };
            // Both runs use seed 21, so any difference between them comes only from the stock.
            int zero = CountWishes(player, meadows, null, 21);
            int one = CountWishes(player, meadows, oneRoot, 21);
            // A zero baseline gives a measured factor of 0, and the check below then fails.
            float measured = zero > 0 ? (float)one / zero : 0f;
            float uniform = zero / 8000f;
            // The expectation assumes a stocked dish's weight is tripled, so a share p becomes
            // 3p/(1+2p), a ratio of 3/(1+2p). For example, zero = 400 gives p = 0.05 and an
            // expected factor of about 2.73, so one = 1090 (measured 2.725) passes the 0.3
            // tolerance.
            float expected = 3f / (1f + 2f * uniform);
            if (wrongStock.Count == 0 && Listed(meadows, "KM_RoastedBurdock") && zero > 0
                && Mathf.Abs(measured - expected) < 0.3f)
            {
                WorldTest.Ok($"Skalde, Vorrat: {stocked.Length} Fälle richtig (Rohware, Zwischenstufen, Mengen, fertiges Gericht); mit einer Wurzel "
                    + $"am Hof wünscht er sich {Guest.ItemName("KM_RoastedBurdock")} {measured:0.0}-mal so oft ({zero} → {one} von 8000, "
                    + $"erwartet {expected:0.0})");
            }
            else
            {
                WorldTest.Fail($"Skalde, Vorrat: falsch gerechnet {string.Join(", ", wrongStock)}; {"KM_RoastedBurdock"} erlaubt {Listed(meadows, "KM_RoastedBurdock")}, "
                    + $"ohne Vorrat {zero}, mit {one} von 8000 (Faktor {measured:0.00}, erwartet {expected:0.00})");
            }
            // Start the experienced-character scenario from empty knowledge again.
            player.m_knownRecipes.Clear();
            player.m_knownMaterial.Clear();
            // Ein Rezeptgericht, ein Braten und ein Gericht aus einer Rolle.
            var crafted = Guest.Dishes.FirstOrDefault(d => !string.IsNullOrEmpty(d.Station) && !secret.Contains(d.Id));
            var roast = Guest.Dishes.FirstOrDefault(d => d.Station == null && !string.IsNullOrEmpty(d.CookFrom) && !secret.Contains(d.Id));
            var scroll = SecretRecipes.FindScroll("Saehrimnir");
            // Without all three examples the remaining checks cannot run, so the scenario fails
            // and returns.
            if (crafted == null || roast == null || scroll == null)
            {
                WorldTest.Fail("Skalde, Wunsch: kein Beispiel gefunden (Rezept " + crafted?.Id
                    + ", Braten " + roast?.Id + ", Rolle " + scroll?.Id + ")");
                return;
            }
            // Marks only the crafted dish's recipe as known, with none of its ingredients.
            player.m_knownRecipes.Add("$" + ContentLoader.Token(crafted.Id));
            // Materials are recorded by the item's shared name, so the raw item is looked up
            // through its prefab.
            string rawName = ObjectDB.instance.GetItemPrefab(roast.CookFrom)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
            // Records whether knowing only the raw item, before the oven is known, already makes
            // the roast known. Short-circuiting skips Add when the name is null, and Add returns
            // false if the name was already present.
            bool raw = rawName != null && player.m_knownMaterial.Add(rawName) && Guest.Knows(player, roast);
            var oven = ZNetScene.instance.GetPrefab(roast.CookStation)?.GetComponent<Piece>();
            // Unity's implicit bool on the component also treats a destroyed object as absent.
            if (oven) player.m_knownRecipes.Add(oven.m_name);
            // Knowing only the recipe must not yet put the crafted dish on the Meadows list.
            bool lockedUp = Guest.Allowed(player, LootTier.Meadows).Any(e => e.Item1.Id == crafted.Id);
            Teach(player, Leaves(crafted.Id).Concat(Leaves(scroll.Product)));
            // The scroll's product must still count as secret before Learn is called.
            bool gated = Guest.IsSecretFor(player, Guest.Dishes.First(d => d.Id == scroll.Product));
            bool learned = SecretRecipes.Learn(player, scroll);
            var allowed = Guest.Allowed(player, LootTier.Meadows);
            // Unknown dishes above Meadows tier are wrong here; known dishes are allowed from any
            // tier.
            var wrongRecipe = allowed
                .Where(e => !e.Item2 && (Loot.TierOf(e.Item1.Id) ?? LootTier.Meadows) != LootTier.Meadows)
                .Select(e => e.Item1.Id).ToList();
            // Seed 11 makes the 400 draws repeatable. Empty draws are ignored, every other draw
            // must come from the allowed list, and at least one must be a dish the player already
            // knows.
            var rng = new System.Random(11);
            var draws = Enumerable.Range(0, 400).Select(_ => Guest.Draw(player, rng)).ToList();
            int outside = draws.Count(d => d.HasValue && !Listed(allowed, d.Value.Item1.Id));
            int mastered = draws.Count(d => d.HasValue && Guest.Knows(player, d.Value.Item1));
            if (!lockedUp && Guest.Reachable(player, crafted.Id) && Guest.Reachable(player, roast.Id)
                && (oven == null || !raw) && gated && learned
                && Guest.Reachable(player, scroll.Product) && wrongRecipe.Count == 0
                && outside == 0 && mastered > 0)
            {
                WorldTest.Ok("Skalde, Wunsch (erfahrener Charakter): " + Guest.ItemName(crafted.Id) + " (Rezept, erst mit gefundenen Zutaten), "
                    + Guest.ItemName(roast.Id) + " (Rohware und Kochstelle) und " + Guest.ItemName(scroll.Product) + " (erst nach der Rolle) "
                    + $"kommen dazu; 400 Würfe bleiben in der Liste, {mastered} davon Gekonntes");
            }
            else
            {
                WorldTest.Fail($"Skalde, Wunsch (erfahren): Rezept ohne Zutaten erlaubt {lockedUp}, mit {Guest.Reachable(player, crafted.Id)}, "
                    + $"Braten {Guest.Reachable(player, roast.Id)} (nur Rohware {raw}), "
                    + $"geheim vorher gesperrt {gated}, gelernt {learned}, danach {Guest.Reachable(player, scroll.Product)}, "
                    + $"unbekannt aus späteren Biomen {wrongRecipe.Count}, außerhalb {outside}, gekonnt {mastered}");
            }
            // Undoes the scroll and clears knowledge so that later checks see a fresh character.
            SecretRecipes.Forget(player, scroll);
            player.m_knownRecipes.Clear();
            player.m_knownMaterial.Clear();
        }

        /// <summary>
        /// Wie oft der Braten (KM_RoastedBurdock) unter 8000 Wünschen aus <paramref name="allowed"/> gezogen wird,
        /// mit <paramref name="stock"/> als Vorrat am Hof (null: nichts vorrätig) und dem Zufall aus <paramref name="seed"/>.
        /// </summary>
        private static int CountWishes(Player player, List<(ItemDef def, bool known, LootTier tier)> allowed,
            Dictionary<string, int> stock, int seed)
        {
            // A fixed seed makes the count deterministic, so two calls with different stock differ
            // only by that stock. A null pick yields a null id and is not counted.
            var rng = new System.Random(seed);
            return Enumerable.Range(0, 8000).Count(_ => Guest.PickWish(allowed, stock, rng)?.item.Id == "KM_RoastedBurdock");
        }
    }
}
