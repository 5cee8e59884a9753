/*
 * Runs in-world self-checks for the herb trader guest and reports each one through WorldTest.Ok or
 * WorldTest.Fail. Each check gathers problems into a list and reports a single Fail naming all of
 * them, or a single Ok when the list is empty. CheckHerbPrices only reads HerbTrade values.
 * CheckHerbShop buys one offer through the game's store window and must be run as an iterator,
 * since it waits one frame after the purchase. CheckHerbShop and CheckRemedies change the player's
 * known materials, inventory, unique keys and status effects, and both put their changes back
 * before returning.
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
        /// Checks the ware list, fixed and seeded prices, the favourite multiplier, the daily
        /// factor range and the favourite picks, all without touching the world.
        /// </summary>
        private static void CheckHerbPrices()
        {
            Dictionary<string, float> wares = HerbTrade.BasePrices;
            var problems = new List<string>();
            // The trader must list at least 30 wares and buy wild leek. It must refuse both bacon
            // and NoDish.
            if (wares.Count < 30 || !HerbTrade.Buys("KM_WildLeek") || HerbTrade.Buys("KM_Bacon") ||
                HerbTrade.Buys(NoDish))
                problems.Add($"{wares.Count} Waren, Wild leek {HerbTrade.Buys("KM_WildLeek")}, " +
                             $"Bacon {HerbTrade.Buys("KM_Bacon")}");
            // Forty seeds spaced 7919 apart (7919, 15838, … 316760) stand for different days or
            // visits.
            List<int> seeds = Enumerable.Range(1, 40).Select(i => i * 7919).ToList();
            // Wild leek must cost exactly 1 under every seed. Distinct must therefore leave a
            // single value.
            var cost = seeds.Select(s => HerbTrade.Price("KM_WildLeek", s, false)).Distinct().ToList();
            if (cost.Count != 1 || cost[0] != 1)
                problems.Add("Wild leek kostet " + string.Join("/", cost) + " statt immer 1");
            // If the dictionary is empty, First throws here.
            var priciest = wares.OrderByDescending(w => w.Value).First();
            // GetValueOrDefault() turns an untiered item into the enum's zero value.
            // FirstOrDefault gives null when no ware is DeepNorth, and then the comparison below
            // is skipped.
            string deepNorthWare = wares.Where(w => Loot.TierOf(w.Key).GetValueOrDefault() == LootTier.DeepNorth).Select(w => w.Key).FirstOrDefault();
            // Because && binds tighter than ||, the hazelnut comparison only counts when a
            // DeepNorth ware exists. The priciest base price must reach 8 in every case.
            if (priciest.Value < 8f || deepNorthWare != null &&
                HerbTrade.Price(deepNorthWare, 1, false) <= HerbTrade.Price("KM_Hazelnuts", 1, false))
                problems.Add($"Teuerste Ware {priciest.Key} nur {priciest.Value:0.0}, " +
                             $"Deep North {deepNorthWare} nicht teurer als Haselnüsse");
            // For every seed, the first 12 wares in dictionary order must cost exactly
            // FavouriteFactor times their normal price. This is an exact float equality, not a
            // tolerance.
            bool doubled = seeds.All(s => wares.Keys.Take(12).All(w => HerbTrade.Price(w, s, true) == HerbTrade.FavouriteFactor * HerbTrade.Price(w, s, false)));
            // The daily factor for KM_Cep must stay within DayLow..DayHigh, with 0.001 slack for
            // rounding. Across the 40 seeds it must also spread by at least 0.2, so it cannot be
            // nearly constant.
            List<float> factors = seeds.Select(s => HerbTrade.DayFactor("KM_Cep", s)).ToList();
            if (!doubled || factors.Min() < HerbTrade.DayLow - 0.001f || factors.Max() > HerbTrade.DayHigh + 0.001f ||
                factors.Max() - factors.Min() < 0.2f)
                problems.Add($"Lieblinge doppelt {doubled}, Tagesfaktor {factors.Min():0.00}–{factors.Max():0.00}");
            // Picking twice with the same tier and seed must give the same ordered list, which
            // shows the pick is deterministic.
            List<string> favourites = HerbTrade.PickFavourites(LootTier.Meadows, 4242);
            List<string> again = HerbTrade.PickFavourites(LootTier.Meadows, 4242);
            // The list must hold exactly Favourites entries with no repeats. Untiered items count
            // as Meadows here, so only items from a higher tier fail. The Meadows purse must also
            // equal 100.
            if (favourites.Count != HerbTrade.Favourites || favourites.Distinct().Count() != favourites.Count ||
                !favourites.SequenceEqual(again) ||
                favourites.Any(f => Loot.TierOf(f).GetValueOrDefault(LootTier.Meadows) > LootTier.Meadows) ||
                HerbTrade.Purse(LootTier.Meadows) != 100)
                problems.Add($"Lieblinge {string.Join(", ", favourites)} (zweimal gleich {favourites.SequenceEqual(again)}), " +
                             $"Börse Meadows {HerbTrade.Purse(LootTier.Meadows)}");
            if (problems.Count == 0)
                WorldTest.Ok($"Kräuterhändlerin, Preise: {wares.Count} Waren, Wild leek immer 1 Münze, am teuersten {Guest.ItemName(priciest.Key)} " +
                             $"(Grundpreis {priciest.Value:0.0}); Lieblinge doppelt, Tagesfaktor {HerbTrade.DayLow:0.0}–{HerbTrade.DayHigh:0.0}; " +
                             $"in den Meadows z. B. {string.Join(", ", favourites.Select(Guest.ItemName))}, Börse {HerbTrade.Purse(LootTier.Meadows)}");
            else WorldTest.Fail("Kräuterhändlerin, Preise: " + string.Join("; ", problems));
        }

        /// <summary>
        /// Compares the trader's live offers with HerbTrade.ShopStock, then buys the first offer
        /// through the native store. In the finally block it undoes the purchase, coins and known
        /// materials.
        /// </summary>
        private static IEnumerator CheckHerbShop(Player player, GuestVisitor wife)
        {
            // Unity's bool conversion treats a missing or destroyed object as false, so both
            // checks also cover destroyed components.
            Trader trader = wife ? wife.GetComponent<Trader>() : null;
            StoreGui store = StoreGui.instance;
            if (!trader || !store)
            {
                WorldTest.Fail($"Kräuter-Shop: Händler-Komponente {(bool)trader}, natives Ladenfenster {(bool)store}");
                yield break;
            }

            Inventory inventory = player.GetInventory();
            var knownMaterials = player.m_knownMaterial.ToList();
            // The coin count taken before anything changes is the target for the purchase check
            // and for the restore in the finally block.
            int originalCoins = inventory.CountItems("$item_coins", -1, true);
            // These start empty so the finally block undoes only what was actually set before an
            // early exit.
            string purchasedItem = string.Empty;
            int itemCountBefore = 0;
            string buyKey = string.Empty;

            // Every yield break below still passes through finally. Cleanup therefore runs on
            // every path once the iterator is run to its end.
            try
            {
                // Every content item's material name is marked known before the offers are read.
                // The trader's list and ShopStock, which receives the player, are then both
                // computed against the same full set.
                foreach (ItemDef def in ContentLoader.Items)
                {
                    ItemDrop.ItemData.SharedData data = ObjectDB.instance.GetItemPrefab(def.Id)
                        ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (data != null) player.m_knownMaterial.Add(data.m_name);
                }

                List<Trader.TradeItem> offers = trader.GetAvailableItems();
                List<Trader.TradeItem> expected = HerbTrade.ShopStock(player, wife.Tier, wife.PriceSeed);
                // Together, the count conditions require expected.Count to be no larger than
                // ShopStockSize. Every offer needs a prefab, a positive price and stack, and a
                // unique buy key starting with km_herb_ (compared ordinally).
                if (expected.Count == 0 || offers.Count != expected.Count ||
                    offers.Count != Mathf.Min(expected.Count, HerbTrade.ShopStockSize) ||
                    offers.Select(m => m.m_buyKey).Distinct().Count() != offers.Count ||
                    !offers.All(n => n.m_prefab && n.m_price > 0 && n.m_stack > 0 &&
                        n.m_buyKey.StartsWith("km_herb_", StringComparison.Ordinal)))
                {
                    WorldTest.Fail($"Kräuter-Shop: Bestand {offers.Count}, erwartet {expected.Count}, " +
                        $"gültige Angebote {offers.Count(o => o.m_prefab && o.m_price > 0 && o.m_stack > 0)}");
                    yield break;
                }

                Trader.TradeItem offer = offers[0];
                purchasedItem = offer.m_prefab.name;
                itemCountBefore = WorldTest.Count(player, purchasedItem);
                buyKey = offer.m_buyKey;
                // If the key were already set, buyKeyAdded below could not show that this purchase
                // set it.
                if (player.HaveUniqueKey(buyKey))
                {
                    WorldTest.Fail($"Kräuter-Shop: BuyKey war vor dem Test bereits gesetzt ({buyKey})");
                    yield break;
                }

                // Stapelgrenze ist 999: große Angebote erst aufteilen, dann den regulären Kauf aufrufen
                int coinsToAdd = offer.m_price;
                // The player gets exactly the offer price in coins. For example, a price of 2500
                // is added as 999, 999 and 502.
                while (coinsToAdd > 0)
                {
                    int amount = Mathf.Min(999, coinsToAdd);
                    inventory.AddItem("Coins", amount, 1, 0, 0L, string.Empty, false, false);
                    coinsToAdd -= amount;
                }

                // Showing the window, selecting the offer and calling BuySelectedItem runs the
                // store's own purchase path. One frame is awaited before the results are read.
                store.Show(trader);
                store.m_selectedItem = offer;
                store.BuySelectedItem();
                store.Hide();
                yield return null;

                bool buyKeyAdded = player.HaveUniqueKey(buyKey);
                int itemDelta = WorldTest.Count(player, purchasedItem) - itemCountBefore;
                int changeCoins = inventory.CountItems("$item_coins", -1, true) - originalCoins;
                // Exactly the price was added beforehand, so a net coin change of zero means
                // exactly the price was paid. The item gain must equal the offer's stack.
                if (buyKeyAdded && itemDelta == offer.m_stack && changeCoins == 0)
                    WorldTest.Ok($"Kräuter-Shop: natives Händler-Menü zeigt {offers.Count} zufällige bekannte Waren; " +
                        $"{offer.m_stack}× {Guest.ItemName(purchasedItem)} für {offer.m_price} Münzen gekauft");
                else
                    WorldTest.Fail($"Kräuter-Shop: Kauf {purchasedItem}, BuyKey " +
                        $"{(buyKeyAdded ? "gesetzt" : "fehlt")}, Ware {itemDelta}/{offer.m_stack}, " +
                        $"Münzen {inventory.CountItems("$item_coins", -1, true)}/{originalCoins}");
            }
            finally
            {
                // The buy key is removed, and any gain of the bought item over the earlier count
                // is taken back.
                store.Hide();
                if (buyKey.Length > 0) player.RemoveUniqueKey(buyKey);
                if (purchasedItem.Length > 0)
                {
                    int extra = WorldTest.Count(player, purchasedItem) - itemCountBefore;
                    if (extra > 0) HerbTrade.Take(player, purchasedItem, extra);
                }

                // Coins are reset by removing them all and re-adding the saved count in stacks of
                // at most 999. The total is restored, not the former stack layout.
                WorldTest.RemoveAll(player, "Coins");
                for (int coinsToRestore = originalCoins; coinsToRestore > 0;)
                {
                    int amount = Mathf.Min(999, coinsToRestore);
                    inventory.AddItem("Coins", amount, 1, 0, 0L, string.Empty, false, false);
                    coinsToRestore -= amount;
                }

                // Clearing before re-adding drops the materials added at the start, leaving
                // exactly the snapshot.
                player.m_knownMaterial.Clear();
                foreach (string material in knownMaterials) player.m_knownMaterial.Add(material);
            }
        }

        /// <summary>
        /// Sums stack sizes per drop-prefab name, so split stacks of one item give one entry. Items
        /// without a drop prefab are left out.
        /// </summary>
        private static Dictionary<string, int> Stacks(Inventory inventory) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab)
                .GroupBy(i => i.m_dropPrefab.name)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

        /// <summary>
        /// Checks the remedy items, gift-roll shares, the wound salve against poison, the
        /// herb-sight pins and lights, and the glow salve.
        /// </summary>
        private static void CheckRemedies(Player player)
        {
            var problems = new List<string>();
            // Each remedy must resolve to a consumable with a status effect, at least one non-null
            // icon and a name that passes the Localized/Broken check. Otherwise its id is listed.
            foreach (string id in HerbTrade.Remedies)
            {
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(id)
                    ?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (shared != null && !Broken(Localized(shared.m_name)) && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_consumeStatusEffect &&
                      shared.m_icons.Any(i => i))
                    continue;
                problems.Add($"{id}: Item {shared != null}, Effekt {shared != null && shared.m_consumeStatusEffect}");
            }

            var before = player.m_knownMaterial.ToList();

            // The fixed seed 77 makes the 2000 rolls, and the 300 that follow on the same
            // generator, repeat identically on every run.
            var rng = new System.Random(77);
            var gifts = Enumerable.Range(0, 2000).Select(_ => HerbTrade.RollGift(player, LootTier.Meadows, rng))
                .ToList();
            // Shares are fractions of 2000. For example, 500 remedy rolls give 0.25.
            float remedyShare = gifts.Count(r => HerbTrade.Remedies.Contains(r.Item1)) / (float)gifts.Count;
            float rareShare = gifts.Count(r => LootTables.RareFinds.Any(f => f.Item == r.Item1)) / (float)gifts.Count;
            var plant = gifts.Where(r => HerbTrade.Buys(r.Item1)).ToList();
            var tooFar = plant.Where(p => Loot.TierOf(p.Item1).GetValueOrDefault(LootTier.Meadows) > LootTier.Meadows + HerbTrade.GiftTiersAhead).Select(p => p.Item1).Distinct().ToList();
            // Only feeds the success message: the number of distinct gifted plant goods whose
            // material the player already knows.
            var known = plant.Select(p => p.Item1).Distinct().Where(i => player.IsMaterialKnown(MaterialName(i))).ToList();
            // Over 2000 rolls remedies must come near 25 % (within 4 points) and rare finds near 5
            // % (within 2); every other roll must be plant goods, no further than GiftTiersAhead tiers ahead, at
            // least one per stack and from at least five kinds.
            if (Mathf.Abs(remedyShare - HerbTrade.RemedyGiftChance) > 0.04f || Mathf.Abs(rareShare - HerbTrade.RareGiftChance) > 0.02f ||
                plant.Count + gifts.Count(r => HerbTrade.Remedies.Contains(r.Item1)) +
                    gifts.Count(r => LootTables.RareFinds.Any(f => f.Item == r.Item1)) != 2000 ||
                tooFar.Count > 0 || plant.Any(p => p.Item2 < 1) ||
                plant.Select(p => p.Item1).Distinct().Count() < 5)
                problems.Add($"Zugaben: Heilmittel {remedyShare:P0}, Glücksfunde {rareShare:P0}, " +
                             $"Pflanzgut {plant.Count}, zu weit {string.Join(", ", tooFar)}");

            // With no materials known, 300 further rolls must still yield at least one plant good.
            // The snapshot is restored right after.
            player.m_knownMaterial.Clear();
            var plantNoneKnown = Enumerable.Range(0, 300).Select(_ => HerbTrade.RollGift(player, LootTier.Meadows, rng))
                .Where(r => HerbTrade.Buys(r.Item1)).ToList();
            foreach (string material in before) player.m_knownMaterial.Add(material);

            // Wundsalbe: ein bestehendes Gift wird geheilt und danach abgewehrt.
            SEMan seman = player.GetSEMan();
            // Poison is applied, then the wound salve. The poison must be gone, and a second
            // poison applied while the salve lasts must not stick. Both effects are removed
            // afterwards.
            int poison = "Poison".GetStableHashCode();
            seman.AddStatusEffect(poison, true, 0, 0f, -1);
            bool poisoned = seman.HaveStatusEffect(poison);
            seman.AddStatusEffect("KM_SE_WoundSalve".GetStableHashCode(), true, 0, 0f, -1);
            bool woundCured = !seman.HaveStatusEffect(poison);
            seman.AddStatusEffect(poison, true, 0, 0f, -1);
            bool woundProtected = !seman.HaveStatusEffect(poison);
            seman.RemoveStatusEffect("KM_SE_WoundSalve".GetStableHashCode(), true);
            seman.RemoveStatusEffect(poison, true);
            if (!poisoned || !woundCured || !woundProtected)
                problems.Add($"Wundsalbe: vergiftet {poisoned}, geheilt {woundCured}, danach geschützt {woundProtected}");

            // Two wild leek pickables are placed 6 m and 75 m in front of the player.
            GameObject nearby = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("KM_Pickable_WildLeek"),
                player.transform.position + player.transform.forward * 6f, Quaternion.identity);
            GameObject far = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("KM_Pickable_WildLeek"),
                player.transform.position + player.transform.forward * 75f, Quaternion.identity);
            // Without the sight effect, pins and lights must be zero even with the leeks present.
            // With the effect there must be at least two of each, and zero again once it is
            // removed.
            HerbTrade.UpdateSight(player);
            int seenBefore = HerbTrade.SightPinCount, lightsBefore = HerbTrade.SightLightCount;
            seman.AddStatusEffect("KM_SE_HerbSight".GetStableHashCode(), true, 0, 0f, -1);
            HerbTrade.UpdateSight(player);
            int seen = HerbTrade.SightPinCount, lights = HerbTrade.SightLightCount;
            seman.RemoveStatusEffect("KM_SE_HerbSight".GetStableHashCode(), true);
            HerbTrade.UpdateSight(player);
            int forgotten = HerbTrade.SightPinCount, dark = HerbTrade.SightLightCount;
            // The test pickables are removed before the glow check, so they do not stay in the
            // world.
            ZNetScene.instance.Destroy(nearby);
            ZNetScene.instance.Destroy(far);
            // Glowing must be off before the glow salve, on while it is active, and off again
            // after it is removed. UpdateGlow is called after each change.
            HerbTrade.UpdateGlow(player);
            bool darkBefore = !HerbTrade.Glowing;
            seman.AddStatusEffect("KM_SE_GlowSalve".GetStableHashCode(), true, 0, 0f, -1);
            HerbTrade.UpdateGlow(player);
            bool glowsNow = HerbTrade.Glowing;
            seman.RemoveStatusEffect("KM_SE_GlowSalve".GetStableHashCode(), true);
            HerbTrade.UpdateGlow(player);
            bool darkAgain = !HerbTrade.Glowing;
            if (seenBefore != 0 || lightsBefore != 0 || seen < 2 || lights < 2 || forgotten != 0 || dark != 0)
                problems.Add($"Örtsyn: Punkte ohne {seenBefore} (Lichter {lightsBefore}), mit {seen} (Lichter {lights}), " +
                             $"danach {forgotten} (Lichter {dark})");
            if (!darkBefore || !glowsNow || !darkAgain)
                problems.Add($"Lysmossa: dunkel vorher {darkBefore}, leuchtet {glowsNow}, dunkel danach {darkAgain}");
            if (plantNoneKnown.Count == 0)
                problems.Add("Zugaben ohne bekannte Zutaten: kein Pflanzgut");
            // Only reaches Ok when every check in this method added no problem.
            if (problems.Count == 0)
                WorldTest.Ok($"Kräuterhändlerin, Korb: Zugaben {remedyShare:P0} Heilmittel, {rareShare:P1} Glücksfunde, " +
                             $"sonst Pflanzgut aus {plant.Select(p => p.Item1).Distinct().Count()} Arten bis 2 Stufen weiter " +
                             $"(bekannt waren davon {known.Count}); " +
                             $"Wundsalbe heilt Gift und hält es fern, Örtsyn zeigt {seen} Pflanze(n) " +
                             "auf der Karte, Lysmossa leuchtet und erlischt mit der Wirkung");
            else WorldTest.Fail("Kräuterhändlerin, Korb: " + string.Join("; ", problems));
        }

    }
}
