/*
 * Keeps the mod's definitions in static tables (special buffs, trader offers, requests and talk
 * lines, extra mining drops) and applies them through Harmony patches on game methods. The Add and
 * Set methods fill the tables, and the patches read them each time the game runs the patched code.
 * A few patches share a static value across one game call: a prefix sets it, a finalizer clears
 * it, and a patch on a method called in between reads it. This is how fishingStaminaFactor reaches
 * Player.UseStamina and how currentMineDrops reaches DropTable.GetDropList. Other pairs change
 * game data in a prefix and restore it in a finalizer: trophy drop chances and a food's consume
 * effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace Elvatec.Content
{
    /// <summary>
    /// Harmony reads the HarmonyPatch, HarmonyPrefix, HarmonyPostfix and HarmonyFinalizer
    /// attributes on each method below to decide which game method it hooks and when it runs.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        // Fugu (Kugelfisch) poisons some who eat it.
        public const string FuguItem = "KM_Fugu";
        /// <summary>
        /// Status effect added by AfterEating when the Fugu roll succeeds.
        /// </summary>
        public const string FuguPoison = "KM_SE_PufferPoison";
        /// <summary>
        /// AfterEating compares Random.value &lt; 0.2 against this, so roughly one Fugu meal in
        /// five poisons.
        /// </summary>
        private const float FuguChance = 0.2f;
        // Eating Thor's pea soup on a Thursday grants an extra buff.
        public const string ThorsSoupItem = "KM_ThorsPeaSoup";
        /// <summary>
        /// Granted only when the local system clock reports a Thursday at the moment the soup is
        /// eaten.
        /// </summary>
        public const string ThorsDayBuff = "KM_SE_ThorsDay";
        // Julgrot grants a lucky almond's buff to some who eat it.
        public const string JulgrotItem = "KM_Julgrot";
        /// <summary>
        /// Status effect added by AfterEating when the Julgrot roll succeeds, together with a
        /// centre-screen message.
        /// </summary>
        public const string AlmondBuff = "KM_SE_LuckyAlmond";
        /// <summary>
        /// Compared as Random.value &lt; 0.25, so roughly one Julgrot meal in four gives the buff.
        /// </summary>
        private const float AlmondChance = 0.25f;

        /// <summary>Buffs with special gameplay meaning.</summary>
        private static readonly Dictionary<int, BuffDef> SpecialBuffs = new Dictionary<int, BuffDef>();
        /// <summary>
        /// Stable hashes of every status named in any registered BlockStatus list. BlockStatus uses
        /// this set as a quick pre-filter before it scans the active buffs. Nothing here ever
        /// removes entries from it.
        /// </summary>
        private static readonly HashSet<int> BlockableStatus = new HashSet<int>();
        /// <summary>
        /// Registers a buff only if it has at least one effect. The key is the stable hash of its
        /// Id, so a later def with the same Id replaces the earlier one.
        /// </summary>
        public static void AddSpecialBuff(BuffDef def)
        {
            // A def is dropped only if every field is neutral: no BlockStatus list, TrophyChance
            // and FishingStamina at most 0, no NetCatch, SpawnRate at most 0, no CoinLuck,
            // ComfortBonus at most 0 and RestedFactor at most 1. Any single active field is enough
            // to keep it.
            if (def.BlockStatus == null && def.TrophyChance <= 0f && def.FishingStamina <= 0f && !def.NetCatch
                && def.SpawnRate <= 0f && !def.CoinLuck && def.ComfortBonus <= 0 && def.RestedFactor <= 1f)
            {
                return;
            }
            // ActiveSpecials looks buffs up by StatusEffect.NameHash(). A def therefore takes
            // effect only while a status effect whose name hash equals the hash of this Id is
            // active.
            SpecialBuffs[def.Id.GetStableHashCode()] = def;
            // A null BlockStatus counts as an empty list, so buffs without one add nothing to the
            // block set.
            foreach (var status in def.BlockStatus ?? Array.Empty<string>())
            {
                BlockableStatus.Add(status.GetStableHashCode());
            }
        }

        // trader offers, re-filtered on every visit for the "known materials" and month options
        private static readonly List<(TraderOfferDef def, Trader.TradeItem trade)> Offers = new List<(TraderOfferDef, Trader.TradeItem)>();
        /// <summary>
        /// Item hand-in requests. GiveToTrader looks them up by trader name and item prefab name,
        /// and ExtendTrader adds their items to the trader's wanted list.
        /// </summary>
        private static readonly List<TraderRequestDef> Requests = new List<TraderRequestDef>();
        /// <summary>
        /// Extra idle lines, added to the matching trader's random talk in ExtendTrader.
        /// </summary>
        private static readonly List<TraderTalkDef> TalkLines = new List<TraderTalkDef>();
        /// <summary>
        /// Replaces all three tables wholesale. Each offer's TradeItem is built once here, so
        /// AddOffers adds the same instance on every visit, and its Contains check looks for that
        /// instance.
        /// </summary>
        public static void SetTraders(IEnumerable<TraderOfferDef> offers, IEnumerable<TraderRequestDef> requests, IEnumerable<TraderTalkDef> talk)
        {
            Offers.Clear();
            // Pairs each def with its prebuilt TradeItem. MakeTrade leaves m_prefab null when the
            // item cannot be resolved.
            Offers.AddRange(offers.Select(def => (def, trade: MakeTrade(def))));
            // an offer must be a pocket (AddRows) or a resolvable item; a pocket needs a BuyKey
            foreach (var (def, trade) in Offers.Where(o => o.def.AddRows == 0 && !o.trade.m_prefab))
            {
                // The broken offer is only logged and stays in Offers. AddOffers skips it later
                // because its m_prefab is empty.
                Jotunn.Logger.LogError($"Angebot von {def.Trader}: Item '{def.Item}' fehlt");
            }
            // A pocket offer without a BuyKey is logged but kept.
            foreach (var (def, _) in Offers.Where(o => o.def.AddRows > 0 && string.IsNullOrEmpty(o.def.BuyKey)))
            {
                Jotunn.Logger.LogError($"Angebot von {def.Trader}: Tasche '{def.NameEn}' ohne BuyKey");
            }
            Requests.Clear();
            Requests.AddRange(requests);
            TalkLines.Clear();
            TalkLines.AddRange(talk);
        }
        /// <summary>
        /// Builds a trader entry from a def. Every string field starts empty rather than null, and
        /// the pocket or item branch below fills in what differs.
        /// </summary>
        private static Trader.TradeItem MakeTrade(TraderOfferDef def)
        {
            var trade = new Trader.TradeItem
            {
                m_stack = def.Stack,
                m_price = def.Price,
                m_requiredGlobalKey = string.Empty,
                m_buyKey = def.BuyKey ?? string.Empty,
                m_name = string.Empty,
                m_tooltip = string.Empty,
                m_incrementKey = string.Empty,
                m_buyPlayerEffects = new EffectList()
            };
            // Pocket offers carry no prefab. The increment key "invrows" with amount AddRows is
            // what AddOffers later uses to recognise and filter pockets. Their name and tooltip
            // are localisation tokens built from the BuyKey.
            if (def.AddRows > 0)
            {
                // a pocket: no inventory item, it adds inventory rows to the purchaser
                trade.m_name = "$" + ContentLoader.Token(def.BuyKey ?? string.Empty);
                trade.m_tooltip = trade.m_name + "_tooltip";
                trade.m_incrementKey = "invrows";
                trade.m_incrementAmount = def.AddRows;
            }
            else
            {
                // An unknown item id leaves m_prefab null. SetTraders reports this and AddOffers
                // then skips the offer.
                trade.m_prefab = PrefabManager.Instance.GetPrefab(def.Item)?.GetComponent<ItemDrop>();
            }
            return trade;
        }
        /// <summary>
        /// Removes Unity's "(Clone)" suffix from instance names, so an instance called
        /// "Trader(Clone)" matches defs that name "Trader".
        /// </summary>
        private static string TraderName(Trader trader) => trader.name.Replace("(Clone)", string.Empty).Trim();

        // material mining
        private static readonly Dictionary<string, List<MineDropDef>> MineDropsBySource = new Dictionary<string, List<MineDropDef>>();
        /// <summary>
        /// Groups drop defs by source prefab name, in registration order. Two defs for the same
        /// source both roll on each drop.
        /// </summary>
        public static void AddMineDrop(MineDropDef def)
        {
            if (!MineDropsBySource.TryGetValue(def.Source, out var list))
            {
                MineDropsBySource[def.Source] = list = new List<MineDropDef>();
            }
            list.Add(def);
        }

        /// <summary>Every buff the player currently has, that means something.</summary>
        internal static IEnumerable<BuffDef> ActiveSpecials(SEMan seman)
        {
            // A missing SEMan or an empty buff table gives an empty sequence instead of an error.
            if (seman == null || SpecialBuffs.Count == 0)
            {
                yield break;
            }
            // The sequence is lazy and walks the live status list. Callers that remove effects
            // must first copy the results, as ClearBlockedStatuses does.
            foreach (var effect in seman.GetStatusEffects())
            {
                // Each active effect yields at most one def. Null entries are skipped through
                // Unity's object truth test.
                if (effect && SpecialBuffs.TryGetValue(effect.NameHash(), out var def))
                {
                    yield return def;
                }
            }
        }

        /// <summary>Combined comfort bonus of all active drink buffs (mead).</summary>
        private static int MeadComfort(Character character) => ActiveSpecials(
                character ? character.GetSEMan() : null).Select(def => def.ComfortBonus).DefaultIfEmpty(0).Max();

        /// <summary>The strongest active buff factor for the Rested bonus (above 1), else 1.</summary>
        private static float MeadRestedFactor(Character character) => ActiveSpecials(
                character ? character.GetSEMan() : null).Select(def => def.RestedFactor).Where(f => f > 1f).DefaultIfEmpty(1f).Max();

        /// <summary>
        /// Takes over SE_Rested.UpdateTTL for players with a mead comfort bonus or a rested factor.
        /// Example: base TTL 480, 60 per comfort level, comfort 3, mead 2 and factor 1.5 give (480
        /// + (3+2-1)*60)*1.5 = 1080 seconds.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL)), HarmonyPrefix]
        private static bool LongerRested(SE_Rested __instance)
        {
            // Rested on any non-player character keeps the stock behaviour.
            if (__instance.m_character is not Player player)
            {
                return true;
            }
            int mead = MeadComfort(player);
            float factor = MeadRestedFactor(player);
            // With no bonus at all, the stock UpdateTTL runs unchanged.
            if (mead <= 0 && factor <= 1f)
            {
                return true;
            }
            float ttl = (__instance.m_baseTTL + (player.GetComfortLevel() + mead - 1) * __instance.m_TTLPerComfortLevel) * factor;
            // The duration only ever grows. With ttl 1080, m_ttl 900 and m_time 300, the remaining
            // 600 is shorter, so the timer restarts at 1080. A smaller ttl leaves the running
            // timer alone.
            if (ttl > __instance.m_ttl - __instance.m_time)
            {
                __instance.m_ttl = ttl;
                __instance.m_time = 0f;
            }
            // Returning false skips the original UpdateTTL, even when the timer was left
            // unchanged.
            return false;
        }

        /// <summary>
        /// After Rested starts, this repeats the start message with the comfort level including the
        /// mead bonus. It runs only for players with a positive bonus.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup)), HarmonyPostfix]
        private static void ShowMeadComfort(SE_Rested __instance)
        {
            int mead = MeadComfort(__instance.m_character);
            if (mead > 0 && __instance.m_character is Player player)
            {
                player.Message(MessageHud.MessageType.Center, "$se_rested_start ($se_rested_comfort:" + (player.GetComfortLevel() + mead) + ")");
            }
        }

        // the HUD's comfort number also counts the comfort bonus of active mead buffs
        [HarmonyPatch(typeof(SE_Cozy), nameof(SE_Cozy.GetIconText)), HarmonyPostfix]
        private static void CozyComfort(SE_Cozy __instance, ref string __result)
        {
            // Overrides the Cozy icon text only when mead adds comfort. Otherwise the stock text
            // stays.
            int mead = MeadComfort(__instance.m_character);
            if (mead > 0 && __instance.m_character is Player player)
            {
                __result = Localization.instance.Localize("$se_rested_comfort:" + (player.GetComfortLevel() + mead));
            }
        }

        /// <summary>Comfort level including the mead bonus.</summary>
        public static int ComfortWithMead(Player player) => player.GetComfortLevel() + MeadComfort(player);

        /// <summary>Buffs with BlockStatus cancel the named statuses while active.</summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short)),
         HarmonyPrefix]
        private static bool BlockStatus(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
        {
            // Cheap rejections come first: a null effect, a name that no buff blocks, or a
            // non-player target all let the stock AddStatusEffect run.
            if (!statusEffect || !BlockableStatus.Contains(statusEffect.NameHash()) || __instance.m_character is not Player)
            {
                return true;
            }
            int hash = statusEffect.NameHash();
            // The effect is refused only if a currently active special buff lists this exact name.
            if (ActiveSpecials(__instance).Any(def => def.BlockStatus != null && def.BlockStatus.Any(s => s.GetStableHashCode() == hash)))
            {
                // A null result and a false return skip the original method, so the status is
                // never added.
                __result = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after every AddStatusEffect call, for any character. When the added effect is a
        /// special buff with a BlockStatus list, the statuses it blocks are stripped at once.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short)),
         HarmonyPostfix]
        private static void ClearBlockedStatus(SEMan __instance, StatusEffect __result)
        {
            // When BlockStatus refused the effect, __result is null and nothing is removed here.
            if (__result && SpecialBuffs.TryGetValue(__result.NameHash(), out var def) && def.BlockStatus != null)
            {
                foreach (var status in def.BlockStatus)
                {
                    __instance.RemoveStatusEffect(status.GetStableHashCode(), true);
                }
            }
        }

        /// <summary>Statuses blocked by an active buff are removed again after every player update.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyPostfix]
        private static void KeepBlockedStatusesClear(Player __instance)
        {
            // Unity's destroyed-object check keeps this from running on a player being torn down.
            if (__instance)
            {
                ClearBlockedStatuses(__instance.GetSEMan());
            }
        }

        /// <summary>
        /// Removes every status that any active special buff blocks. The Player.Update postfix
        /// calls it each frame, which catches statuses that arrived by other paths.
        /// </summary>
        internal static void ClearBlockedStatuses(SEMan seman)
        {
            if (seman == null)
            {
                return;
            }
            // ActiveSpecials is lazy: collect the hashes before removing anything
            foreach (int hash in ActiveSpecials(seman).SelectMany(def => def.BlockStatus ?? Array.Empty<string>())
                                                     .Select(status => status.GetStableHashCode()).Distinct().ToArray())
            {
                // Checking first means only statuses actually present are removed.
                if (seman.HaveStatusEffect(hash))
                {
                    seman.RemoveStatusEffect(hash, true);
                }
            }
        }


        #region trophies

        /// <summary>
        /// Before drops are rolled, this raises trophy chances when the killing blow came from a
        /// player whose buffs carry a TrophyChance above 1. __state records what was changed.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), HarmonyPrefix]
        private static void BoostTrophies(CharacterDrop __instance, out List<(CharacterDrop.Drop drop, float chance)> __state)
        {
            // A null state tells RestoreTrophies there is nothing to undo.
            __state = null;
            if (!__instance.m_character || __instance.m_character.m_lastHit?.GetAttacker() is not Player attacker)
            {
                return;
            }
            // trophy chance factor: raise and restore
            float factor = ActiveSpecials(attacker.GetSEMan()).Select(def => def.TrophyChance).DefaultIfEmpty(0f).Max();
            // No qualifying buff gives the default 0, and any factor up to 1 leaves the chances
            // untouched.
            if (factor <= 1f)
            {
                return;
            }
            __state = new List<(CharacterDrop.Drop, float)>();
            // Only drops whose prefab name starts with "Trophy" are affected. Example with factor
            // 3: chance 0.1 becomes 0.3, and 0.5 becomes 1.5, which is clamped to 1.
            foreach (var drop in __instance.m_drops)
            {
                if (drop.m_prefab && drop.m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal))
                {
                    // The original chance is saved before changing it, because the Drop object
                    // itself is changed and must be put back after this roll.
                    __state.Add((drop, drop.m_chance));
                    drop.m_chance = Mathf.Min(1f, drop.m_chance * factor);
                }
            }
        }

        /// <summary>
        /// A finalizer runs even if GenerateDropList throws. The raised chances are therefore
        /// always restored and never leak into later kills.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), HarmonyFinalizer]
        private static void RestoreTrophies(List<(CharacterDrop.Drop drop, float chance)> __state)
        {
            if (__state == null)
            {
                return;
            }
            // Writes back each saved chance onto the same Drop object.
            foreach (var (drop, chance) in __state)
            {
                drop.m_chance = chance;
            }
        }

        #endregion
        #region fishing

        // currently effective stamina factor while fishing (set while a FishingFloat processes)
        private static float fishingStaminaFactor = 1f;

        /// <summary>
        /// Works out the stamina factor for this one FixedUpdate. It is the smallest positive
        /// FishingStamina among the local player's buffs, 1 if there is none, multiplied by the rod
        /// factor. Buffs of 0.8 and 0.6 give 0.6.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate)), HarmonyPrefix]
        private static void FishingStart(FishingFloat __instance)
        {
            // Resetting first means floats owned by other players, or by nobody, leave the factor
            // at 1.
            fishingStaminaFactor = 1f;
            if (__instance.GetOwner() is Player player && player == Player.m_localPlayer)
            {
                float factor = ActiveSpecials(player.GetSEMan()).Select(def => def.FishingStamina).Where(f => f > 0f).DefaultIfEmpty(1f).Min();
                // Njord's rod costs 40 % less stamina
                if (NjordsRod.IsNjordFloat(__instance))
                {
                    // The rod factor stacks multiplicatively with the buff factor.
                    factor *= NjordsRod.StaminaFactor;
                }
                fishingStaminaFactor = factor;
            }
        }

        /// <summary>
        /// Closes the window in all cases, including exceptions. UseStamina calls outside
        /// FishingFloat.FixedUpdate are never scaled.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate)), HarmonyFinalizer]
        private static void FishingEnd()
        {
            fishingStaminaFactor = 1f;
        }

        /// <summary>
        /// Scales any player's stamina use that happens while the factor is set. A factor of 1 or
        /// above is ignored, so fishing never costs more than normal.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina)), HarmonyPrefix]
        private static void ReduceFishingStamina(ref float v)
        {
            if (fishingStaminaFactor < 1f)
            {
                v *= fishingStaminaFactor;
            }
        }

        /// <summary>
        /// After a catch by the local player whose buffs include NetCatch, this adds extra copies
        /// of the fish to the player's inventory.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch)), HarmonyPostfix]
        private static void NetCatchExtra(Fish fish, Character owner)
        {
            if (!fish || owner is not Player player || player != Player.m_localPlayer ||
                !ActiveSpecials(player.GetSEMan()).Any(def => def.NetCatch))
            {
                return;
            }
            ItemDrop drop = fish.GetComponent<ItemDrop>();
            // The item prefab is looked up by the caught fish's prefab name, so the extra copies
            // are the same kind of fish.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(fish.gameObject));
            if (!drop || !prefab)
            {
                return;
            }
            // The extra copies take the caught fish's quality.
            int quality = drop.m_itemData.m_quality;
            // the net's catch grows with the fishing skill
            int extra = NetCatchCount(player.GetSkillLevel(Skills.SkillType.Fishing)) - 1;
            for (int i = 0; i < extra; i++)
            {
                // full inventory: drop it at the player's feet
                if (player.GetInventory().AddItem(prefab.name, 1, quality, 0, 0, string.Empty) == null)
                {
                    Object.Instantiate(prefab, player.transform.position + Vector3.up, Quaternion.identity)
                        .GetComponent<ItemDrop>().SetQuality(quality);
                }
            }
            // One message sums up all extra fish. For any skill of 0 or more the count is at least
            // 2, so extra is at least 1.
            player.Message(MessageHud.MessageType.TopLeft,
                $"Rán's net: +{extra} {Localization.instance.Localize(drop.m_itemData.m_shared.m_name)}");
        }
        public const int NetCatchBase = 2;
        public const int NetCatchSkillStep = 20;
        public const int NetCatchMax = 5;
        /// <summary>
        /// Base 2 plus one per full 20 skill levels, capped at 5. Skill 19 gives 2, skill 70 gives
        /// 2+3=5, and skill 100 gives 7, which is capped to 5.
        /// </summary>
        public static int NetCatchCount(float fishingSkill) =>
            Mathf.Min(NetCatchMax, NetCatchBase + (int)(fishingSkill / NetCatchSkillStep));

        // mists: fishing here sometimes brings up a mist trout as well
        public const float MistTroutChance = 0.25f;
        /// <summary>
        /// Item id looked up in ObjectDB and added by MistTroutCatch.
        /// </summary>
        public const string MistTrout = "KM_MistTrout";

        /// <summary>
        /// A second postfix on the same Catch, independent of the net. Three out of four rolls stop
        /// here (Random.value &gt; 0.25), as does any catch outside Mistlands water.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch)), HarmonyPostfix]
        private static void MistTroutCatch(Fish fish, Character owner)
        {
            if (!fish || owner is not Player player || player != Player.m_localPlayer ||
                Random.value > MistTroutChance || !IsMistWater(fish.transform.position))
            {
                return;
            }
            // Without an ObjectDB, or without the trout prefab, the bonus is skipped quietly.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(MistTrout) : null;
            if (!prefab)
            {
                return;
            }
            // Always a single trout of quality 1. When the inventory is full it is spawned above
            // the player instead.
            if (player.GetInventory().AddItem(MistTrout, 1, 1, 0, 0, string.Empty) == null)
            {
                Object.Instantiate(prefab, player.transform.position + Vector3.up, Quaternion.identity);
            }
            player.Message(MessageHud.MessageType.TopLeft,
                "+1 " + Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        }

        // Mistlands water: the biome at the fish, or anywhere on a ring around it
        internal static bool IsMistWater(Vector3 position)
        {
            // A fish in the Mistlands biome counts directly.
            if (Heightmap.FindBiome(position) == Heightmap.Biome.Mistlands)
            {
                return true;
            }
            // the water under the fish may lie just past the Mistlands edge: a ring around it still counts
            for (int i = 0; i < 8; i++)
            {
                // Eight sample points 45 degrees apart, each 30 units from the fish. For example,
                // i=2 gives an angle of π/2 and an offset of (0, 0, 30).
                float angle = i * Mathf.PI / 4f;
                if (Heightmap.FindBiome(position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 30f)
                        == Heightmap.Biome.Mistlands)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region mining

        /// <summary>
        /// Extra drop list for the hit currently being processed. A Start prefix sets it, the
        /// matching finalizer clears it, and AddMineDrops reads it. While it is null,
        /// DropTable.GetDropList results are left as they are.
        /// </summary>
        private static List<MineDropDef> currentMineDrops;

        /// <summary>
        /// Uses the rock's instance name, minus "(Clone)", as the key into MineDropsBySource. Rocks
        /// without an entry set null.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit)), HarmonyPrefix]
        private static void MineStart(MineRock __instance)
        {
            string source = __instance.name.Replace("(Clone)", string.Empty).Trim();
            currentMineDrops = MineDropsBySource.TryGetValue(source, out var list) ? list : null;
        }

        /// <summary>
        /// Clearing in a finalizer means drop tables rolled after this hit, or after an exception,
        /// get no extras.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit)), HarmonyFinalizer]
        private static void MineEnd()
        {
            currentMineDrops = null;
        }

        /// <summary>
        /// Trees use the same name-keyed table as rocks.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage)), HarmonyPrefix]
        private static void TreeStart(TreeBase __instance)
        {
            string source = __instance.name.Replace("(Clone)", string.Empty).Trim();
            currentMineDrops = MineDropsBySource.TryGetValue(source, out var list) ? list : null;
        }

        /// <summary>
        /// Clears the tree's context once the damage call has finished, with or without an
        /// exception.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage)), HarmonyFinalizer]
        private static void TreeEnd()
        {
            currentMineDrops = null;
        }

        /// <summary>
        /// Stumps take their extras from Lumber.StumpDropsOf instead of MineDropsBySource.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage)), HarmonyPrefix]
        private static void StumpStart(Destructible __instance)
        {
            currentMineDrops = Lumber.StumpDropsOf(__instance.name.Replace("(Clone)", string.Empty).Trim());
        }

        /// <summary>
        /// Clears the stump context in every case, as with rocks and trees.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage)), HarmonyFinalizer]
        private static void StumpEnd()
        {
            currentMineDrops = null;
        }

        /// <summary>Drop lists as the game would roll them, including the extra material drops.</summary>
        public static List<GameObject> SimulateStumpDrops(GameObject stump)
        {
            // Runs a real roll, extras included, outside any damage call. The finally clears the
            // context even if the roll throws. Each call rolls again, so results can differ.
            StumpStart(stump.GetComponent<Destructible>());
            try { return stump.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.GetDropList(); }
            finally { StumpEnd(); }
        }

        /// <summary>
        /// Same pattern for a tree's destruction drop table.
        /// </summary>
        public static List<GameObject> SimulateTreeDrops(TreeBase tree)
        {
            TreeStart(tree);
            try { return tree.m_dropWhenDestroyed.GetDropList(); }
            finally { TreeEnd(); }
        }

        /// <summary>
        /// Same pattern for a rock's drop table.
        /// </summary>
        public static List<GameObject> SimulateMineDrops(MineRock rock)
        {
            MineStart(rock);
            try { return rock.m_dropItems.GetDropList(); }
            finally { MineEnd(); }
        }

        // extra rolls: the prefab is added once per dropped piece
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { }), HarmonyPostfix]
        private static void AddMineDrops(List<GameObject> __result)
        {
            // Outside a mining, tree or stump hit, or with no result list, the table's roll stays
            // unchanged.
            if (currentMineDrops == null || __result == null)
            {
                return;
            }
            foreach (var def in currentMineDrops)
            {
                // Skipped when Random.value > Chance. A Chance of 1 therefore always passes.
                if (Random.value > def.Chance)
                {
                    continue;
                }
                // An unknown item id is skipped without any message.
                GameObject prefab = PrefabManager.Instance.GetPrefab(def.Item);
                if (!prefab)
                {
                    continue;
                }
                // Unity's integer Random.Range excludes its upper bound, so the +1 makes Max
                // inclusive: Min 1 and Max 3 give 1, 2 or 3 pieces, each added as its own list
                // entry.
                int amount = Random.Range(def.Min, def.Max + 1);
                for (int i = 0; i < amount; i++)
                {
                    __result.Add(prefab);
                }
            }
        }

        #endregion
        #region traders

        /// <summary>Offer visibility (global keys, month, cooking skill, known materials, pocket rows, bought keys).</summary>
        public static bool OfferVisible(TraderOfferDef def, Player player)
        {
            // Without a zone system or a player, nothing is shown. The checks below run in order,
            // and the first failing one hides the offer.
            if (ZoneSystem.instance is not { } zone || !player)
            {
                return false;
            }
            // Shown only once the required global key is set.
            if (!string.IsNullOrEmpty(def.RequiredKey) && !zone.GetGlobalKey(def.RequiredKey))
            {
                return false;
            }
            // Hidden as soon as the hiding global key is set.
            if (!string.IsNullOrEmpty(def.HiddenWithKey) && zone.GetGlobalKey(def.HiddenWithKey))
            {
                return false;
            }
            // Month 0 means any month. Otherwise the offer appears only in that calendar month of
            // the local clock, unless ContentLoader.SeasonalAlways is set.
            if (def.Month > 0 && DateTime.Now.Month != def.Month && !ContentLoader.SeasonalAlways)
            {
                return false;
            }
            // Needs at least this cooking skill level.
            if (def.MinCooking > 0 && player.GetSkills().GetSkill(Skills.SkillType.Cooking).m_level < def.MinCooking)
            {
                return false;
            }
            // Known offers need the item to resolve and its shared name to be among the player's
            // known materials.
            if (def.Known)
            {
                var shared = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(def.Item)?
                        .GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null || !player.IsKnownMaterial(shared.m_name))
                {
                    return false;
                }
            }
            // Pockets need a valid row count and must keep the total at 9 or fewer. With 7 rows,
            // an offer of 2 shows and an offer of 3 does not.
            if (def.AddRows > 0 && (Pockets.Rows(player) < 0 || Pockets.Rows(player) + def.AddRows > 9))
            {
                return false;
            }
            // Once the player holds the BuyKey as a unique key the offer is gone. Offers without a
            // BuyKey stay visible.
            return string.IsNullOrEmpty(def.BuyKey) || !player.HaveUniqueKey(def.BuyKey);
        }

        /// <summary>
        /// Each time a trader builds its stock list, this adds the mod's visible offers for that
        /// trader. It then sorts out the pocket entries.
        /// </summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems)), HarmonyPostfix]
        private static void AddOffers(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (__result == null || !Player.m_localPlayer || Offers.Count == 0)
            {
                return;
            }
            var player = Player.m_localPlayer;
            string townName = TraderName(__instance);
            // Dvergr shops get their main stock plus 4 seeded rare picks, and return before the
            // general offer loop.
            if (Guest.DvergrShops.TryGetValue(townName, out var dvergr))
            {
                AddRandomDvergrOffers(__instance, __result, player, dvergr.Item1, dvergr.Item2, 4);
                return;
            }
            foreach (var (def, trade) in Offers)
            {
                // Only offers for this trader, not already present and visible to the player are
                // considered.
                if (def.Trader != townName || __result.Contains(trade) || !OfferVisible(def, player))
                {
                    continue;
                }
                if (def.AddRows > 0)
                {
                    // Pockets get their look refreshed for this trader before being listed.
                    Pockets.RefreshLook(__instance, def, trade);
                    __result.Add(trade);
                }
                else if (trade.m_prefab)
                {
                    __result.Add(trade);
                }
            }
            // pocket offers that no longer fit or are already bought go; the rest move to the end, cheapest first
            int rows = Pockets.Rows(player);
            // Applies to every "invrows" entry in the list, including ones added earlier. An
            // increment of 0 counts as 1. Example: with 8 rows, a 2-row pocket goes because 10 >
            // 9.
            __result.RemoveAll(t => t is { m_incrementKey: "invrows" } &&
                                   (rows < 0 || rows + Mathf.Max(1, t.m_incrementAmount) > 9 ||
                                    (!string.IsNullOrEmpty(t.m_buyKey) && player.HaveUniqueKey(t.m_buyKey))));
            // OrderBy keeps equal prices in their current order. A single pocket stays where it
            // is, and two or more are moved to the end.
            var pockets = __result.Where(t => t is { m_incrementKey: "invrows" }).OrderBy(t => t.m_price).ToList();
            if (pockets.Count > 1)
            {
                __result.RemoveAll(pockets.Contains);
                __result.AddRange(pockets);
            }
        }

        /// <summary>
        /// Returning false skips the stock Update entirely for traders missing either field.
        /// </summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.Update)), HarmonyPrefix]
        private static bool TraderUpdateGuard(Trader __instance)
        {
            // the stock trader update needs a LookAt and an Animator; skip it on traders without them
            return TraderLookAt(__instance) != null && TraderAnimator(__instance) != null;
        }

        /// <summary>
        /// Field accessors for the private m_lookAt and m_animator fields, created once and reused
        /// on every Update.
        /// </summary>
        private static readonly AccessTools.FieldRef<Trader, LookAt> TraderLookAt =
            AccessTools.FieldRefAccess<Trader, LookAt>("m_lookAt");
        private static readonly AccessTools.FieldRef<Trader, Animator> TraderAnimator =
            AccessTools.FieldRefAccess<Trader, Animator>("m_animator");

        // Dvergr shops: the main stock plus a few rare offers picked per structure
        private static void AddRandomDvergrOffers(Trader trader, List<Trader.TradeItem> result, Player player,
                                                  TraderOfferDef[] main, TraderOfferDef[] rare, int rareCount)
        {
            // Main stock. Each entry comes from GetTrade, so entries whose item does not resolve
            // yield null and are skipped.
            foreach (var def in main)
            {
                var trade = GetTrade(def);
                if (trade != null && !result.Contains(trade) && OfferVisible(def, player) && trade.m_prefab)
                {
                    result.Add(trade);
                }
            }
            // the structure's own ID is the seed, so the pick stays the same between visits
            var zdo = trader.GetComponent<ZNetView>()?.GetZDO();
            // The seed mixes the ZDO uid's UserID, its ID and UserID's upper 32 bits by XOR, then
            // truncates to int. unchecked stops an overflow exception. Example: UserID 5 and ID 7
            // give 5^7^0 = 2. Without a ZDO, the Unity instance ID is the fallback.
            int seed = zdo != null ? unchecked((int)(zdo.m_uid.UserID ^ (long)zdo.m_uid.ID ^ (zdo.m_uid.UserID >> 32))) : trader.GetInstanceID();
            // A fixed seed gives the same shuffle. The pick stays the same only while the filtered
            // rare list stays the same, because a key or month change alters which offers enter
            // the shuffle.
            var rnd = new System.Random(seed);
            // Keeps visible rare offers whose item exists, shuffles them by seeded random keys and
            // takes the first rareCount. ToArray finishes the shuffle before anything is added.
            foreach (var def in rare.Where(d => OfferVisible(d, player) && ObjectDB.instance?.GetItemPrefab(d.Item)).OrderBy(_ => rnd.Next()).Take(rareCount).ToArray())
            {
                var trade = GetTrade(def);
                if (trade != null && !result.Contains(trade) && trade.m_prefab)
                {
                    result.Add(trade);
                }
            }
        }

        /// <summary>
        /// Builds a fresh TradeItem for item offers only. An empty Item, as on pocket defs, or an
        /// unresolved prefab gives null.
        /// </summary>
        private static Trader.TradeItem GetTrade(TraderOfferDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.Item))
            {
                return null;
            }
            var trade = MakeTrade(def);
            return trade.m_prefab ? trade : null;
        }

        /// <summary>
        /// Takes over Trader.UseItem. Returning false with __result set replaces the stock
        /// handling, and returning true leaves it to the game.
        /// </summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.UseItem)), HarmonyPrefix]
        private static bool GiveToTrader(Trader __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // herbalist guests run their own wants and rewards
            var guest = __instance.GetComponent<GuestVisitor>();
            // Herbalist guests answer through their own UseItem, and its result is passed on.
            if (guest && guest.Herbalist)
            {
                __result = guest.UseItem(user, item);
                return false;
            }
            string townName = TraderName(__instance);
            // Requests are matched by the item's drop prefab name. An item without one matches
            // nothing.
            string itemName = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
            var request = Requests.FirstOrDefault(r => r.Trader == townName && r.Item == itemName);
            // No request for this item, or a non-player user, goes into the fallback below.
            if (request == null || user is not Player player)
            {
                // a trader without refusal lines takes an unwanted item as handled, without the stock answer
                var shared = item?.m_shared;
                // Missing item data, or a trader with no wanted items, goes to the stock handling.
                if (shared == null || __instance.m_useItems.Count <= 0)
                {
                    return true;
                }
                // The item is treated as silently handled when the trader has no refusal lines and
                // none of its wanted items shares the item's name. Otherwise the stock handling
                // runs.
                if ((__instance.m_randomGiveItemNo == null || __instance.m_randomGiveItemNo.Count == 0) &&
                    __instance.m_useItems.All(u => !u.m_prefab || u.m_prefab.m_itemData.m_shared.m_name != shared.m_name))
                {
                    __result = true;
                    return false;
                }
                return true;
            }

            // Every request that reaches this point counts as handled, including repeats.
            __result = true;
            // done: the player already holds the once-only reward key.
            bool done = !string.IsNullOrEmpty(request.RewardOnceKey) && player.HaveUniqueKey(request.RewardOnceKey);
            // true when there is no SetsKey or the SetsKey global key is already set.
            bool setApplies = string.IsNullOrEmpty(request.SetsKey) || ZoneSystem.instance.GetGlobalKey(request.SetsKey);
            // A reward item is still due only while the once-key has not been earned.
            bool firstReward = !string.IsNullOrEmpty(request.RewardItem) && !done;
            // Repeat cases: the reward was already given, or a removing request whose global key
            // is already set has no first reward left. Example: Removes on, SetsKey already set
            // globally, no RewardItem, so the trader gives the repeat line.
            if (done || (request.Removes && setApplies && !firstReward && !string.IsNullOrEmpty(request.SetsKey)))
            {
                // already handed in: the request's own repeat line, else the trader's stock one
                if (request.DialogAgainEn != null)
                {
                    // Uses the request's own "_again" token when DialogAgainEn is present.
                    __instance.Say("$" + ContentLoader.RequestToken(request) + "_again", "Talk");
                }
                else if (__instance.m_randomUseItemAlreadyRecieved.Count > 0)
                {
                    // Falls back to the trader's stock "already received" lines, and stays silent
                    // when there are none.
                    __instance.Say(__instance.m_randomUseItemAlreadyRecieved, "Talk");
                }
                return false;
            }

            // A first hand-in goes in this order: the line is spoken, the global key is set, the
            // items are taken, the reward is given and the once-key is recorded.
            __instance.Say("$" + ContentLoader.RequestToken(request), "Talk");
            if (!string.IsNullOrEmpty(request.SetsKey))
            {
                ZoneSystem.instance.SetGlobalKey(request.SetsKey);
            }
            // WholeStack takes the whole stack, at least 1. The reward scales with it:
            // RewardAmount 2 with a stack of 10 gives 20.
            int amount = request.WholeStack ? Mathf.Max(1, item.m_stack) : 1;
            if (request.Removes)
            {
                // Without Removes, the item stays with the player, but any reward is still paid.
                user.GetInventory().RemoveItem(item, amount);
                user.ShowRemovedMessage(item, amount);
            }
            if (!string.IsNullOrEmpty(request.RewardItem))
            {
                // overflow goes onto the ground
                GiveReward(player, request.RewardItem, request.RewardAmount * amount);
            }
            if (!string.IsNullOrEmpty(request.RewardOnceKey))
            {
                // Recording the once-key makes the next hand-in take the repeat branch above.
                player.AddUniqueKey(request.RewardOnceKey);
            }
            return false;
        }

        /// <summary>
        /// Adds as much as the inventory can hold and drops the rest as piles at the player's feet.
        /// </summary>
        public static void GiveReward(Player player, string itemId, int amount)
        {
            GameObject itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemId) : null;
            ItemDrop.ItemData.SharedData shared = itemPrefab ? itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // An unknown item, a missing player or a non-positive amount does nothing.
            if (!player || shared == null || amount <= 0)
            {
                return;
            }
            Inventory inventory = player.GetInventory();
            // Items with a max stack of 0 are treated as stacking to 1.
            int maxStack = Mathf.Max(1, shared.m_maxStackSize);
            // what the inventory actually takes (fresh slots + free space in stacks already there)
            int canTake = inventory.GetEmptySlots() * maxStack +
                          (maxStack > 1 ? inventory.FindFreeStackSpace(shared.m_name, Game.m_worldLevel) : 0);
            // Example: 2 empty slots with max stack 50, plus 10 free in existing stacks, give
            // canTake 110. An amount of 150 puts in 110 and drops 40.
            int put = Mathf.Min(amount, canTake);
            if (put > 0)
            {
                // Added at quality 1.
                ItemDrop.ItemData added = inventory.AddItem(itemId, put, 1, 0, 0L, string.Empty);
                if (added != null)
                {
                    player.ShowPickupMessage(added, put);
                }
                else
                {
                    put = 0; // nothing was added: all of it goes on the ground
                }
            }
            // what did not fit becomes piles at the player's feet, not a silent loss
            for (int remaining = amount - put; remaining > 0;)
            {
                // Piles are split by max stack. A remaining 120 with max stack 50 gives piles of
                // 50, 50 and 20.
                int n = Mathf.Min(remaining, maxStack);
                remaining -= n;
                // Each pile spawns one unit in front of the player and one unit up.
                GameObject pile = Object.Instantiate(itemPrefab, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                pile.GetComponent<ItemDrop>()?.SetStack(n);
            }
        }

        /// <summary>
        /// At trader start, adds the mod's talk lines and request items for that trader. The
        /// duplicate checks keep a repeated Start from adding them twice.
        /// </summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.Start)), HarmonyPostfix]
        private static void ExtendTrader(Trader __instance)
        {
            string townName = TraderName(__instance);
            foreach (var talk in TalkLines.Where(t => t.Trader == townName))
            {
                // Talk lines are stored as localisation tokens with a "$" prefix.
                string line = "$" + ContentLoader.TalkToken(talk);
                if (!__instance.m_randomTalk.Contains(line))
                {
                    __instance.m_randomTalk.Add(line);
                }
            }
            // request items go in at the end of the trader's wanted items
            foreach (var request in Requests.Where(r => r.Trader == townName))
            {
                ItemDrop prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(request.Item)?.GetComponent<ItemDrop>() : null;
                // Only items that resolve and are not already on the trader's wanted list are
                // added.
                if (prefab && __instance.m_useItems.All(u => u.m_prefab != prefab))
                {
                    // These entries neither remove the item nor set a key. GiveToTrader handles
                    // both for requests itself.
                    __instance.m_useItems.Add(new Trader.TraderUseItem
                    {
                        m_prefab = prefab,
                        m_removesItem = false,
                        m_setsGlobalKey = string.Empty
                    });
                }
            }
        }
        #endregion
        #region eating

        /// <summary>
        /// A food buff is an item with food value above 0 whose consume effect has no category and
        /// a name starting with "KM_SE_".
        /// </summary>
        public static bool IsFoodBuff(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            StatusEffect consume = shared?.m_consumeStatusEffect;
            return consume && shared.m_food > 0f && string.IsNullOrEmpty(consume.m_category) &&
                consume.name.StartsWith("KM_SE_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Foods whose consume effect is one of this mod's buffs are checked without that effect,
        /// so a running buff does not refuse them.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem)), HarmonyPrefix]
        private static void FoodBuffStart(ItemDrop.ItemData item, out StatusEffect __state)
        {
            // The effect is kept in __state and removed from the item, so the eat check ignores a
            // buff that is already running.
            __state = null;
            if (IsFoodBuff(item))
            {
                __state = item.m_shared.m_consumeStatusEffect;
                item.m_shared.m_consumeStatusEffect = null;
            }
        }

        /// <summary>
        /// A finalizer restores the effect even if CanConsumeItem throws. Without it, the item
        /// would keep a null consume effect.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem)), HarmonyFinalizer]
        private static void FoodBuffEnd(ItemDrop.ItemData item, StatusEffect __state)
        {
            if (__state && item?.m_shared != null)
            {
                item.m_shared.m_consumeStatusEffect = __state;
            }
        }

        /// <summary>
        /// Runs only after a successful meal of an item with a drop prefab. Each food check below
        /// is independent of the others.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem)), HarmonyPostfix]
        private static void AfterEating(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || item?.m_dropPrefab == null)
            {
                return;
            }
            // The food is identified by its drop prefab name, compared with the item id constants
            // at the top.
            string consumed = item.m_dropPrefab.name;
            // Fugu: 20 % random poison roll.
            if (consumed == FuguItem && Random.value < FuguChance)
            {
                AddEffect(__instance, FuguPoison);
            }
            // Thor's pea soup on a Thursday grants the Thursday buff.
            if (consumed == ThorsSoupItem && DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
            {
                AddEffect(__instance, ThorsDayBuff);
            }
            // Julgrot: sometimes it hides a lucky almond.
            if (consumed == JulgrotItem && Random.value < AlmondChance)
            {
                AddEffect(__instance, AlmondBuff);
                // The centre-screen message is a localisation token.
                __instance.Message(MessageHud.MessageType.Center, "$km_msg_almond");
            }
        }

        /// <summary>
        /// Looks the effect up through ContentLoader. An unknown id silently adds nothing.
        /// </summary>
        private static void AddEffect(Player player, string id)
        {
            if (ContentLoader.GetStatusEffect(id) is { } effect)
            {
                player.GetSEMan().AddStatusEffect(effect, true);
            }
        }
        #endregion
    }

}
