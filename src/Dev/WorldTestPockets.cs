/*
 * Runs the pocket-purchase check as a coroutine against the live world, Haldor's store window and
 * the player's own character. Run first checks the static pocket definitions. It then snapshots
 * the boss keys and resets the character to four rows, and reads Haldor's row offers under
 * different boss-key and row-key states. Each purchase goes through Buy, which hands over exactly
 * the price in coins before buying. The test reads and changes shared game state: global keys, the
 * player's unique keys and values, and inventory size. The finally block puts that state back
 * whether the run ends normally or through an early yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    /// <summary>
    /// Developer test: places Haldor next to the player and buys every unlocked pocket through the store window.
    /// It checks that the row offers follow the boss keys, and afterwards restores the character and the boss keys.
    /// </summary>
    internal static class WorldTestPockets
    {
        private const string Prefix = "Taschen";

        /// <summary>
        /// Only these keys are snapshotted into earned and restored in the finally block; other
        /// global keys are left as they are.
        /// </summary>
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_dragon", "defeated_queen", "defeated_fader" };
        /// <summary>
        /// Reset removes these along with the mod's buy keys, so Haldor's own pockets can be bought
        /// again in the test.
        /// </summary>
        private static readonly string[] VanillaBuyKeys = { "invslot1", "invslot2" };

        public static IEnumerator Run(Player player)
        {
            if (player == null || ZoneSystem.instance == null || StoreGui.instance == null)
            {
                WorldTest.Fail(Prefix + ": Spieler, Welt oder Laden fehlt");
                yield break;
            }

            CheckLadder();

            // earned is the only record of which bosses were defeated before the test, and rows is
            // used only in the closing info message.
            List<string> earned = BossKeys.Where(ZoneSystem.instance.GetGlobalKey).ToList();
            int rows = Pockets.Rows(player);
            // Reset runs before try, so the test starts from four rows and no pocket keys even if
            // a previous run broke off.
            Reset(player);
            GameObject npc = null;
            try
            {
                // This removal sits inside try, so the finally block restores the boss keys even
                // when placing Haldor fails and the coroutine breaks out.
                foreach (string key in BossKeys) ZoneSystem.instance.RemoveGlobalKey(key);

                yield return new WaitForSeconds(0.5f);
                npc = WorldTest.Place("Haldor", player.transform.position + player.transform.forward * 3f, Quaternion.identity);
                Trader trader = npc ? npc.GetComponent<Trader>() : null;
                if (!trader)
                {
                    WorldTest.Fail(Prefix + ": Haldor ließ sich nicht aufstellen");
                    yield break;
                }

                yield return null;
                // Read with no boss keys set, so the pass condition expects this list to be empty.
                List<Trader.TradeItem> none = RowOffers(trader);
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                yield return new WaitForSeconds(0.5f);
                // With the "invrows" value removed, no row offer should appear at all; it is set
                // back to "4", matching the four rows from Reset, before the real offers are read.
                player.RemoveUniqueKeyValue("invrows");
                List<Trader.TradeItem> withoutRows = RowOffers(trader);
                player.AddUniqueKeyValue("invrows", 4.ToString());
                if (withoutRows.Count == 0) WorldTest.Ok(Prefix + ": ohne Reihen-Schlüssel keine Tasche im Angebot (auch nicht Haldors eigene)");
                else WorldTest.Fail(Prefix + ": ohne Reihen-Schlüssel angeboten: " + Describe(withoutRows));

                List<Trader.TradeItem> offers = RowOffers(trader);
                Trader.TradeItem cheapest = offers.FirstOrDefault();
                // translated holds only if localizing changes both name and tooltip; presented
                // requires an offer with no prefab but with an icon and buy effects.
                bool translated = cheapest != null && Localization.instance.Localize(cheapest.m_name) != cheapest.m_name
                    && Localization.instance.Localize(cheapest.m_tooltip) != cheapest.m_tooltip;
                bool presented = cheapest != null && !cheapest.m_prefab && cheapest.m_icon && cheapest.m_buyPlayerEffects != null;
                int coins = Coins(player);
                bool bought = Buy(player, trader, cheapest);
                int height = player.GetInventory().GetHeight();
                float window = InventoryGui.instance.m_player.sizeDelta.y;
                float expected = InventoryGui.instance.m_playerHeight + InventoryGui.instance.m_invGridHeight;
                // Coins(player) == coins holds because Buy first adds the price and then spends
                // it: 250 added and 250 taken leaves the balance unchanged. The window check
                // allows less than one unit of difference from player height plus grid height.
                if (none.Count == 0 && offers.Count == 1 && cheapest?.m_buyKey == "km_pocket_eikthyr" && cheapest.m_price == 250 && translated && presented && bought
                    && Pockets.Rows(player) == 5 && height == 5 && Coins(player) == coins
                    && player.HaveUniqueKey("km_pocket_eikthyr") && RowOffers(trader).Count == 0 && Mathf.Abs(window - expected) < 1f)
                {
                    WorldTest.Ok(Prefix + ": ohne Boss keine, nach Eikthyr '" + Localization.instance.Localize(cheapest.m_name) + "' für "
                        + cheapest.m_price + "; Kauf im Laden gibt Reihe 5, nimmt genau 250 Münzen, Fenster wächst mit, danach nicht mehr im Angebot");
                }
                else
                {
                    WorldTest.Fail(Prefix + $": ohne Boss {none.Count} Angebote, nach Eikthyr {Describe(offers)}, übersetzt {translated}, Icon/Effekt {presented}, "
                        + $"gekauft {bought}, Reihen {Pockets.Rows(player)}/Höhe {height}, Münzen übrig {Coins(player) - coins}, "
                        + $"Fenster {window:0.#} (erwartet {expected:0.#}), danach {Describe(RowOffers(trader))}");
                }

                // With every boss key set, the remaining pockets are bought cheapest first; All
                // stops at the first failed Buy, so later pockets stay unbought.
                foreach (string key in BossKeys) ZoneSystem.instance.SetGlobalKey(key);
                yield return new WaitForSeconds(0.5f);
                List<Trader.TradeItem> ladder = RowOffers(trader).OrderBy(t => t.m_price).ToList();
                string prices = string.Join("/", ladder.Select(t => t.m_price));
                bool all = ladder.All(pocket => Buy(player, trader, pocket));
                List<Trader.TradeItem> leftover = RowOffers(trader);
                // Dropping the last two buy keys at nine rows checks that no pocket is offered
                // past the cap; both keys are added back immediately.
                player.RemoveUniqueKey("km_pocket_fader");
                player.RemoveUniqueKey("invslot2");
                List<Trader.TradeItem> cappedOffers = RowOffers(trader);
                player.AddUniqueKey("km_pocket_fader");
                player.AddUniqueKey("invslot2");
                if (prices == "500/1000/2000/4000" && all && Pockets.Rows(player) == 9
                    && player.GetInventory().GetHeight() == 9 && leftover.Count == 0 && cappedOffers.Count == 0)
                {
                    WorldTest.Ok(Prefix + ": nach allen Bossen 500/1000/2000/4000 (zwei davon Haldors eigene), danach 9 Reihen; "
                        + "auch ohne Kauf-Schlüssel kein Angebot über 9 Reihen");
                }
                else
                {
                    WorldTest.Fail(Prefix + $": Leiter {prices} (500/1000/2000/4000 erwartet), alle gekauft {all}, Reihen {Pockets.Rows(player)}/"
                        + $"Höhe {player.GetInventory().GetHeight()}, übrig {Describe(leftover)}, bei 9 Reihen {Describe(cappedOffers)}");
                }
            }
            finally
            {
                // Reset leaves the character at four rows whatever it had before; the info message
                // reports both counts.
                Reset(player);
                foreach (string key in BossKeys)
                {
                    if (earned.Contains(key)) ZoneSystem.instance.SetGlobalKey(key);
                    else ZoneSystem.instance.RemoveGlobalKey(key);
                }
                // npc is still null if the coroutine stopped before placing Haldor.
                if (npc && ZNetScene.instance) ZNetScene.instance.Destroy(npc);
                WorldTest.Info(Prefix + $": Testcharakter wieder auf {Pockets.Rows(player)} Reihen (vorher {rows})");
            }
        }

        /// <summary>
        /// Checks only the prefab and the static definitions, with no purchase. It expects three
        /// mod offers with strictly rising prices and distinct buy keys, each adding one row at
        /// Haldor, plus Haldor's two vanilla pockets: 4 + 3 + 2 = 9 rows.
        /// </summary>
        private static void CheckLadder()
        {
            TraderOfferDef[] own = Pockets.Set.Offers;
            Trader haldor = ZNetScene.instance.GetPrefab("Haldor")?.GetComponent<Trader>();
            List<Trader.TradeItem> haldorRows = haldor ? haldor.m_items.Where(t => t != null && t.m_incrementKey == "invrows").ToList() : new List<Trader.TradeItem>();
            // Zip pairs each offer with its successor, so three offers give two comparisons; with
            // zero or one offer the result is vacuously true.
            bool ascending = own.Zip(own.Skip(1), (a, b) => a.Price < b.Price).All(x => x);
            bool unique = own.Select(o => o.BuyKey).Distinct().Count() == own.Length && own.All(o => o.AddRows == 1 && o.Trader == "Haldor");
            // Ordinal sorting makes the comparison with "invslot1,invslot2" independent of the
            // order of Haldor's items.
            string haldorKeys = string.Join(",", haldorRows.Select(t => t.m_buyKey).OrderBy(k => k, StringComparer.Ordinal));
            if (own.Length == 3 && ascending && unique
                && haldorKeys == string.Join(",", VanillaBuyKeys)
                && 4 + own.Length + haldorRows.Count == 9)
            {
                WorldTest.Ok($"{Prefix}: 4 + {own.Length} (Mod) + {haldorRows.Count} (Haldor) = 9 Reihen, "
                    + "Preise " + string.Join("/", own.Select(o => o.Price)) + " und Haldors " + string.Join("/", haldorRows.Select(t => t.m_price)));
            }
            else
            {
                WorldTest.Fail($"{Prefix}: {own.Length} eigene (3 erwartet), steigend {ascending}, eindeutig {unique}, Haldors Taschen '{haldorKeys}'");
            }
        }

        private static List<Trader.TradeItem> RowOffers(Trader trader)
        {
            // Only currently available items that increment "invrows" count as row offers, so
            // ordinary trade goods are ignored.
            return trader.GetAvailableItems().Where(t => t != null && t.m_incrementKey == "invrows").ToList();
        }

        private static string Describe(IEnumerable<Trader.TradeItem> offers)
        {
            // Renders one offer as, for example, 'km_pocket_eikthyr 250'.
            return "'" + string.Join(", ", offers.Select(t => $"{t.m_buyKey} {t.m_price}")) + "'";
        }

        /// <summary>
        /// Returns true only if the store purchase added exactly one row, took exactly the offer
        /// price and granted its buy key; a null offer returns false without opening the store.
        /// </summary>
        private static bool Buy(Player player, Trader trader, Trader.TradeItem offer)
        {
            if (offer == null) return false;
            int rows = Pockets.Rows(player);
            GiveCoins(player, offer.m_price);
            // The balance is read after the coins are added, so the deduction check measures only
            // what the purchase itself took.
            int coins = Coins(player);
            StoreGui store = StoreGui.instance;
            store.Show(trader);
            store.m_selectedItem = offer;
            store.BuySelectedItem();
            store.Hide();
            return Pockets.Rows(player) == rows + 1 && Coins(player) == coins - offer.m_price && player.HaveUniqueKey(offer.m_buyKey);
        }

        /// <summary>
        /// Counts by the shared item name, so every coin stack in the inventory is included.
        /// </summary>
        private static int Coins(Player player) => player.GetInventory().CountItems("$item_coins");

        private static void GiveCoins(Player player, int amount)
        {
            // Adds stacks of at most 999, so 2000 coins go in as 999, 999 and 2.
            while (amount > 0)
            {
                int stack = Mathf.Min(999, amount);
                player.GetInventory().AddItem("Coins", stack, 1, 0, 0L, string.Empty);
                amount -= stack;
            }
        }

        private static void Reset(Player player)
        {
            Inventory inventory = player.GetInventory();
            // Items in row index 4 or higher are removed before the inventory shrinks back to four
            // rows; the list is copied first because removal changes the collection.
            foreach (ItemDrop.ItemData stray in inventory.GetAllItems().Where(i => i.m_gridPos.y >= 4).ToList()) inventory.RemoveItem(stray);
            string shared = "$item_coins";
            // Removes every coin, including coins added by GiveCoins that a failed purchase left
            // behind.
            inventory.RemoveItem(shared, inventory.CountItems(shared), -1, true);
            foreach (string key in Pockets.Set.Offers.Select(o => o.BuyKey).Concat(VanillaBuyKeys)) player.RemoveUniqueKey(key);
            player.SetInventorySize(4);
        }
    }
}
