/*
 * Runs an in-world test of the guest visitors and reports each result through WorldTest.Ok or
 * WorldTest.Fail. Run saves the player's known recipes, materials and scrolls along with the
 * environment debug settings. It then forces the Guest and SecretRecipes overrides, runs the
 * synchronous checks in a fixed order and waits on the visit coroutine. Throughout, it counts
 * logged exceptions and "has no receiver" messages, and its finally block puts every saved value
 * back. CheckHerbalist summons the herbalist at a fireplace, tests greeting, buying, refusing and
 * emptying her purse, and then hands back whatever the test added to the inventory.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;
using Biomes = Elvatec.Content.Biomes;

namespace Elvatec.Dev
{
    internal static partial class WorldTestGuest
    {
        /// <summary>
        /// Coroutine: all state is captured before anything is changed, so the finally block can
        /// restore exactly what was there before the test.
        /// </summary>
        internal static IEnumerator Run(Player player)
        {
            // The three debug fields are copied here because the checks may change the time of day
            // and environment, and they are written back at the end.
            var env = EnvMan.instance;
            var debugTimeOfDay = env.m_debugTimeOfDay;
            var debugTime = env.m_debugTime;
            var debugEnv = env.m_debugEnv;
            var secretsOverride = SecretRecipes.EnabledOverride;
            var spawned = new List<GameObject>();
            var errors = new List<string>();
            // ToList makes snapshot copies, so the Forget calls below and anything learned during
            // the test do not change what Restore later puts back.
            var knownRecipes = player.m_knownRecipes.ToList();
            var knownMaterial = player.m_knownMaterial.ToList();
            var knownScrolls = Biomes.Secrets.Scrolls.Where(scroll => SecretRecipes.Knows(player, scroll)).ToList();

            // Local handler that shares the errors list with the verdict after the visit. Only
            // exceptions and "has no receiver" messages are kept; plain errors and warnings are
            // ignored.
            void OnLog(string condition, string stackTrace, LogType type)
            {
                if (type == LogType.Exception || condition.Contains("has no receiver"))
                    errors.Add(condition);
            }

            // Subscribed before the try block, so the finally block always has a matching
            // unsubscribe.
            Application.logMessageReceived += OnLog;
            try
            {
                SecretRecipes.EnabledOverride = true;
                Guest.EnabledOverride = true;
                Guest.DvergrOverride = 0f;
                Guest.HerbalistOverride = 0f;
                // Turning AutoArrive off keeps guests from appearing on their own, so only the
                // visits the test summons take place.
                Guest.AutoArrive = false;
                // Every secret scroll is forgotten so the checks start with none known; the saved
                // knownScrolls list is restored afterwards.
                foreach (var scroll in Biomes.Secrets.Scrolls)
                    SecretRecipes.Forget(player, scroll);
                CheckPrefab();
                CheckTexts();
                CheckClock();
                CheckChance();
                CheckWishes(player);
                CheckRewards(player);
                CheckHerbPrices();
                CheckRemedies(player);
                // Unity runs the nested coroutine to completion before continuing, so log errors
                // raised during the visit are counted in the verdict below.
                yield return VisitAtFire(player, spawned);
                if (errors.Count == 0)
                    WorldTest.Ok("Skalde: keine Ausnahme und kein Animations-Ereignis ohne Empfänger während des Tests");
                else
                    WorldTest.Fail($"Skalde: {errors.Count} Fehler im Log, z. B. {string.Join(" | ", errors.Distinct().Take(3))}");
            }
            finally
            {
                Application.logMessageReceived -= OnLog;
                // All overrides are cleared here, including ClockOverride, ChanceOverride,
                // NoWishOverride and RewardOverride, which Run itself never sets.
                Guest.ClockOverride = null;
                Guest.ChanceOverride = null;
                Guest.NoWishOverride = false;
                Guest.RewardOverride = null;
                Guest.EnabledOverride = null;
                Guest.DvergrOverride = null;
                Guest.HerbalistOverride = null;
                Guest.AutoArrive = true;
                SecretRecipes.EnabledOverride = secretsOverride;
                // Looping over a copy keeps the loop valid even if Dismiss removes the visitor
                // from Instances.
                foreach (var visitor in GuestVisitor.Instances.ToList())
                    if (visitor) visitor.Dismiss();
                // The Unity bool check skips objects already destroyed during the test.
                foreach (var go in spawned)
                    if (go && ZNetScene.instance) ZNetScene.instance.Destroy(go);
                Restore(player, knownRecipes, knownMaterial, knownScrolls);
                // Song status effects are looked up by the stable hash of their name and removed.
                foreach (var song in Guest.Songs)
                    player.GetSEMan().RemoveStatusEffect(song.GetStableHashCode(), true);
                env.m_debugTimeOfDay = debugTimeOfDay;
                env.m_debugTime = debugTime;
                env.m_debugEnv = debugEnv;
            }
        }

        /// <summary>
        /// Coroutine: each check's outcome is stored in a bool, and the final test combines all of
        /// them into one Ok or Fail line.
        /// </summary>
        private static IEnumerator CheckHerbalist(Player player, Fireplace fire)
        {
            // Fails at once if the herbalist prefab is not ready, the fire is gone, or no seat is
            // found near it.
            if (!Guest.HerbalistReady || !fire || !Guest.FindSeat(fire.transform.position, out var herbSeat, out var herbOut))
            { WorldTest.Fail($"Kräuterhändlerin: Prefab da {Guest.HerbalistReady}, Feuer {(bool)fire}"); yield break; }
            WorldTestGuest.Banish(fire.transform.position, 60f);
            var inventory = player.GetInventory();
            // These baseline counts let the end of the method pay back only the difference the
            // test caused.
            var coinsBefore = WorldTest.Count(player, "Coins");
            var before = Stacks(inventory);
            var herb = Guest.Summon(herbSeat, herbOut, "KM_Bacon", LootTier.Meadows, 0, false, false, true);
            // The greeting is read after 2.5 s and the wish line after another 6.5 s, 9 s after
            // summoning in total.
            yield return new WaitForSeconds(2.5f);
            var greeting = herb != null ? herb.LastSaid : "";
            yield return new WaitForSeconds(6.5f);
            if (herb == null) { WorldTest.Fail("Kräuterhändlerin: ließ sich nicht herbeirufen"); yield break; }
            var wishLine = herb.LastSaid;
            var favourites = herb.Favourites;
            var purse = herb.Purse;
            var herbText = herb.GetHoverText();
            yield return CheckHerbShop(player, herb);
            var greetingsOk = favourites.Count == HerbTrade.Favourites
                && favourites.All(id => ItemManager.Instance.GetItem(id) != null)
                && Guest.Lines["herb_arrive"].Contains(greeting) && !herbText.Contains("$")
                && herb.Sitting;
            WorldTest.Photo("gast_kraeuterfrau", herbSeat + herbOut * Vector3.forward * 2.2f + Vector3.up * 1.3f, herbSeat + Vector3.up * 0.8f, 50f);
            WorldTest.RemoveAll(player, "KM_WildLeek");
            var marketPrice = herb.PriceOf("KM_WildLeek");
            var armful = inventory.AddItem("KM_WildLeek", 20, 1, 0, 0, "", false);
            if (armful != null) Offer(armful);
            yield return new WaitForSeconds(0.6f);
            // The number of leeks she can afford, capped at the 20 offered. For example, purse 50
            // at price 3 gives min(20, 16) = 16; a price of 0 gives 0.
            var soldAll = marketPrice > 0 ? Mathf.Min(20, purse / marketPrice) : 0;
            var paidCoins = WorldTest.Count(player, "Coins") - coinsBefore;
            var giftsGiven = herb.LastGifts.Count;
            // Up to 5 items per gift may come back. With soldAll 16 and 2 gifts, the number still
            // held must be between 4 and 14.
            var soldArmful = armful != null && WorldTest.Count(player, "KM_WildLeek") is var stillHeld
                && stillHeld >= 20 - soldAll && stillHeld <= 20 - soldAll + 5 * giftsGiven
                && paidCoins == soldAll * marketPrice && herb.Purse == purse - paidCoins
                && herb.LastSaid.Contains(Guest.ItemName("KM_WildLeek"))
                && giftsGiven == HerbTrade.GiftsBetween(0, paidCoins);
            WorldTest.RemoveAll(player, "KM_WildLeek");
            // Was sie nicht will, lehnt sie ab
            var kept = inventory.AddItem(NoDish, 3, 1, 0, 0, "", false);
            if (kept != null) Offer(kept);
            // A refused offer leaves all 3 items with the player, and her reply names the item.
            var keptGift = kept != null && WorldTest.Count(player, NoDish) == 3
                && herb.LastSaid.Contains(Guest.ItemName(NoDish));
            WorldTest.RemoveAll(player, NoDish);
            // Ein Werkzeug nimmt sie nicht an
            var axe = inventory.AddItem("AxeStone", 1, 1, 0, 0, "", false);
            // UseItem must return false for the axe, and the axe is removed either way.
            var toolRefused = axe != null && !herb.UseItem(player, axe);
            if (axe != null) inventory.RemoveItem(axe);
            // Leer kaufen: bis zu sechs Stapel, solange sie bleibt
            var product = HerbTrade.BasePrices.Keys.FirstOrDefault(id => ItemManager.Instance.GetItem(id) != null);
            var each = herb != null && product != null ? Mathf.Max(1, herb.PriceOf(product)) : 1;
            var heldIn = 0;
            var piles = 0;
            // Offers up to six stacks of 40, stopping as soon as she leaves the Waiting state,
            // which is expected once her purse runs out.
            while (piles < 6 && product != null && herb != null && herb.State == GuestVisitor.Waiting)
            {
                var stack = inventory.AddItem(product, 40, 1, 0, 0, "", false);
                if (stack == null) break;
                heldIn += stack.m_stack;
                Offer(stack);
                giftsGiven += herb.LastGifts.Count;
                yield return new WaitForSeconds(0.5f);
                piles++;
            }
            var held = WorldTest.Count(player, product);
            // After the leek sale, purse - paidCoins coins are left, so that many coins' worth of the
            // product (at its price each) should be gone; all coins paid since the start must equal
            // the starting purse.
            var emptyPurse = herb != null && herb.Purse == 0 && herb.State == GuestVisitor.Served
                && WorldTest.Count(player, "Coins") - coinsBefore == purse
                && held >= heldIn - (purse - paidCoins) / each && held <= heldIn - (purse - paidCoins) / each + 5 * giftsGiven
                && giftsGiven == HerbTrade.GiftsBetween(0, purse);
            yield return new WaitForSeconds(1f);
            var thanks = herb != null ? herb.LastSaid : "";
            // Checks that her last line after one second is one of the herb_gift lines.
            var thanked = Guest.Lines["herb_gift"].Contains(thanks);
            // WaitGone waits up to 17 s. The Unity null check then reads a destroyed herbalist as
            // null.
            yield return WaitGone(herb, 17f);
            var herbGone = herb == null;
            // Was der Test ins Inventar brachte, wieder abgeben
            foreach (var pair in Stacks(inventory))
            {
                // Only the amount above the baseline is taken, so items the player had before the
                // test are kept.
                var had = before.TryGetValue(pair.Key, out var n) ? n : 0;
                if (pair.Value > had) HerbTrade.Take(player, pair.Key, pair.Value - had);
            }
            if (greetingsOk && soldArmful && keptGift && toolRefused && emptyPurse && thanked && herbGone)
                WorldTest.Ok($"Kräuterhändlerin: grüßt (\"{greeting}\"), nennt ihre Lieblinge (\"{wishLine}\"); kauft 20 Wild leek für {paidCoins} Münzen, lehnt Holz ab, lässt die Axt durch; mit leerer Börse "
                    + $"({purse} Münzen ausgezahlt, {giftsGiven} Zugaben aus dem Korb) bedankt sie sich (\"{thanks}\") und geht");
            else WorldTest.Fail($"Kräuterhändlerin: Gruß '{greeting}', Lieblinge '{wishLine}' (stimmt {greetingsOk}); Wild leek verkauft {soldArmful} "
                    + $"(Preis {marketPrice}, {paidCoins} Münzen, Börse {purse} → {(herb != null ? herb.Purse : -1)}); Holz abgelehnt {keptGift}, Axt durch {toolRefused}; "
                    + $"leer gekauft {emptyPurse} mit {product} ({giftsGiven} Zugaben, soll {HerbTrade.GiftsBetween(0, purse)}), Dank '{thanks}' "
                    + $"({thanked}), fort {herbGone}");

            // Local helper that captures herb and player. It discards UseItem's result, because
            // the effects are checked through counts and LastSaid instead.
            void Offer(ItemDrop.ItemData item) => herb.UseItem(player, item);
        }
    }
}
