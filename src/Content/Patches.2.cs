/*
 * Holds registered definitions in static collections, and Harmony patches on game methods read
 * them: special buffs, bonus mine and tree drops, and trader offers, requests and talk lines. A
 * special buff takes effect whenever its status effect is among a status-effect manager's active
 * effects. It can then lengthen rested time, add comfort, block statuses, multiply trophy chances
 * or cut fishing stamina. Several features pass state from a prefix to a finalizer, either through
 * static fields or through __state, so that calls nested inside the patched method (UseStamina,
 * GetDropList) see it and it is reset even when that method throws. Data registered through
 * AddSpecialBuff, AddMineDrop and SetTraders is only seen by patched calls made after
 * registration. The trader patches add and reorder offers and handle items given to a trader, and
 * the eating patches hide certain status effects during CanConsumeItem and roll extra effects
 * after a meal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Elvatec.Content;

[HarmonyPatch]
internal static class Patches
{
  /// <summary>
  /// Prefab and status-effect names matched by AfterEating. The chances are compared against
  /// Random.value, so 0.2 means roughly one meal in five.
  /// </summary>
  public const string FuguItem = "KM_Fugu";
  public const string FuguPoison = "KM_SE_PufferPoison";
  public const string ThorsSoupItem = "KM_ThorsPeaSoup";
  public const string ThorsDayBuff = "KM_SE_ThorsDay";
  public const string JulgrotItem = "KM_Julgrot";
  public const string AlmondBuff = "KM_SE_LuckyAlmond";
  private const float FuguChance = 0.2f;
  private const float AlmondChance = 0.25f;

  /// <summary>
  /// Keyed by the stable hash of BuffDef.Id, which must equal the StatusEffect.NameHash() of the
  /// matching effect. A later def with the same Id replaces the earlier one.
  /// </summary>
  private static readonly Dictionary<int, BuffDef> SpecialBuffs = new Dictionary<int, BuffDef>();
  /// <summary>
  /// Union of the hashes of every status that any registered buff blocks, used as a quick
  /// pre-filter in BlockStatus. Entries are only ever added.
  /// </summary>
  private static readonly HashSet<int> BlockableStatus = new HashSet<int>();
  /// <summary>
  /// Keyed by the source prefab name without "(Clone)", as MineStart and TreeStart look it up.
  /// </summary>
  private static readonly Dictionary<string, List<MineDropDef>> MineDropsBySource =
    new Dictionary<string, List<MineDropDef>>();
  /// <summary>
  /// Each offer is paired with the TradeItem built once in SetTraders, so a prefab that appears
  /// later is not picked up until SetTraders runs again.
  /// </summary>
  private static readonly List<(TraderOfferDef, Trader.TradeItem)> Offers =
    new List<(TraderOfferDef, Trader.TradeItem)>();
  private static readonly List<TraderRequestDef> Requests = new List<TraderRequestDef>();
  private static readonly List<TraderTalkDef> TalkLines = new List<TraderTalkDef>();
  /// <summary>
  /// Set by FishingStart and reset by FishingEnd around FishingFloat.FixedUpdate. While it is below
  /// 1, every UseStamina call made during that update is scaled by it.
  /// </summary>
  private static float fishingStaminaFactor = 1f;

  /// <summary>
  /// Registers a special buff for blocked statuses, trophy boost, fishing stamina, comfort bonus and rested duration.
  /// </summary>
  public static void AddSpecialBuff(BuffDef def)
  {
    // A def with none of the five effects is ignored entirely. FishingStamina of 0 or less and
    // RestedFactor of 1 or less count as no effect.
    if (def.BlockStatus == null && def.TrophyChance <= 0f && def.FishingStamina <= 0f && def.ComfortBonus <= 0 && def.RestedFactor <= 1f)
    {
      return;
    }
    SpecialBuffs[def.Id.GetStableHashCode()] = def;
    foreach (var status in def.BlockStatus ?? Array.Empty<string>())
    {
      BlockableStatus.Add(status.GetStableHashCode());
    }
  }

  public static void SetTraders(IEnumerable<TraderOfferDef> offers, IEnumerable<TraderRequestDef> requests, IEnumerable<TraderTalkDef> talk)
  {
    Offers.Clear();
    // MakeTrade runs eagerly here. Offers with a missing item stay in the list and are only
    // logged, and AddOffers skips them later.
    Offers.AddRange(offers.Select(def => (def, MakeTrade(def))));
    foreach (var (def, _) in Offers.Where(o => o.Item1.AddRows == 0 && !o.Item2.m_prefab))
    {
      Jotunn.Logger.LogError($"Angebot von {def.Trader}: Item '{def.Item}' fehlt");
    }
    // A bag offer needs a BuyKey because it becomes both the localisation token and the unique key
    // that marks the purchase.
    foreach (var (def, _) in Offers.Where(o => o.Item1.AddRows > 0 && string.IsNullOrEmpty(o.Item1.BuyKey)))
    {
      Jotunn.Logger.LogError($"Angebot von {def.Trader}: Tasche '{def.NameEn}' ohne BuyKey");
    }
    Requests.Clear();
    Requests.AddRange(requests);
    TalkLines.Clear();
    TalkLines.AddRange(talk);
  }

  /// <summary>
  /// Builds either a bag upgrade (increment key "invrows", no prefab) or a plain item trade whose
  /// prefab is looked up by name.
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
    if (def.AddRows > 0)
    {
      // The tooltip token is the name token with "_tooltip" appended.
      trade.m_name = "$" + ContentLoader.Token(def.BuyKey ?? string.Empty);
      trade.m_tooltip = trade.m_name + "_tooltip";
      trade.m_incrementKey = "invrows";
      trade.m_incrementAmount = def.AddRows;
      return trade;
    }
    // Stays null when the prefab is missing or has no ItemDrop, and AddOffers then skips the
    // offer.
    trade.m_prefab =
      PrefabManager.Instance.GetPrefab(def.Item)?.GetComponent<ItemDrop>();
    return trade;
  }

  /// <summary>
  /// The trader's prefab name without the clone suffix.
  /// </summary>
  private static string TraderName(Trader trader) =>
    trader.name.Replace("(Clone)", string.Empty).Trim();

  /// <summary>
  /// Registers a bonus treasure mined from one source (stone slab, ore vein ...).
  /// </summary>
  public static void AddMineDrop(MineDropDef def)
  {
    if (!MineDropsBySource.TryGetValue(def.Source, out var list))
    {
      MineDropsBySource[def.Source] = list = new List<MineDropDef>();
    }
    list.Add(def);
  }

  /// <summary>
  /// Lazily yields the def of each active effect whose name hash is registered, one per matching
  /// effect, so several buffs are all yielded. Callers re-scan on every use.
  /// </summary>
  private static IEnumerable<BuffDef> ActiveSpecials(SEMan? seman)
  {
    if (seman == null || SpecialBuffs.Count == 0)
    {
      yield break;
    }
    foreach (var effect in seman.GetStatusEffects())
    {
      if (effect && SpecialBuffs.TryGetValue(effect.NameHash(), out var def))
      {
        yield return def;
      }
    }
  }

  /// <summary>
  /// Takes the highest comfort bonus, not the sum: buffs with bonus 1 and 2 give 2. With no buff
  /// active the result is 0.
  /// </summary>
  private static int MeadComfort(Character character) =>
    ActiveSpecials(character ? character.GetSEMan() : null).Select(def => def.ComfortBonus).DefaultIfEmpty(0).Max();

  /// <summary>
  /// Takes the highest factor above 1, ignoring factors of 1 or less; the default is 1.
  /// </summary>
  private static float MeadRestedFactor(Character character) =>
    ActiveSpecials(character ? character.GetSEMan() : null)
      .Select(def => def.RestedFactor).Where(f => f > 1f).DefaultIfEmpty(1f).Max();

  [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
  [HarmonyPrefix]
  private static bool LongerRested(SE_Rested __instance)
  {
    if (!(__instance.m_character is Player player))
    {
      return true;
    }
    var extraComfort = MeadComfort(player);
    var factor = MeadRestedFactor(player);
    // Without any bonus the original UpdateTTL runs unchanged.
    if (extraComfort <= 0 && factor <= 1f)
    {
      return true;
    }
    // exactly the vanilla formula with the bonuses switched on
    var ttl = (__instance.m_baseTTL + (player.GetComfortLevel() + extraComfort - 1) * __instance.m_TTLPerComfortLevel) * factor;
    // The duration is only ever extended. If the remaining time m_ttl - m_time is already longer,
    // nothing changes, and the original is skipped either way.
    if (ttl > __instance.m_ttl - __instance.m_time)
    {
      __instance.m_ttl = ttl;
      __instance.m_time = 0;
    }
    return false;
  }

  [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
  [HarmonyPostfix]
  private static void ShowMeadComfort(SE_Rested __instance)
  {
    // Repeats the rested start message, showing the comfort level with the mead bonus added.
    var extra = MeadComfort(__instance.m_character);
    if (extra > 0 && __instance.m_character is Player player)
    {
      player.Message(MessageHud.MessageType.Center, "$se_rested_start ($se_rested_comfort:" + (player.GetComfortLevel() + extra) + ")");
    }
  }

  [HarmonyPatch(typeof(SE_Cozy), nameof(SE_Cozy.GetIconText))]
  [HarmonyPostfix]
  private static void CozyComfort(SE_Cozy __instance, ref string __result)
  {
    var extra = MeadComfort(__instance.m_character);
    if (extra > 0 && __instance.m_character is Player player)
    {
      // Replaces the icon text with the comfort level including the mead bonus.
      __result = Localization.instance.Localize("$se_rested_comfort:" + (player.GetComfortLevel() + extra));
    }
  }

  /// <summary>
  /// Comfort level as the rested patches count it, for use outside these patches.
  /// </summary>
  public static int ComfortWithMead(Player player) => player.GetComfortLevel() + MeadComfort(player);

  // An active special buff keeps the statuses it blocks from being added to a player.
  [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
  [HarmonyPrefix]
  private static bool BlockStatus(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
  {
    // A null effect, an unregistered hash or a non-player manager lets the original run.
    if (!statusEffect || !BlockableStatus.Contains(statusEffect.NameHash()) || __instance.m_character is not Player)
    {
      return true;
    }
    var hash = statusEffect.NameHash();
    // Blocking needs a currently active buff that lists this status. BlockableStatus alone covers
    // every registered buff, active or not.
    if (ActiveSpecials(__instance).Any(def => def.BlockStatus != null && def.BlockStatus.Any(s => s.GetStableHashCode() == hash)))
    {
      // Skipping the original with a null result means the caller receives no effect.
      __result = null;
      return false;
    }
    return true;
  }

  // Gaining a special buff removes the statuses it blocks.
  [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
  [HarmonyPostfix]
  private static void ClearBlockedStatus(SEMan __instance, StatusEffect __result)
  {
    // Runs for any manager. When BlockStatus skipped the original, __result is null and nothing
    // happens.
    if (__result && SpecialBuffs.TryGetValue(__result.NameHash(), out var def) && def.BlockStatus != null)
    {
      foreach (var status in def.BlockStatus)
      {
        __instance.RemoveStatusEffect(status.GetStableHashCode(), true);
      }
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.Update))]
  [HarmonyPostfix]
  private static void KeepBlockedStatusesClear(Player __instance)
  {
    if (__instance)
    {
      // Runs every frame, so a blocked status that arrived by any route is removed within one
      // update while a blocking buff is active.
      ClearBlockedStatuses(__instance.GetSEMan());
    }
  }

  internal static void ClearBlockedStatuses(SEMan? seman)
  {
    if (seman == null)
    {
      return;
    }
    // Distinct avoids a second removal when two buffs block the same status, and ToArray finishes
    // reading the active effects before any removal starts.
    foreach (var hash in ActiveSpecials(seman).SelectMany(def => def.BlockStatus ?? Array.Empty<string>()).Select(status => status.GetStableHashCode()).Distinct().ToArray())
    {
      if (seman.HaveStatusEffect(hash))
      {
        seman.RemoveStatusEffect(hash, true);
      }
    }
  }

  // TROPHIES - the trophy chance is multiplied for the killer while a special buff is active.
  [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
  [HarmonyPrefix]
  private static void BoostTrophies(CharacterDrop __instance, out List<(CharacterDrop.Drop, float)>? __state)
  {
    __state = null;
    // The killer is the attacker of the last hit, and only players count.
    var player = __instance.m_character ? __instance.m_character.m_lastHit?.GetAttacker() as Player : null;
    if (!player)
    {
      return;
    }
    // The highest TrophyChance acts as the multiplier. A value of 1 or less gives no boost and
    // leaves __state null.
    var chance = ActiveSpecials(player.GetSEMan()).Select(def => def.TrophyChance).DefaultIfEmpty(0f).Max();
    if (chance <= 1f)
    {
      return;
    }
    __state = new List<(CharacterDrop.Drop, float)>();
    foreach (var drop in __instance.m_drops)
    {
      // Only drops whose prefab name starts with "Trophy" are boosted, capped at 1: 0.1 * 3 gives
      // 0.3, while 0.5 * 3 gives 1.
      if (drop.m_prefab && drop.m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal))
      {
        __state.Add((drop, drop.m_chance));
        drop.m_chance = Mathf.Min(1f, drop.m_chance * chance);
      }
    }
  }

  /// <summary>
  /// A finalizer, so the original chances are restored even if GenerateDropList throws. The boost
  /// lasts for this one generation only.
  /// </summary>
  [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
  [HarmonyFinalizer]
  private static void RestoreTrophies(List<(CharacterDrop.Drop, float)>? __state)
  {
    if (__state == null)
    {
      return;
    }
    foreach (var (drop, chance) in __state)
    {
      drop.m_chance = chance;
    }
  }

  // Fishing: stamina used while the local player's float updates is reduced.
  [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
  [HarmonyPrefix]
  private static void FishingStart(FishingFloat __instance)
  {
    // Reset first, so floats that are not the local player's leave the factor at 1.
    fishingStaminaFactor = 1f;
    if (__instance.GetOwner() is Player player && player == Player.m_localPlayer)
    {
      // The lowest positive FishingStamina wins, defaulting to 1. Example: 0.5 with Njord's rod
      // gives 0.3.
      var factor = ActiveSpecials(player.GetSEMan()).Select(def => def.FishingStamina).Where(f => f > 0f).DefaultIfEmpty(1f).Min();
      // Njord's rod reduces it further
      if (NjordsRod.IsNjordFloat(__instance))
      {
        factor *= 0.6f;
      }
      fishingStaminaFactor = factor;
    }
  }

  [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
  [HarmonyFinalizer]
  private static void FishingEnd() => fishingStaminaFactor = 1f;

  [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
  [HarmonyPrefix]
  private static void ReduceFishingStamina(ref float v)
  {
    // A factor of 1 or more never raises the cost.
    if (fishingStaminaFactor < 1f)
    {
      v *= fishingStaminaFactor;
    }
  }

  // HIDDEN TREASURE - bonus drops on top of the source's own drop table

  private static List<MineDropDef>? currentMineDrops;

  [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
  [HarmonyPrefix]
  private static void MineStart(MineRock __instance)
  {
    // Strips the clone suffix the same way TraderName does.
    var id = __instance.name.Replace("(Clone)", string.Empty).Trim();
    // Null when the source has no bonus drops, so AddMineDrops adds nothing.
    currentMineDrops = MineDropsBySource.TryGetValue(id, out var list) ? list : null;
  }

  [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
  [HarmonyFinalizer]
  private static void MineEnd() => currentMineDrops = null;

  [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
  [HarmonyPrefix]
  private static void TreeStart(TreeBase __instance)
  {
    var id = __instance.name.Replace("(Clone)", string.Empty).Trim();
    // Trees share currentMineDrops and MineDropsBySource with mine rocks, so one registration
    // works for either kind of source.
    currentMineDrops = MineDropsBySource.TryGetValue(id, out var list) ? list : null;
  }

  [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
  [HarmonyFinalizer]
  private static void TreeEnd() => currentMineDrops = null;

  /// <summary>
  /// Rolls the destruction drops of a tree including its bonus treasures.
  /// Returns the list itself, so placing them is the caller's business.
  /// </summary>
  public static List<GameObject> SimulateTreeDrops(TreeBase tree)
  {
    // Calls the prefix directly so AddMineDrops sees this tree's treasures. The finally block
    // clears them even if rolling throws.
    TreeStart(tree);
    try
    {
      return tree.m_dropWhenDestroyed.GetDropList();
    }
    finally
    {
      TreeEnd();
    }
  }

  /// <summary>
  /// Same as SimulateTreeDrops, for a mine rock's m_dropItems.
  /// </summary>
  public static List<GameObject> SimulateMineDrops(MineRock rock)
  {
    MineStart(rock);
    try
    {
      return rock.m_dropItems.GetDropList();
    }
    finally
    {
      MineEnd();
    }
  }

  /// <summary>
  /// Patches only the parameterless overload.
  /// </summary>
  [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
  [HarmonyPostfix]
  private static void AddMineDrops(List<GameObject> __result)
  {
    if (currentMineDrops == null || __result == null)
    {
      return;
    }
    foreach (var def in currentMineDrops)
    {
      // Each def is rolled on its own. With Chance 0.3 it passes when Random.value is at most 0.3.
      if (Random.value > def.Chance)
      {
        continue;
      }
      var prefab = PrefabManager.Instance.GetPrefab(def.Item);
      if (!prefab)
      {
        continue;
      }
      // The integer Random.Range excludes its upper bound, so the +1 makes Max inclusive: Min 1
      // and Max 3 yield 1 to 3 copies.
      var count = Random.Range(def.Min, def.Max + 1);
      for (var i = 0; i < count; i++)
      {
        __result.Add(prefab);
      }
    }
  }

  /// <summary>
  /// Any failed check hides the offer. The checks run in this order: world, keys, season, cooking
  /// skill, known material, bag room, already bought.
  /// </summary>
  public static bool OfferVisible(TraderOfferDef def, Player player)
  {
    var zoneSystem = ZoneSystem.instance;
    if (!zoneSystem || !player)
    {
      return false;
    }
    if (!string.IsNullOrEmpty(def.RequiredKey) && !zoneSystem.GetGlobalKey(def.RequiredKey))
    {
      return false;
    }
    if (!string.IsNullOrEmpty(def.HiddenWithKey) && zoneSystem.GetGlobalKey(def.HiddenWithKey))
    {
      return false;
    }
    // seasonal offers only in their month, unless SeasonalAlways is set
    if (def.Month > 0 && DateTime.Now.Month != def.Month && !ContentLoader.SeasonalAlways)
    {
      return false;
    }
    if (def.MinCooking > 0 && player.GetSkills().GetSkill(Skills.SkillType.Cooking).m_level < def.MinCooking)
    {
      return false;
    }
    if (def.Known)
    {
      // Known offers appear only once the player has discovered the item's material name.
      var shared = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(def.Item)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
      if (shared == null || !player.IsKnownMaterial(shared.m_name))
      {
        return false;
      }
    }
    if (def.AddRows > 0)
    {
      // The total stays at most 9 rows: 7 rows plus 2 is shown, 7 plus 3 is hidden. A negative row
      // count hides the offer too.
      if (Pockets.Rows(player) < 0 || Pockets.Rows(player) + def.AddRows > 9)
      {
        return false;
      }
    }
    // The unique key added on purchase hides the offer afterwards.
    return string.IsNullOrEmpty(def.BuyKey) || !player.HaveUniqueKey(def.BuyKey);
  }

  [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
  [HarmonyPostfix]
  private static void AddOffers(Trader __instance, List<Trader.TradeItem> __result)
  {
    if (__result == null || !Player.m_localPlayer || Offers.Count == 0)
    {
      return;
    }
    var player = Player.m_localPlayer;
    var name = TraderName(__instance);
    foreach (var (def, item) in Offers)
    {
      // Skips offers for other traders, offers already in the list and offers hidden for this
      // player.
      if (def.Trader != name || __result.Contains(item) || !OfferVisible(def, player))
      {
        continue;
      }
      if (def.AddRows > 0)
      {
        // Bag offers get their look refreshed through Pockets.RefreshLook before they are added.
        Pockets.RefreshLook(__instance, def, item);
      }
      else if (!item.m_prefab)
      {
        continue;
      }
      __result.Add(item);
    }

    // drop bag upgrades that no longer fit or were already bought
    var rows = Pockets.Rows(player);
    // Also drops bag upgrades that reached the list some other way. Mathf.Max treats an increment
    // of 0 as one row.
    __result.RemoveAll(t => t != null && t.m_incrementKey == "invrows" &&
      (rows < 0 || rows + Mathf.Max(1, t.m_incrementAmount) > 9 || !string.IsNullOrEmpty(t.m_buyKey) && player.HaveUniqueKey(t.m_buyKey)));

    // bag upgrades go to the end, cheapest first
    var pockets = __result.Where(t => t != null && t.m_incrementKey == "invrows").ToList();
    // Moves all bag upgrades to the end, sorted by price. OrderBy is stable, so equal prices keep
    // their order.
    if (pockets.Count > 1)
    {
      __result.RemoveAll(pockets.Contains);
      __result.AddRange(pockets.OrderBy(t => t.m_price));
    }
  }

  [HarmonyPatch(typeof(Trader), nameof(Trader.UseItem))]
  [HarmonyPrefix]
  private static bool GiveToTrader(Trader __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
  {
    // A herbalist guest handles the item itself, and the original is skipped.
    if (__instance.GetComponent<GuestVisitor>() is { Herbalist: true } guest)
    {
      __result = guest.UseItem(user, item);
      return false;
    }
    var name = TraderName(__instance);
    var itemName = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
    // The first request matching this trader and the item's drop prefab name wins.
    var request = Requests.FirstOrDefault(r => r.Trader == name && r.Item == itemName);
    if (request == null || user is not Player player)
    {
      // an item the trader does not use at all is refused here; everything else goes on to vanilla
      var shared = item?.m_shared;
      // With use-items defined, no random give-item list and none matching by shared name, the
      // item is reported as handled without being taken and vanilla is skipped.
      if (shared != null && __instance.m_useItems.Count > 0 &&
          (__instance.m_randomGiveItemNo == null || __instance.m_randomGiveItemNo.Count == 0) &&
          __instance.m_useItems.All(u => !u.m_prefab || u.m_prefab.m_itemData.m_shared.m_name != shared.m_name))
      {
        __result = true;
        return false;
      }
      return true;
    }
    __result = true;
    // Repeated means this player already received the one-time reward.
    var repeated = !string.IsNullOrEmpty(request.RewardOnceKey) && player.HaveUniqueKey(request.RewardOnceKey);
    // Favored is true when the request sets no key or the world key is already set.
    var favored = string.IsNullOrEmpty(request.SetsKey) || ZoneSystem.instance.GetGlobalKey(request.SetsKey);
    // while a reward is still owed the request is handled again, only then does he say he has it already
    var owesReward = !string.IsNullOrEmpty(request.RewardItem) && !repeated;
    // In this case the trader only speaks his again line or his own already-received line, and
    // nothing is taken or given.
    if (repeated || request.Removes && favored && !owesReward && !string.IsNullOrEmpty(request.SetsKey))
    {
      if (request.DialogAgainEn != null)
      {
        __instance.Say("$" + ContentLoader.RequestToken(request) + "_again", "Talk");
      }
      else if (__instance.m_randomUseItemAlreadyRecieved.Count > 0)
      {
        __instance.Say(__instance.m_randomUseItemAlreadyRecieved, "Talk");
      }
      return false;
    }
    __instance.Say("$" + ContentLoader.RequestToken(request), "Talk");
    if (!string.IsNullOrEmpty(request.SetsKey))
    {
      // The global key is world-wide and is set before any item is removed.
      ZoneSystem.instance.SetGlobalKey(request.SetsKey);
    }
    // WholeStack counts the whole stack: a stack of 7 with RewardAmount 2 gives 14 reward items.
    var amount = request.WholeStack ? Mathf.Max(1, item.m_stack) : 1;
    if (request.Removes)
    {
      user.GetInventory().RemoveItem(item, amount);
      player.ShowRemovedMessage(item, amount);
    }
    if (!string.IsNullOrEmpty(request.RewardItem))
    {
      GiveReward(player, request.RewardItem, request.RewardAmount * amount);
    }
    if (!string.IsNullOrEmpty(request.RewardOnceKey))
    {
      player.AddUniqueKey(request.RewardOnceKey);
    }
    return false;
  }

  // a bigger reward than one stack is delivered as several stacks, and a stack that does not fit is dropped
  // in front of the player - the loot is never destroyed
  public static void GiveReward(Player player, string itemId, int amount)
  {
    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemId) : null;
    var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
    if (!player || shared == null || amount <= 0)
    {
      return;
    }
    var inventory = player.GetInventory();
    // Example: 3 empty slots, a max stack of 50 and 10 free on existing stacks give capacity 160.
    // An amount of 200 puts 160 in the bag and drops 40 as one stack.
    var max = Mathf.Max(1, shared.m_maxStackSize);
    // what fits into the bag: empty cells plus free space on already existing stacks
    var capacity = inventory.GetEmptySlots() * max + (max > 1 ? inventory.FindFreeStackSpace(shared.m_name, Game.m_worldLevel) : 0);
    var inBag = Mathf.Min(amount, capacity);
    // If AddItem returns null, nothing counts as stored and the whole amount is dropped.
    if (inBag > 0 && inventory.AddItem(itemId, inBag, 1, 0, 0L, string.Empty) is { } added)
    {
      player.ShowPickupMessage(added, inBag);
    }
    else
    {
      inBag = 0;
    }
    for (var rest = amount - inBag; rest > 0;)
    {
      var stack = Mathf.Min(rest, max);
      rest -= stack;
      // Each stack is spawned one unit ahead of the player and one up.
      var drop = Object.Instantiate(prefab, player.transform.position + (player.transform.forward + Vector3.up),
        Quaternion.identity)?.GetComponent<ItemDrop>();
      drop?.SetStack(stack);
    }
  }

  [HarmonyPatch(typeof(Trader), nameof(Trader.Start))]
  [HarmonyPostfix]
  private static void ExtendTrader(Trader __instance)
  {
    // Runs at trader start, adding talk tokens and use-item entries without duplicates.
    var name = TraderName(__instance);
    foreach (var line in TalkLines.Where(t => t.Trader == name))
    {
      var token = "$" + ContentLoader.TalkToken(line);
      if (!__instance.m_randomTalk.Contains(token))
      {
        __instance.m_randomTalk.Add(token);
      }
    }
    foreach (var request in Requests.Where(r => r.Trader == name))
    {
      var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(request.Item)?.GetComponent<ItemDrop>() : null;
      if (item && __instance.m_useItems.All(u => u.m_prefab != item))
      {
        // m_removesItem is false because GiveToTrader does any removal itself.
        __instance.m_useItems.Add(new Trader.TraderUseItem { m_prefab = item, m_removesItem = false, m_setsGlobalKey = string.Empty });
      }
    }
  }

  /// <summary>
  /// Food items of this mod whose status effect has no category.
  /// </summary>
  public static bool IsFoodBuff(ItemDrop.ItemData item) =>
    item?.m_shared is { } shared &&
    shared.m_consumeStatusEffect is { } effect &&
    shared.m_food > 0f &&
    string.IsNullOrEmpty(effect.m_category) &&
    effect.name.StartsWith("KM_SE_", StringComparison.Ordinal);

  // the status effect is hidden while the game checks whether the item can be eaten
  [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
  [HarmonyPrefix]
  private static void FoodBuffStart(ItemDrop.ItemData item, out StatusEffect? __state)
  {
    // __state carries the removed effect to FoodBuffEnd.
    __state = null;
    if (IsFoodBuff(item))
    {
      __state = item.m_shared.m_consumeStatusEffect;
      // The effect is cleared on the shared item data, so it is absent from the whole
      // CanConsumeItem check.
      item.m_shared.m_consumeStatusEffect = null;
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
  [HarmonyFinalizer]
  private static void FoodBuffEnd(ItemDrop.ItemData item, StatusEffect? __state)
  {
    // Restored even if CanConsumeItem throws. The shared data is common to all items of that type,
    // so leaving it null would strip the effect from every one of them.
    if (__state && item?.m_shared != null)
    {
      item.m_shared.m_consumeStatusEffect = __state;
    }
  }

  // AFTER EATING
  [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
  [HarmonyPostfix]
  private static void AfterEating(Player __instance, ItemDrop.ItemData item, bool __result)
  {
    // Only successful consumption rolls the extra effects.
    if (!__result || item?.m_dropPrefab == null)
    {
      return;
    }
    var prefab = item.m_dropPrefab.name;
    if (prefab == FuguItem && Random.value < FuguChance)
    {
      AddEffect(__instance, FuguPoison);
    }
    // The day of the week comes from the local clock.
    if (prefab == ThorsSoupItem && DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
    {
      AddEffect(__instance, ThorsDayBuff);
    }
    if (prefab == JulgrotItem && Random.value < AlmondChance)
    {
      AddEffect(__instance, AlmondBuff);
      __instance.Message(MessageHud.MessageType.Center, "$km_msg_almond");
    }
  }

  private static void AddEffect(Player player, string id)
  {
    // A status effect that ContentLoader cannot find is silently skipped.
    var effect = ContentLoader.GetStatusEffect(id);
    if (effect)
    {
      player.GetSEMan().AddStatusEffect(effect, true);
    }
  }
}
