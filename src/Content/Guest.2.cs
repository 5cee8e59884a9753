/*
 * Decides each evening whether a guest sits down at a player-built hearth, builds the three guest
 * prefabs (skald, herbalist, dvergr) from the Player and Dverger templates, and turns a served
 * dish into a reward. The owning game of a fire calls TryArrive, which runs ArrivalBlock's ordered
 * checks and picks a wish from dishes the player can reach, weighted by what lies in stock nearby.
 * It then rolls a chance that grows with each missed evening and hands off to Summon, which walks
 * the guest in along a checked path or drops him in Odin's smoke. Per-fire state lives in three
 * ZDO integers (roll day, miss counter, last outcome), and the other fires within AreaRange are
 * read too, so a whole camp shares one roll per day. Serve later takes the wished dish from the
 * inventory and pays out a scroll, a song buff or a gift from a seeded generator, and public
 * nullable overrides let tests pin clock, chance, reward and guest kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Elvatec.Content
{
    /// Ein wandernder Skalde: abends kommt er ans Feuer, wünscht sich ein Gericht und läuft davon, wenn es keiner bringt.
    internal static class Guest
    {
        /// <summary>
        /// Id of the cloned skald prefab; Summon looks it up again in ZNetScene by this id, and
        /// RegisterLate registers it there.
        /// </summary>
        public const string PrefabId = "KM_Skald";
        /// <summary>
        /// Base probability of a guest on an evening roll. ArrivalChance adds MissStep per missed
        /// evening, giving 0.3, 0.5, 0.7 and 0.9 for zero to three misses, and 1 from the fourth
        /// miss on because of the cap.
        /// </summary>
        public const float ArriveChance = 0.3f;
        public const float MissStep = 0.2f;
        /// <summary>
        /// Evening window on the stretched scale of DayFraction, not a raw share of the day;
        /// through RawFraction, 0.65–0.95 corresponds to 0.71–0.97 of the network day length.
        /// </summary>
        public const float EveningFrom = 0.65f;
        public const float EveningTo = 0.95f;
        /// <summary>
        /// Seconds a guest lingers after dawn; LeaveTime adds them to the next dawn.
        /// </summary>
        public const float StayAfterSunrise = 90f;
        /// <summary>
        /// A player must be within this many metres of the fire, or ArrivalBlock returns
        /// BlockLonely.
        /// </summary>
        public const float PlayerRange = 20f;
        /// <summary>
        /// Minimum EffectArea base value within BaseRange for a fire to count as a homestead; the
        /// same BaseRange also bounds the chests that Stock counts.
        /// </summary>
        public const int BaseValue = 3;
        public const float BaseRange = 20f;
        /// <summary>
        /// Radius searched for threatening creatures by EnemiesNear and NearestEnemy.
        /// </summary>
        public const float EnemyRange = 30f;
        /// <summary>
        /// Radius that groups fires into one area: no second guest inside it, one roll per day
        /// across all its fires, and the miss counter of the most recent roll shared by them.
        /// </summary>
        public const float AreaRange = 64f;
        public const float SongRange = 15f;
        public const float NoticeRange = 40f;
        /// <summary>
        /// Reward odds in RollKind: when a scroll is available, 15 % scroll; then 40 % of the rest
        /// a song (34 % overall) and the remaining 51 % a gift.
        /// </summary>
        public const float ScrollChance = 0.15f;
        public const float SongChance = 0.4f;
        /// <summary>
        /// Coin gift base: 10 plus 12 per tier step, paid as a random amount from that value up to
        /// half as much again.
        /// </summary>
        public const int CoinsBase = 10;
        public const int CoinsPerTier = 12;
        /// <summary>
        /// Width of the idol band in RollGift: rolls from 0.4 up to 0.5 give one idol.
        /// </summary>
        public const float IdolChance = 0.1f;
        /// <summary>
        /// Weight multiplier in PickWish for a dish that is on hand or can be made from the nearby
        /// stock.
        /// </summary>
        public const float StockBonus = 3f;
        public const float WalkSpeed = 1.6f;
        public const float DoorReach = 1.8f;
        /// <summary>
        /// Path sampling in ClearWay: a point every 0.5 m at most, and a rise or drop above 0.6 m
        /// between neighbouring points rejects the path; 0.6 m is also the lower obstacle probe
        /// height.
        /// </summary>
        private const float ApproachStep = 0.5f;
        private const float ApproachClimb = 0.6f;

        /// <summary>
        /// Reasons returned by ArrivalBlock, where the first failing check wins and null means the
        /// guest may come; ArrivalReport reuses them as its failure texts.
        /// </summary>
        public const string BlockOff = "the wandering skald is switched off in the config";
        public const string BlockHearth = "this is no hearth (campfire, iron fire pit, hearth or bonfire)";
        public const string BlockOwner = "another player's game looks after this fire";
        public const string BlockCold = "the fire is not burning";
        public const string BlockTime = "it is not evening";
        public const string BlockAsleep = "you are asleep";
        public const string BlockToday = "this fire has had its chance today";
        public const string BlockArea = "a fire nearby has had its chance today, or a skald already sits there";
        public const string BlockWild = "the fire was not built by a player";
        public const string BlockLonely = "nobody is at the fire";
        public const string BlockBase = "not enough of a homestead around the fire (it needs three: fire, workbench, bed ...)";
        public const string BlockRaid = "a raid is on";
        public const string BlockEnemies = "enemies are near";
        public const string BlockSeat = "there is no room to sit by the fire";
        public const string BlockWish = "he can think of no dish yet – he only asks for dishes whose ingredients you have already found";

        /// <summary>
        /// Labels for the rows of ArrivalReport, printed by ReportLine after the ok/NO/-- marker.
        /// </summary>
        public const string CheckOn = "Switched on";
        public const string CheckHearth = "Hearth";
        public const string CheckOwner = "Fire owner";
        public const string CheckEvening = "Evening";
        public const string CheckAwake = "Awake";
        public const string CheckBurning = "Burning";
        public const string CheckToday = "Today";
        public const string CheckBuilder = "Built by a player";
        public const string CheckPlayer = "Player at the fire";
        public const string CheckArea = "Area";
        public const string CheckBase = "Homestead";
        public const string CheckRaid = "Raid";
        public const string CheckCreatures = "Creatures";
        public const string CheckSeat = "Seat";
        public const string CheckWish = "Wish";
        public const string CheckChance = "Chance";

        /// <summary>
        /// Outcome codes stored under LastKey on the fire's ZDO; the default 0 reads as "outcome
        /// not recorded" in Outcome.
        /// </summary>
        public const int LastLost = 1;
        public const int LastCame = 2;

        /// <summary>
        /// Stays null until Init binds it; until then Enabled counts the feature as on.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Cache behind Dishes, filled on first access and not rebuilt afterwards.
        /// </summary>
        private static List<ItemDef> dishes;
        /// <summary>
        /// Layer masks built on first use by FindSeat or EnsureMasks, with zero meaning not built
        /// yet; the ground mask adds terrain to the obstacle layers of the block mask.
        /// </summary>
        private static int groundMask;
        private static int blockMask;
        /// <summary>
        /// Cached despawn effect and the ZNetScene it came from, so a new scene object triggers a
        /// fresh lookup in Puff.
        /// </summary>
        private static EffectList puff;
        private static ZNetScene puffFrom;

        /// <summary>
        /// Shoulder bone names and offsets copied in Strip from the template's CharacterAnimEvent
        /// before that component is destroyed; they stay null and zero when the template carries no
        /// such data.
        /// </summary>
        public static string LeftShoulder, RightShoulder;
        public static float FemaleShoulder, MaleShoulder;
        /// Tests setzen diese Werte, im Spiel laufen die Konfig-Schalter.
        public static bool? EnabledOverride;
        /// <summary>
        /// Replaces the computed arrival chance entirely, miss bonus included.
        /// </summary>
        public static float? ChanceOverride;
        /// <summary>
        /// When set, TryArrive never picks a wish and so never rolls, and ArrivalReport shows the
        /// wish check as failed.
        /// </summary>
        public static bool NoWishOverride;
        /// <summary>
        /// Replaces network time in Now, and with it every day, evening and leave-time computation.
        /// </summary>
        public static double? ClockOverride;
        /// <summary>
        /// Forces the reward kind in Reward; a forced scroll with no scroll available ends as a
        /// gift.
        /// </summary>
        public static GuestReward? RewardOverride;

        /// <summary>
        /// Dvergr guest prefab id and its share of arrivals; TryArrive rolls it first, so by
        /// default 10 % of guests are dvergr.
        /// </summary>
        public const string DvergrPrefabId = "KM_DvergrGuest";
        public const float DvergrChance = 0.1f;
        public static float? DvergrOverride;
        /// <summary>
        /// Rolled only when no dvergr came up, so by default 0.9 × 0.25 = 22.5 % of guests are
        /// herbalists and 67.5 % skalds.
        /// </summary>
        public const float HerbalistChance = 0.25f;
        public static float? HerbalistOverride;

        /// <summary>
        /// Builds the buff for Songs[5] with an empty status-effect callback and then sets
        /// ComfortBonus on the returned definition instead of a status-effect modifier.
        /// </summary>
        private static BuffDef Lullaby()
        {
            var buff = Biomes.Make.Buff(Songs[5], "Vaggvisa",
                "A lullaby older than the hall. Comfort +1 when you sit down to rest.", 20f, "KM_Scroll_Gammeltroll",
                null, _ => { });
            buff.ComfortBonus = 1;
            return buff;
        }

        /// <summary>
        /// Odin's despawn effect, looked up once per ZNetScene instance; when the scene object
        /// changes the lookup and its warning repeat. It may be null, which is why Summon calls it
        /// with ?.
        /// </summary>
        public static EffectList Puff
        {
            get
            {
                if (ZNetScene.instance && puffFrom != ZNetScene.instance)
                {
                    puffFrom = ZNetScene.instance;
                    var odin = puffFrom.GetPrefab("odin");
                    puff = odin && odin.GetComponent<Odin>() ? odin.GetComponent<Odin>().m_despawn : null;
                    if (puff == null)
                    {
                        Jotunn.Logger.LogWarning("Skalde: Odins Rauchwolke fehlt, er kommt und geht ohne");
                    }
                }
                return puff;
            }
        }

        /// Fertig gebaut – Voraussetzung dafür, dass er überhaupt kommen kann.
        public static bool Ready { get; private set; }

        /// <summary>
        /// ?? binds looser than ||, so this reads: the test override if set, otherwise on when the
        /// config is still unbound or its value is true.
        /// </summary>
        public static bool Enabled => EnabledOverride ?? enabled == null || enabled.Value;

        /// <summary>
        /// Binds the admin-only switch, lets GuestSong bind its own settings and registers the two
        /// console commands; Enabled follows the config only after this has run.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // IsAdminOnly marks the entry as server-controlled in Jotunn's config sync, so clients
            // follow the server's value.
            enabled = config.Bind("Inhalte", "WandernderSkalde", true, new ConfigDescription(
                "Ab und zu setzt sich abends ein wandernder Skalde ans Feuer und wünscht sich ein Gericht. Der Server gibt den Wert vor.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GuestSong.Init(config);
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new GuestCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new GuestWhyCommand());
        }

        /// <summary>
        /// Key of one dialog line: pool "wish", index 2 gives km_guest_wish_2, the same key
        /// AddTranslations registers.
        /// </summary>
        public static string LineToken(string pool, int index) => string.Format("km_guest_{0}_{1}", pool, index);

        /// <summary>
        /// Out-of-range indexes are clamped, so look 9 with six looks yields km_guest_name_5 and a
        /// negative look yields index 0.
        /// </summary>
        public static string NameToken(int look)
            => "km_guest_name_" + Mathf.Clamp(look, 0, Looks.Length - 1);

        public static string DvergrNameToken(int look)
            => "km_guest_dvergr_name_" + Mathf.Clamp(look, 0, DvergrLooks.Length - 1);

        /// <summary>
        /// Key built from the lower-cased item id, matching the keys AddTranslations builds from
        /// DvergrGifts.
        /// </summary>
        public static string DvergrGiftToken(string item) => "km_guest_dvergr_gift_" + item.ToLowerInvariant();

        /// Zwerg-Prefab gebaut.
        public static bool DvergrReady { get; private set; }
        /// <summary>
        /// Set once BuildHerbalist has added its prefab; while false, Summon turns a herbalist
        /// request into a skald.
        /// </summary>
        public static bool HerbalistReady { get; private set; }

        /// <summary>
        /// Effect list around the dverger idle voice, built on first access once a ZNetScene exists
        /// and then kept; it stays null while that sound prefab cannot be found.
        /// </summary>
        public static EffectList DvergrTalk
        {
            get
            {
                if (dvergrTalk == null && ZNetScene.instance)
                {
                    var voice = ZNetScene.instance.GetPrefab("sfx_dverger_vo_idle");
                    if (voice)
                    {
                        dvergrTalk = new EffectList
                        {
                            m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = voice, m_enabled = true } }
                        };
                    }
                }
                return dvergrTalk;
            }
        }
        private static EffectList dvergrTalk;

        /// Ein oder zwei Gaben, dazu ein Götzenbild der Stufe.
        public static string DvergrGift(Player player, LootTier tier, System.Random rng)
        {
            // The first gift is a uniform index; the second, added half of the time, is offset
            // from it by 1 to Length−1 modulo Length, so it is never the same entry. With eight
            // gifts and first = 6, an offset of 3 gives index 1.
            var first = rng.Next(DvergrGifts.Length);
            var count = rng.NextDouble() < 0.5 ? 1 : 2;
            for (var i = 0; i < count; i++)
            {
                // For i = 0 the product is zero, so the first pass uses index first while still
                // drawing from rng; amounts come from the inclusive low..high range.
                var (item, low, high, _) = DvergrGifts[(first + i * (1 + rng.Next(DvergrGifts.Length - 1))) % DvergrGifts.Length];
                Give(player, item, rng.Next(low, high + 1));
            }
            // The idol of the guest's tier comes on top of the one or two gifts.
            Give(player, Refining.IdolFor(tier, rng), 1);
            // Only the first gift's id is returned; Serve hands it to the guest's thanks.
            return DvergrGifts[first].Item1;
        }

        /// <summary>
        /// Fills the English table with every look name, every dvergr gift line, every Lines entry
        /// under its LineToken key and the fixed UI strings; the herbalist strings come from
        /// HerbTrade. Keys already present are overwritten.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            for (var i = 0; i < Looks.Length; i++)
            {
                english[NameToken(i)] = Looks[i].Name;
            }
            for (var i = 0; i < DvergrLooks.Length; i++)
            {
                english[DvergrNameToken(i)] = DvergrLooks[i].Name;
            }
            foreach (var (item, _, _, line) in DvergrGifts)
            {
                english[DvergrGiftToken(item)] = line;
            }
            english["km_guest_dvergr_arrived"] = "A dvergr from the mist stops at your fire – and starts talking";
            HerbTrade.AddTranslations(english);
            foreach (var pool in Lines)
            {
                for (var i = 0; i < pool.Value.Length; i++)
                {
                    english[LineToken(pool.Key, i)] = pool.Value[i];
                }
            }
            english["km_guest_talk"] = "Talk";
            english["km_guest_give"] = "Offer a dish";
            // $1 receives the localized buff name when ApplySong shows this message.
            english["km_guest_song"] = "The skald sings: $1";
            english["km_guest_gone"] = "The dish is gone – and so is the skald's patience.";
            english["km_guest_arrived"] = "A wandering skald sits down at your fire";
        }

        /// Jeder Fehlerort wird nur einmal gemeldet.
        public static void Report(string where, Exception e)
        {
            // Reported is static, so each location is logged once per game session; TryArrive uses
            // the same set for its own one-time warnings.
            if (Reported.Add(where))
            {
                Jotunn.Logger.LogError($"Skalde ({where}): {e}");
            }
        }

        /// <summary>
        /// First build attempt at load time. Each builder returns true only when its template is
        /// present and carries VisEquipment; if any fails, RegisterLate is hooked to retry once
        /// Jotunn has registered prefabs.
        /// </summary>
        public static void Register()
        {
            try
            {
                // All three builders run before the check, so a missing Dverger template does not
                // stop the skald and herbalist from being built now.
                var skald = Build(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Player"));
                var herbalist = BuildHerbalist(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Player"));
                var dvergr = BuildDvergr(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Dverger"));
                if (skald && herbalist && dvergr)
                {
                    return;
                }
                // On this path the hook later builds whatever is still missing; the Ready flags
                // keep finished prefabs from being built twice.
                Jotunn.Logger.LogInfo("Skalde: Vorlage Player oder Dverger noch nicht geladen, das Prefab entsteht beim Laden der Welt");
                Jotunn.Managers.PrefabManager.OnPrefabsRegistered += RegisterLate;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Skalde: Prefab fehlgeschlagen: {e}");
            }
        }

        /// <summary>
        /// Runs only with a live ZNetScene. Prefabs cloned this late are not yet in the scene's
        /// list, so each newly built one is registered with ZNetScene so that Summon can find it by
        /// id.
        /// </summary>
        private static void RegisterLate()
        {
            if (!ZNetScene.instance)
            {
                return;
            }
            try
            {
                // The skald builder has no guard of its own, so Ready is checked here before
                // calling it.
                if (!Ready && Build(ZNetScene.instance.GetPrefab("Player")))
                {
                    Jotunn.Managers.PrefabManager.Instance.RegisterToZNetScene(Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabId));
                }
                else if (!Ready)
                {
                    Jotunn.Logger.LogError("Skalde: Vorlage Player fehlt");
                }
                if (!HerbalistReady && BuildHerbalist(ZNetScene.instance.GetPrefab("Player")))
                {
                    Jotunn.Managers.PrefabManager.Instance.RegisterToZNetScene(
                        Jotunn.Managers.PrefabManager.Instance.GetPrefab("KM_HerbalistGuest"));
                }
                if (!DvergrReady && BuildDvergr(ZNetScene.instance.GetPrefab("Dverger")))
                {
                    Jotunn.Managers.PrefabManager.Instance.RegisterToZNetScene(Jotunn.Managers.PrefabManager.Instance.GetPrefab(DvergrPrefabId));
                }
                else if (!DvergrReady)
                {
                    // Only a warning: TryArrive may still roll a dvergr, but Summon clears that
                    // flag and seats a skald instead.
                    Jotunn.Logger.LogWarning("Skalde: Vorlage Dverger fehlt – es kommen nur Skalden");
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Skalde: Prefab fehlgeschlagen: {e}");
            }
        }

        /// Handelsgast: dieselbe Belebung wie der Skalde, dazu ein Trader mit dem Kräuterkram.
        private static bool BuildHerbalist(GameObject template)
        {
            // Idempotent through HerbalistReady, so Register and RegisterLate may both call it.
            if (HerbalistReady)
            {
                return true;
            }
            // A missing template or one without VisEquipment counts as not loaded yet, so the
            // caller can retry later.
            var prefab = template && template.GetComponent<VisEquipment>()
                ? Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab("KM_HerbalistGuest", template) : null;
            if (!prefab)
            {
                return false;
            }
            Strip(prefab);
            // Strip has just added GuestVisitor, so this finds it; setting the flag on the prefab
            // lets every spawned copy inherit it.
            prefab.GetComponent<GuestVisitor>().Herbalist = true;
            PrepareHerbalistTrader(prefab);
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(prefab);
            HerbalistReady = true;
            return true;
        }

        /// <summary>
        /// Gives the herbalist a Trader with empty item lists, one localized line per dialog event
        /// and an empty array for every effect list instead of null.
        /// </summary>
        private static void PrepareHerbalistTrader(GameObject prefab)
        {
            var trader = prefab.AddComponent<Trader>();
            trader.m_name = "$km_guest_herbalist_shop";
            // Greeting, standing and goodbye all react within 5 m of the guest.
            trader.m_standRange = 5f;
            trader.m_greetRange = 5f;
            trader.m_byeRange = 5f;
            trader.m_hoverOffset = 1.5f;
            trader.m_hideDialogDelay = 2f;
            trader.m_randomTalkInterval = 90f;
            trader.m_dialogHeight = 2f;
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalk = new List<string> { "$km_guest_herbalist_idle" };
            trader.m_randomGreets = new List<string> { "$km_guest_herbalist_greet" };
            trader.m_randomGoodbye = new List<string> { "$km_guest_herbalist_goodbye" };
            trader.m_randomStartTrade = new List<string> { "$km_guest_herbalist_shop_open" };
            trader.m_randomBuy = new List<string> { "$km_guest_herbalist_buy" };
            trader.m_randomSell = new List<string> { "$km_guest_herbalist_sell" };
            trader.m_randomGiveItemNo = new List<string> { "$km_guest_herbalist_no_buy" };
            trader.m_randomUseItemAlreadyRecieved = new List<string> { "$km_guest_herbalist_no_buy" };
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
            trader.m_randomTalkFX = EmptyTraderEffects();
            trader.m_randomGreetFX = EmptyTraderEffects();
            trader.m_randomGoodbyeFX = EmptyTraderEffects();
            trader.m_randomStartTradeFX = EmptyTraderEffects();
            trader.m_randomBuyFX = EmptyTraderEffects();
            trader.m_randomSellFX = EmptyTraderEffects();
        }

        /// <summary>
        /// A fresh list each time, with an empty array of effect prefabs.
        /// </summary>
        private static EffectList EmptyTraderEffects() => new EffectList { m_effectPrefabs = Array.Empty<EffectList.EffectData>() };

        /// Zwerg-Vorlage: dieselbe Belebung, aber aus dem Dverger-Prefab, dessen eigene Logik vorher fällt.
        private static bool BuildDvergr(GameObject template)
        {
            // Idempotent through DvergrReady.
            if (DvergrReady)
            {
                return true;
            }
            var prefab = template && template.GetComponent<VisEquipment>()
                ? Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(DvergrPrefabId, template) : null;
            if (!prefab)
            {
                return false;
            }
            // Destroys every MonoBehaviour except the network view, the equipment visuals and the
            // Character. The loop runs four times because Unity refuses to destroy a component
            // while another on the object still requires it, so dependents have to go first; the
            // Character itself falls later in Strip.
            for (var pass = 0; pass < 4; pass++)
            {
                foreach (var leftover in prefab.GetComponents<MonoBehaviour>())
                {
                    if (!(leftover is ZNetView) && !(leftover is VisEquipment) && !(leftover is Character))
                    {
                        UnityEngine.Object.DestroyImmediate(leftover);
                    }
                }
            }
            // From here the dvergr is set up like the skald and marked by the Dvergr flag.
            Strip(prefab);
            prefab.GetComponent<GuestVisitor>().Dvergr = true;
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(prefab);
            DvergrReady = true;
            return true;
        }

        /// <summary>
        /// Clones the Player template into the skald prefab; unlike the other builders it has no
        /// Ready guard, which RegisterLate supplies.
        /// </summary>
        private static bool Build(GameObject template)
        {
            var prefab = template && template.GetComponent<VisEquipment>()
                ? Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabId, template) : null;
            if (!prefab)
            {
                return false;
            }
            Strip(prefab);
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(prefab);
            Ready = true;
            return true;
        }

        /// Lebendes Wesen ohne Spieler-Hirn: alles aus, was Steuerung, Lärm oder Gang treibt.
        private static void Strip(GameObject prefab)
        {
            // The animator host is taken from CharacterAnimEvent's object before that component is
            // destroyed, so GuestPose can still be attached to the right object afterwards.
            var appearance = prefab.GetComponentInChildren<CharacterAnimEvent>(true);
            var animatorHost = appearance ? appearance.gameObject : prefab.GetComponentInChildren<Animator>(true)?.gameObject;
            if (appearance)
            {
                // Shoulder data is only copied when all three fields are set; otherwise the static
                // fields keep their earlier values.
                if (appearance.m_femaleHack && appearance.m_leftShoulder && appearance.m_rightShoulder)
                {
                    LeftShoulder = appearance.m_leftShoulder.name;
                    RightShoulder = appearance.m_rightShoulder.name;
                    FemaleShoulder = appearance.m_femaleOffset;
                    MaleShoulder = appearance.m_maleOffset;
                }
                UnityEngine.Object.DestroyImmediate(appearance);
            }
            // Removes, including from inactive children, the components for input, speech, skills,
            // footsteps, animation and transform sync, creature logic and physics.
            // Remove<Character> also takes Player, which derives from it.
            Remove<PlayerController>(prefab);
            Remove<Talker>(prefab);
            Remove<Skills>(prefab);
            Remove<FootStep>(prefab);
            Remove<ZSyncAnimation>(prefab);
            Remove<ZSyncTransform>(prefab);
            Remove<Character>(prefab);
            Remove<Rigidbody>(prefab);
            var view = prefab.GetComponent<ZNetView>();
            if (view)
            {
                // Persistent so the guest's ZDO stays in the world, not distant, default object
                // type, and no initial scale sync.
                view.m_persistent = true;
                view.m_distant = false;
                view.m_type = ZDO.ObjectType.Default;
                view.m_syncInitialScale = false;
            }
            var body = prefab.GetComponent<CapsuleCollider>();
            if (body)
            {
                // A shorter collider, 1.25 m tall with its centre at 0.63 m, so its bottom sits
                // about at the feet.
                body.height = 1.25f;
                body.center = new Vector3(0f, 0.63f, 0f);
            }
            var vis = prefab.GetComponent<VisEquipment>();
            if (vis)
            {
                // The Player component is gone after Remove<Character>, so the equipment visuals
                // are unlinked from it.
                vis.m_playerComponent = null;
            }
            var animator = animatorHost ? animatorHost.GetComponent<Animator>() : null;
            if (animator)
            {
                // Root motion is off so animations cannot move the guest; GuestPose is added next
                // to the animator.
                animator.applyRootMotion = false;
                animatorHost.AddComponent<GuestPose>();
            }
            // GuestVisitor is added last, so every builder can fetch it right after Strip returns.
            prefab.AddComponent<GuestVisitor>();
        }

        /// <summary>
        /// Includes inactive children; DestroyImmediate removes the components at once, before the
        /// next step looks at the prefab.
        /// </summary>
        private static void Remove<T>(GameObject prefab) where T : Component
        {
            foreach (var component in prefab.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /// Immer die Netzzeit. Unter den eigenen Tests vertritt eine gesetzte Uhr den Server.
        public static double Now => ClockOverride ?? (ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d);

        /// <summary>
        /// Seconds per game day, at least 1 so divisions cannot fail; 1800 when no environment
        /// manager exists.
        /// </summary>
        public static double DayLength => EnvMan.instance ? Math.Max(1, EnvMan.instance.m_dayLengthSec) : 1800;

        /// <summary>
        /// Whole days elapsed, counted from 0: with 1800-second days, time 4000 is day 2.
        /// </summary>
        public static int DayOf(double time) => (int)(time / DayLength);

        /// Tagesanteil auf die Skala der Tageszeit gestreckt: 0,15–0,85 der Netzzeit sind der helle Tag (0,25–0,75).
        public static float DayFraction(double time)
        {
            // Raw share of the current day: time 4000 with 1800-second days gives 400/1800 ≈
            // 0.222.
            var fraction = Mathf.Clamp01((float)(time % DayLength / DayLength));
            // The middle share 0.15–0.85 maps linearly onto 0.25–0.75: 0.222 becomes 0.25 +
            // 0.072/0.7·0.5 ≈ 0.301, and 0.5 stays 0.5.
            if (fraction >= 0.15f && fraction <= 0.85f)
            {
                return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
            }
            // Only shares above 0.85 get here, mapped onto 0.75–1: 0.9 gives 0.75 + 0.05/0.15·0.25
            // ≈ 0.833.
            if (fraction >= 0.5f)
            {
                return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
            }
            // Shares below 0.15 map onto 0–0.25: 0.1 gives ≈ 0.167.
            return fraction / 0.15f * 0.25f;
        }

        public static bool IsEvening(double time)
        {
            // Both window edges are inclusive.
            var fraction = DayFraction(time);
            return fraction >= EveningFrom && fraction <= EveningTo;
        }

        /// Umkehrung von DayFraction: Tageszeit zurück auf den Anteil der Netzzeit.
        private static double RawFraction(float fraction)
        {
            if (fraction < 0.25f)
            {
                // 0.2 on the day scale comes back as 0.12 of the raw day.
                return fraction / 0.25 * 0.15;
            }
            if (fraction > 0.75f)
            {
                // The window end 0.95 comes back as 0.85 + 0.2/0.25·0.15 = 0.97.
                return 0.85 + (fraction - 0.75) / 0.25 * 0.15;
            }
            // The window start 0.65 comes back as 0.15 + 0.4/0.5·0.7 = 0.71.
            return 0.15 + (fraction - 0.25) / 0.5 * 0.7;
        }

        /// <summary>
        /// Start of the evening window as network time, today's start plus 0.71 of the day. If that
        /// moment has passed and it is no longer evening, the next day's start is returned; during
        /// the evening the passed start comes back, which ArrivalReport clamps to one minute. With
        /// 1800-second days, time 900 gives 1278 and time 1790 gives 3078.
        /// </summary>
        public static double NextEvening(double time)
        {
            var length = DayLength;
            var evening = DayOf(time) * length + RawFraction(EveningFrom) * length;
            return time > evening && !IsEvening(time) ? evening + length : evening;
        }

        /// <summary>
        /// Dawn is raw 0.15 of the day, where DayFraction reaches 0.25. From one second before
        /// today's dawn on, the next day's dawn counts; the stay is then added and the sum
        /// truncated. With 1800-second days, time 1300 gives dawn 2070 and a leave time of 2160.
        /// </summary>
        public static long LeaveTime(double time)
        {
            var day = DayLength;
            var dawn = DayOf(time) * day + day * 0.15;
            if (time >= dawn - 1)
            {
                dawn += day;
            }
            return (long)(dawn + StayAfterSunrise);
        }

        /// <summary>
        /// Built once on first access and kept for the session: foods that are not drinks, made at
        /// a station or cooked from something, and registered as items.
        /// </summary>
        public static List<ItemDef> Dishes
            => dishes ?? (dishes = ContentLoader.Items.Where(def => def.Food != null && !def.Drink
                && (def.Station != null || def.CookFrom != null) && ContentLoader.GetItem(def.Id) != null).ToList());

        /// <summary>
        /// Localized display name, or the raw id when the item prefab or localization is not
        /// available.
        /// </summary>
        public static string ItemName(string item)
        {
            var shared = SharedName(item);
            return shared == null || Localization.instance == null ? item : Localization.instance.Localize(shared);
        }

        private static string SharedName(string item)
        {
            // Reads the item's shared name token from its ItemDrop; null when ObjectDB, the prefab
            // or the drop data is missing.
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            return prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
        }

        /// <summary>
        /// Crafted dishes count as known when their recipe is; cooked ones when the raw material
        /// has been seen and, if the cooking station resolves to a piece, that piece's recipe is
        /// known as well.
        /// </summary>
        public static bool Knows(Player player, ItemDef def)
        {
            if (!player || def == null)
            {
                return false;
            }
            if (def.Station != null)
            {
                return player.IsRecipeKnown("$" + ContentLoader.Token(def.Id));
            }
            var shared = SharedName(def.CookFrom);
            var hearth = ZNetScene.instance ? ZNetScene.instance.GetPrefab(def.CookStation) : null;
            var piece = hearth ? hearth.GetComponent<Piece>() : null;
            return shared != null && player.IsMaterialKnown(shared) && (!piece || player.IsRecipeKnown(piece.m_name));
        }

        /// Ein Gericht, das eine noch unbekannte Schriftrolle lehrt, bleibt geheim.
        public static bool IsSecretFor(Player player, ItemDef def)
        {
            // With secret recipes switched off nothing is secret.
            if (!SecretRecipes.Enabled)
            {
                return false;
            }
            // The first scroll that produces or teaches the dish, or teaches its raw source,
            // decides; with no player the dish counts as secret.
            foreach (var scroll in Biomes.Secrets.Scrolls)
            {
                if (scroll.Product == def.Id || Array.IndexOf(scroll.Teaches, def.Id) >= 0
                    || def.CookFrom != null && Array.IndexOf(scroll.Teaches, def.CookFrom) >= 0)
                {
                    return !player || !SecretRecipes.Knows(player, scroll);
                }
            }
            return false;
        }

        /// <summary>
        /// Index of all content items by id, built on first use; a duplicate id keeps the later
        /// definition, and a null or unknown id gives null.
        /// </summary>
        private static ItemDef DefOf(string id)
        {
            if (kitchenIndex == null)
            {
                kitchenIndex = new Dictionary<string, ItemDef>();
                foreach (var def in ContentLoader.Items)
                {
                    kitchenIndex[def.Id] = def;
                }
            }
            return id != null && kitchenIndex.TryGetValue(id, out var found) ? found : null;
        }
        private static Dictionary<string, ItemDef> kitchenIndex;

        /// Jeder Arbeitsgang, aus dem ein Gericht entstehen kann.
        private static IEnumerable<Making> Makings(string id)
        {
            // Unknown ids have no making, which ends every recursion that walks through Makings.
            var def = DefOf(id);
            if (def == null)
            {
                yield break;
            }
            // Crafting needs at least one ingredient; its yield is the recipe amount, at least 1.
            if (def.Station != null && def.Ingredients.Length > 0)
            {
                yield return new Making { Station = def.Station, Inputs = def.Ingredients, AnyOne = def.AnyOne, Yield = Mathf.Max(1, def.Amount) };
            }
            if (def.CookFrom != null)
            {
                // Cooking turns one raw item into one dish, so Yield keeps its default of 1.
                yield return new Making { Station = def.CookStation, Inputs = new[] { (def.CookFrom, 1) } };
            }
            if (def.FermentFrom != null)
            {
                // Fermenting yields FermentAmount per input, at least 1; the windmill step is one
                // to one.
                yield return new Making { Station = "fermenter", Inputs = new[] { (def.FermentFrom, 1) }, Yield = Mathf.Max(1, def.FermentAmount) };
            }
            if (def.MillFrom != null)
            {
                yield return new Making { Station = "windmill", Inputs = new[] { (def.MillFrom, 1) } };
            }
        }

        /// Die höchste Stufe unter allen Stationen und Zutaten, einmal je Gericht gemerkt.
        public static LootTier KitchenTier(string id)
        {
            // Results, including floors, are cached per id for the whole session.
            if (KitchenTiers.TryGetValue(id, out var known))
            {
                return known;
            }
            // A Meadows placeholder is stored before recursing, so a cycle among ingredients ends
            // at that value instead of looping.
            KitchenTiers[id] = LootTier.Meadows;
            // Floors lift specific stations and ingredients to a minimum tier; ids with neither a
            // floor nor a definition count as Meadows.
            var tier = KitchenFloors.TryGetValue(id, out var floor) ? floor : LootTier.Meadows;
            var def = DefOf(id);
            if (def != null)
            {
                var needed = new List<string>();
                if (def.Station != null)
                {
                    needed.Add(def.Station);
                    needed.AddRange(def.Ingredients.Select(i => i.Item1));
                }
                if (def.CookFrom != null)
                {
                    needed.Add(def.CookStation);
                    needed.Add(def.CookFrom);
                }
                if (def.FermentFrom != null)
                {
                    // Fermenting and milling carry no station field, so the pieces whose floors
                    // apply are added by name: anything fermented is at least BlackForest,
                    // anything milled at least Plains.
                    needed.Add("piece_MeadCauldron");
                    needed.Add(def.FermentFrom);
                }
                if (def.MillFrom != null)
                {
                    needed.Add("piece_oven");
                    needed.Add(def.MillFrom);
                }
                // The dish takes the highest tier of everything it needs, recursively, so one
                // Plains ingredient lifts a dish to Plains even if its station is lower.
                foreach (var item in needed)
                {
                    var needs = KitchenTier(item);
                    if (needs > tier)
                    {
                        tier = needs;
                    }
                }
            }
            KitchenTiers[id] = tier;
            return tier;
        }

        /// Erreichbar ist, was der Spieler schon kennt oder aus erreichbaren Zutaten machen kann.
        public static bool Reachable(Player player, string id) => Reachable(player, id, new Dictionary<string, bool>());

        /// <summary>
        /// The memo spans one top-level call; Allowed shares one across all dishes of a pick.
        /// </summary>
        private static bool Reachable(Player player, string id, Dictionary<string, bool> had)
        {
            if (had.TryGetValue(id, out var known))
            {
                return known;
            }
            // Marking the id false before recursing breaks cycles: an item that needs itself
            // through a chain counts as unreachable on that branch.
            had[id] = false;
            var shared = SharedName(id);
            // Reachable if the player already knows the item as material, or if some making of it
            // works: all inputs for normal recipes, any one for AnyOne recipes.
            var reachable = player && shared != null && player.IsMaterialKnown(shared) || Makings(id).Any(m =>
                m.AnyOne ? m.Inputs.Any(input => Reachable(player, input.Item1, had))
                    : m.Inputs.All(input => Reachable(player, input.Item1, had)));
            had[id] = reachable;
            return reachable;
        }

        /// <summary>
        /// Dishes he may wish for: neither secret nor unreachable, and either already known or of a
        /// loot tier and kitchen tier no higher than the home tier. A known dish without a loot
        /// tier is recorded at the home tier.
        /// </summary>
        public static List<(ItemDef Def, bool Known, LootTier Made)> Allowed(Player player, LootTier home)
        {
            var allowed = new List<(ItemDef, bool, LootTier)>();
            var had = new Dictionary<string, bool>();
            foreach (var def in Dishes)
            {
                if (IsSecretFor(player, def) || !Reachable(player, def.Id, had))
                {
                    continue;
                }
                var made = Loot.TierOf(def.Id);
                var known = Knows(player, def);
                if (known || made is { } tier && tier <= home && KitchenTier(def.Id) <= home)
                {
                    allowed.Add((def, known, made ?? home));
                }
            }
            return allowed;
        }

        /// Vorrat im Gepäck und in den Behältern rund um das Feuer.
        public static Dictionary<string, int> Stock(Player player, Vector3 position)
        {
            // Counts stacks by drop-prefab name and sums them across the player's bag and the
            // chests; items without a drop prefab are skipped.
            var stock = new Dictionary<string, int>();
            void Count(Inventory inventory)
            {
                foreach (var item in inventory.GetAllItems())
                {
                    if (item.m_dropPrefab)
                    {
                        stock.TryGetValue(item.m_dropPrefab.name, out var has);
                        stock[item.m_dropPrefab.name] = has + item.m_stack;
                    }
                }
            }
            if (player)
            {
                Count(player.GetInventory());
            }
            var pieces = new List<Piece>();
            // Every piece within BaseRange with a Container in itself or its children adds its
            // inventory.
            Piece.GetAllPiecesInRadius(position, BaseRange, pieces);
            foreach (var piece in pieces)
            {
                var container = piece ? piece.GetComponentInChildren<Container>() : null;
                if (container && container.GetInventory() != null)
                {
                    Count(container.GetInventory());
                }
            }
            return stock;
        }

        /// Im Vorrat ist ein Gericht, wenn es dort liegt oder sich aus dem Vorrat herstellen lässt.
        public static bool InStock(string id, int amount, Dictionary<string, int> stock)
            => stock != null && InStock(id, amount, stock, new HashSet<string>());

        /// <summary>
        /// Enough on hand ends the search before any recursion.
        /// </summary>
        private static bool InStock(string id, int amount, Dictionary<string, int> stock, HashSet<string> path)
        {
            if (stock.TryGetValue(id, out var have) && have >= amount)
            {
                return true;
            }
            // path holds the ids on the current recursion chain; meeting one again is a cycle and
            // fails that branch. It is removed on the way out so sibling branches may use the same
            // ingredient.
            if (!path.Add(id))
            {
                return false;
            }
            var stockable = false;
            foreach (var making in Makings(id))
            {
                // Batches round up: 3 wanted at yield 2 needs 2 batches, so each input count is
                // doubled. The stock is only read during the check, not reduced.
                var batches = (amount + making.Yield - 1) / making.Yield;
                if (making.AnyOne
                    ? making.Inputs.Any(input => InStock(input.Item1, input.Item2 * batches, stock, path))
                    : making.Inputs.All(input => InStock(input.Item1, input.Item2 * batches, stock, path)))
                {
                    stockable = true;
                    break;
                }
            }
            path.Remove(id);
            return stockable;
        }

        /// <summary>
        /// Builds the allowed list and, when a position is given, the stock around it; with nothing
        /// allowed the result is null.
        /// </summary>
        public static (ItemDef Def, LootTier Tier)? PickWish(Player player, LootTier home, System.Random rng,
            Vector3? near = null)
        {
            var allowed = Allowed(player, home);
            return allowed.Count == 0 ? default : PickWish(allowed, near.HasValue ? Stock(player, near.Value) : null, rng);
        }

        public static (ItemDef Def, LootTier Tier)? PickWish(List<(ItemDef Def, bool Known, LootTier Made)> allowed,
            Dictionary<string, int> stock, System.Random rng)
        {
            if (allowed.Count == 0)
            {
                return default;
            }
            // Weight is 3 for known dishes and 1 otherwise, times the tier's integer value, times
            // StockBonus when the dish is on hand or makeable: a known dish of tier value 2 that
            // is in stock weighs 3·2·3 = 18. A null stock gives no dish the bonus.
            var weights = allowed.Select(entry => (entry.Known ? 3f : 1f) * (int)entry.Made
                * (InStock(entry.Def.Id, 1, stock) ? StockBonus : 1f)).ToList();
            // Weighted walk: weights are subtracted in order until the running value drops below
            // zero, so a dish of weight 0 is never chosen here.
            var pick = (float)rng.NextDouble() * weights.Sum();
            for (var i = 0; i < allowed.Count; i++)
            {
                pick -= weights[i];
                if (pick < 0)
                {
                    return (allowed[i].Def, allowed[i].Made);
                }
            }
            // Reached only through rounding or when all weights are zero; then the last allowed
            // dish is taken.
            return (allowed[allowed.Count - 1].Def, allowed[allowed.Count - 1].Made);
        }

        /// Zutaten und Station des ersten Arbeitsgangs, unbekannte Zutaten eine Stufe tiefer erklärt.
        public static (string, string)? HowTo(string id, Player player)
        {
            // Only the first making counts, in the order Makings yields them: crafting, cooking,
            // fermenting, milling. No making means null.
            var making = Makings(id).FirstOrDefault();
            if (making == null)
            {
                return null;
            }
            return (Inputs(making, player, true), StationName(making.Station));
        }

        /// <summary>
        /// Explains one level deep: an ingredient the player has not yet seen gets its own first
        /// making in brackets, but that inner list is not expanded again, giving text like "2 A, B
        /// (C, Station)". AnyOne recipes are joined with "or".
        /// </summary>
        private static string Inputs(Making making, Player player, bool deeper)
        {
            var parts = making.Inputs.Select(input =>
            {
                var text = (input.Item2 > 1 ? input.Item2 + " " : string.Empty) + ItemName(input.Item1);
                var shared = SharedName(input.Item1);
                var sub = deeper && (!player || shared == null || !player.IsMaterialKnown(shared))
                    ? Makings(input.Item1).FirstOrDefault() : null;
                return sub != null ? text + " (" + Inputs(sub, player, false) + ", " + StationName(sub.Station) + ")" : text;
            });
            return string.Join(making.AnyOne ? " or " : ", ", parts);
        }

        /// <summary>
        /// Localized piece name of a station prefab, or the prefab id when the piece or
        /// localization is not available.
        /// </summary>
        public static string StationName(string prefab)
        {
            var piece = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            var component = piece ? piece.GetComponent<Piece>() : null;
            return component && Localization.instance != null ? Localization.instance.Localize(component.m_name) : prefab;
        }

        /// <summary>
        /// Compares the prefab name against Hearths, so placed clones match and other Fireplace
        /// pieces do not.
        /// </summary>
        public static bool IsHearth(Fireplace fire)
            => fire && Array.IndexOf(Hearths, Utils.GetPrefabName(fire.gameObject)) >= 0;

        /// <summary>
        /// Only guests in the Wait state count, and only of the requested kind: the herbalist flag
        /// separates herbalists from skalds and dvergr.
        /// </summary>
        public static bool WaitingNear(Vector3 position, float range, bool herbalist = false)
        {
            foreach (var guest in GuestVisitor.Instances)
            {
                if (guest && guest.Herbalist == herbalist && guest.State == GuestVisitor.Wait
                    && Vector3.Distance(guest.transform.position, position) <= range)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike WaitingNear, any guest of any kind and state within range counts.
        /// </summary>
        private static bool AnyGuestNear(Vector3 position, float range)
            => GuestVisitor.Instances.Any(g => g && Vector3.Distance(g.transform.position, position) <= range);

        /// Zahme Tiere, Spieler und scheue Wildtiere stören ihn nicht.
        private static bool Threatens(Character character, Player me)
        {
            // Players, the dead, the tamed and characters without MonsterAI never threaten.
            if (character.IsPlayer() || character.IsDead() || character.IsTamed() || !(character.GetBaseAI() is MonsterAI))
            {
                return false;
            }
            var fauna = character.GetComponent<FaunaAnimal>();
            // Creatures whose fauna rule marks them shy are ignored, whatever their AI.
            if (fauna && fauna.Rule != null && fauna.Rule.Shy)
            {
                return false;
            }
            // With no local player every remaining creature counts; otherwise BaseAI decides
            // hostility toward that player.
            return !me || BaseAI.IsEnemy(character, me);
        }

        private static bool EnemiesNear(Vector3 position)
        {
            // Stops at the first threat within EnemyRange; NearestEnemy scans all of them to
            // report the closest.
            var me = Player.m_localPlayer;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character && Vector3.Distance(character.transform.position, position) <= EnemyRange && Threatens(character, me))
                {
                    return true;
                }
            }
            return false;
        }

        public static Character NearestEnemy(Vector3 position, out float distance)
        {
            var me = Player.m_localPlayer;
            Character nearest = null;
            distance = 0f;
            foreach (var character in Character.GetAllCharacters())
            {
                if (!character)
                {
                    continue;
                }
                var away = Vector3.Distance(character.transform.position, position);
                // The distance test comes before the costlier Threatens call; distance stays 0
                // when nothing is found.
                if (away <= EnemyRange && (!nearest || away < distance) && Threatens(character, me))
                {
                    nearest = character;
                    distance = away;
                }
            }
            return nearest;
        }

        private static bool RaidNear(Vector3 position)
        {
            // Any running event blocks, wherever it is.
            if (RandEventSystem.InEvent())
            {
                return true;
            }
            var raid = RandEventSystem.instance ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            // Otherwise a current random event whose position lies within 200 m horizontally
            // blocks.
            return raid != null && Utils.DistanceXZ(raid.m_pos, position) < 200f;
        }

        public static string ArrivalBlock(Fireplace fire, out Vector3 seat, out Quaternion facing)
        {
            // The outputs are reset first so every early return leaves a zero seat and identity
            // facing.
            seat = Vector3.zero;
            facing = Quaternion.identity;
            // Checks run in a fixed order, cheap ones first and the physics seat search last; the
            // first failure returns its reason.
            if (!Ready || !Enabled)
            {
                return BlockOff;
            }
            var view = fire ? fire.m_nview : null;
            if (!view || !view.IsValid() || !IsHearth(fire))
            {
                return BlockHearth;
            }
            // Only the owning game of the fire rolls, so a fire gets one roll however many players
            // stand near it.
            if (!view.IsOwner())
            {
                return BlockOwner;
            }
            var time = Now;
            if (!IsEvening(time))
            {
                return BlockTime;
            }
            var player = Player.m_localPlayer;
            if (!player || player.IsSleeping())
            {
                return BlockAsleep;
            }
            if (!fire.IsBurning())
            {
                return BlockCold;
            }
            // Day marks are stored as day + 1 so the ZDO default 0 means never rolled, even on day
            // 0.
            var day = DayOf(time) + 1;
            if (view.GetZDO().GetInt(DayKey, 0) == day)
            {
                return BlockToday;
            }
            var position = fire.transform.position;
            var piece = fire.GetComponent<Piece>();
            if (!piece || !piece.IsPlacedByPlayer())
            {
                return BlockWild;
            }
            if (!Player.IsPlayerInRange(position, PlayerRange))
            {
                return BlockLonely;
            }
            // A guest anywhere within AreaRange, or a neighbouring fire already marked for today,
            // blocks this fire too.
            if (AnyGuestNear(position, AreaRange) || MarkedNeighbour(fire, day))
            {
                return BlockArea;
            }
            if (EffectArea.GetBaseValue(position, BaseRange) < BaseValue)
            {
                return BlockBase;
            }
            if (RaidNear(position))
            {
                return BlockRaid;
            }
            if (EnemiesNear(position))
            {
                return BlockEnemies;
            }
            if (!FindSeat(position, out seat, out facing))
            {
                return BlockSeat;
            }
            return null;
        }

        /// Jede Prüfung einzeln, mit Erklärung – für die Konsole.
        public static List<(string Check, bool? Ok, string Text)> ArrivalReport(Fireplace fire)
        {
            // Unlike ArrivalBlock it runs every check, even after failures; a null fire gives an
            // empty list.
            var report = new List<(string, bool?, string)>();
            if (!fire)
            {
                return report;
            }
            var view = fire.m_nview;
            var synced = view && view.IsValid() ? view.GetZDO() : null;
            var position = fire.transform.position;
            var time = Now;
            var day = DayOf(time) + 1;
            var player = Player.m_localPlayer;
            void Check(string check, bool? ok, string text) => report.Add((check, ok, text));
            // Rows with Ok null, such as owner and chance, are information only and print as "--".
            Check(CheckOn, Ready && Enabled, !Ready ? "the skald could not be built – see the log"
                : Enabled ? "the wandering skald is switched on" : BlockOff);
            var hearth = synced != null && IsHearth(fire);
            Check(CheckHearth, hearth, hearth ? PieceName(fire) + " – he sits at campfires, iron fire pits, hearths and bonfires" : BlockHearth);
            Check(CheckOwner, null, synced == null ? "the fire has no network object – nobody rolls here"
                : view.IsOwner() ? "your game looks after this fire – the evening roll happens here"
                : synced.GetOwner() == 0 ? "no game looks after this fire right now"
                : OwnerName(synced.GetOwner()) + " looks after this fire – the evening roll happens there");
            var fraction = DayFraction(time);
            var window = string.Format("{0:0.00}–{1:0.00}", EveningFrom, EveningTo);
            // Minutes until the window opens, rounded up and at least 1.
            var minutes = Math.Max(1, (int)Math.Ceiling((NextEvening(time) - time) / 60));
            Check(CheckEvening, IsEvening(time), IsEvening(time)
                ? string.Format("{0:0.00} of the day, inside the evening window ({1})", fraction, window)
                : string.Format("{0}: {1:0.00} of the day – the evening window ({2}) opens in {3} min", BlockTime, fraction, window, minutes));
            var awake = player && !player.IsSleeping();
            Check(CheckAwake, awake, awake ? "you are awake" : BlockAsleep);
            var burning = synced != null && fire.IsBurning();
            Check(CheckBurning, burning, burning ? "the fire burns" : BlockCold);
            // The stored mark is day + 1, so the last roll is shown as rolled − 1.
            var rolled = synced?.GetInt(DayKey, 0) ?? 0;
            var outcome = Outcome(synced?.GetInt(LastKey, 0) ?? 0);
            Check(CheckToday, rolled != day, rolled == day
                ? "this fire has had its chance today – " + outcome
                : rolled > 0 ? string.Format("not rolled yet today; the last roll here was on day {0} – {1}", rolled - 1, outcome)
                : "not rolled yet today; never rolled at this fire");
            var piece = fire.GetComponent<Piece>();
            var built = piece && piece.IsPlacedByPlayer();
            Check(CheckBuilder, built, built ? "built by a player" : BlockWild);
            var near = Player.IsPlayerInRange(position, PlayerRange);
            Check(CheckPlayer, near, near ? string.Format("a player is within {0:0} m", PlayerRange)
                : string.Format("{0} (within {1:0} m)", BlockLonely, PlayerRange));
            // The nearest guest within AreaRange is taken so its distance can be shown.
            var guest = GuestVisitor.Instances.Where(g => g && Vector3.Distance(g.transform.position, position) <= AreaRange)
                .OrderBy(g => Vector3.Distance(g.transform.position, position)).FirstOrDefault();
            var other = MarkedNeighbour(fire, day);
            Check(CheckArea, !guest && !other, guest
                ? string.Format("a skald already sits {0:0} m from this fire", Vector3.Distance(guest.transform.position, position))
                : other ? string.Format("the {0} {1:0} m away has had its chance today", PieceName(other), Vector3.Distance(other.transform.position, position))
                : string.Format("no other skald and no other hearth that rolled today within {0:0} m", AreaRange));
            var bases = EffectArea.GetBaseValue(position, BaseRange);
            Check(CheckBase, bases >= BaseValue, bases >= BaseValue
                ? string.Format("{0} base pieces around the fire ({1} needed)", bases, BaseValue)
                : string.Format("{0} – {1} so far", BlockBase, bases));
            var raid = RaidNear(position);
            Check(CheckRaid, !raid, raid ? BlockRaid : "no raid");
            var enemy = NearestEnemy(position, out var enemyDistance);
            Check(CheckCreatures, !enemy, enemy
                ? string.Format("{0} {1:0.0} m from the fire – no hostile creature may be within {2:0} m", enemy.GetHoverName(), enemyDistance, EnemyRange)
                : string.Format("nothing within {0:0} m keeps him away (deer, hares, a calm Tryffelsvin and the shy Tjäder do not count)", EnemyRange));
            var room = FindSeat(position, out _, out _);
            Check(CheckSeat, room, room ? "there is room to sit by the fire" : BlockSeat);
            // The wish check uses the biome tier at the fire, as TryArrive does; NoWishOverride
            // makes it fail.
            var allowed = player && !NoWishOverride ? Allowed(player, Loot.TierOfBiome(Heightmap.FindBiome(position))) : null;
            var stock = allowed != null && allowed.Count > 0 ? Stock(player, position) : null;
            // kept counts allowed dishes that are on hand or makeable from the bag and nearby
            // chests.
            var kept = allowed?.Count(e => InStock(e.Def.Id, 1, stock)) ?? 0;
            Check(CheckWish, allowed != null && allowed.Count > 0, allowed == null || allowed.Count == 0 ? BlockWish
                : string.Format("{0} dishes he could wish for here, {1} of them ready to cook from your bag and the chests within ", allowed.Count, kept) +
                  string.Format("{0:0} m (those {1:0}× as often)", BaseRange, StockBonus));
            // Uses the same area counter and formula as TryArrive, so the text matches the next
            // roll.
            var misses = Misses(fire);
            var chance = ArrivalChance(misses);
            Check(CheckChance, null, ChanceOverride.HasValue ? string.Format("{0:P0} at the next roll (fixed by a test)", chance) :
                misses == 0 ? string.Format("{0:P0} at the next roll; every evening without a guest adds {1:P0}", chance, MissStep) :
                string.Format("{0:P0} at the next roll: {1:P0} plus {2:P0} for each of {3} evening{4} without a guest", chance, ArriveChance, MissStep, misses, misses == 1 ? string.Empty : "s"));
            return report;
        }

        /// <summary>
        /// Marks a row " ok ", " NO " or " -- " by its Ok value, then adds label and text.
        /// </summary>
        public static string ReportLine((string Check, bool? Ok, string Text) line)
            => (line.Ok == null ? " -- " : line.Ok.Value ? " ok " : " NO ") + " " + line.Check + ": " + line.Text;

        /// <summary>
        /// Maps LastKey values to text; 0 and any unknown code read as not recorded.
        /// </summary>
        private static string Outcome(int last) => last == LastCame ? "he came" : last == LastLost ? "no guest" : "outcome not recorded";

        public static string PieceName(Component thing)
        {
            // Localized piece name, the prefab name for an object without Piece, and "?" for a
            // missing object.
            var piece = thing ? thing.GetComponent<Piece>() : null;
            return piece && Localization.instance != null ? Localization.instance.Localize(piece.m_name)
                : thing ? Utils.GetPrefabName(thing.gameObject) : "?";
        }

        private static string OwnerName(long owner)
        {
            // Matches the ZDO owner against the user ids of the player list, then against the
            // server peer's uid; anything else reads as another player's game.
            if (ZNet.instance)
            {
                foreach (var info in ZNet.instance.GetPlayerList())
                {
                    if (info.m_characterID.UserID == owner && !string.IsNullOrEmpty(info.m_name))
                    {
                        return info.m_name + "'s game";
                    }
                }
                var server = ZNet.instance.GetServerPeer();
                if (server != null && server.m_uid == owner)
                {
                    return "the server";
                }
            }
            return "another player's game";
        }

        private static string Where(Fireplace fire)
        {
            // Log label: prefab name and the position rounded to whole metres.
            var at = fire.transform.position;
            return string.Format("{0} bei {1:0}/{2:0}/{3:0}", Utils.GetPrefabName(fire.gameObject), at.x, at.y, at.z);
        }

        /// Jedes andere gültige Feuer in der Nähe – fremde Lager zählen so gut wie die eigenen.
        private static IEnumerable<Fireplace> Neighbours(Fireplace fire)
        {
            var nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(fire.transform.position, AreaRange, nearby);
            foreach (var piece in nearby)
            {
                // Any piece with a Fireplace counts here, not only hearths, as long as its network
                // view is valid.
                var other = piece ? piece.GetComponent<Fireplace>() : null;
                if (other && other != fire && other.m_nview && other.m_nview.IsValid())
                {
                    yield return other;
                }
            }
        }

        /// <summary>
        /// First neighbour whose day mark equals mark; ArrivalBlock and ArrivalReport pass today +
        /// 1.
        /// </summary>
        private static Fireplace MarkedNeighbour(Fireplace fire, int mark)
            => Neighbours(fire).FirstOrDefault(other => other.m_nview.GetZDO().GetInt(DayKey, 0) == mark);

        /// Jeder Abend ohne Gast macht den nächsten sicherer.
        public static float ArrivalChance(int misses) => ChanceOverride ??
            Mathf.Min(1f, ArriveChance + MissStep * Mathf.Max(0, misses));

        /// Der zuletzt gewürfelte Zähler der Umgebung gilt.
        public static int Misses(Fireplace fire)
        {
            // Without a valid network view there is no counter, and 0 is returned.
            var view = fire ? fire.m_nview : null;
            if (!view || !view.IsValid())
            {
                return 0;
            }
            var day = view.GetZDO().GetInt(DayKey, 0);
            var misses = view.GetZDO().GetInt(MissKey, 0);
            // The counter of whichever fire in the area rolled most recently wins, this one
            // included, so misses add up across the hearths of a camp; on a tie this fire's own
            // counter stays. Example: this fire last marked 5 with 1 miss, a neighbour marked 7
            // with 3 misses, so 3 is returned and the next chance is 0.3 + 3·0.2 = 0.9.
            foreach (var other in Neighbours(fire))
            {
                var zdo = other.m_nview.GetZDO();
                if (zdo.GetInt(DayKey, 0) > day)
                {
                    day = zdo.GetInt(DayKey, 0);
                    misses = zdo.GetInt(MissKey, 0);
                }
            }
            return Mathf.Max(0, misses);
        }

        public static int LastOutcome(Fireplace fire)
        {
            // The fire's own recorded outcome, LastLost or LastCame, or 0 without a valid view.
            if (!fire || !fire.m_nview || !fire.m_nview.IsValid())
            {
                return 0;
            }
            return fire.m_nview.GetZDO().GetInt(LastKey, 0);
        }

        public static void ForgetDay(Fireplace fire)
        {
            // Clears only the day mark, not misses or outcome, so this fire and its neighbours may
            // roll again the same evening; only the owner writes.
            if (fire && fire.m_nview && fire.m_nview.IsValid() && fire.m_nview.IsOwner())
            {
                fire.m_nview.GetZDO().Set(DayKey, 0);
            }
        }

        /// Sitzplatz mit Bodenberührung, über Wasser, frei und mit freier Sicht aufs Feuer.
        public static bool FindSeat(Vector3 fire, out Vector3 seat, out Quaternion facing)
        {
            // The masks are built here the same way as in EnsureMasks.
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }
            // A random start angle spreads seats around the fire. Radii are tried in the order
            // 2.4, 3 and 1.9 m, each in twelve directions 30° apart, which covers the full circle.
            var start = UnityEngine.Random.Range(0f, 360f);
            var water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (var radius in SeatRadii)
            {
                for (var i = 0; i < CoinsPerTier; i++)
                {
                    var toward = Quaternion.Euler(0f, start + i * 30f, 0f) * Vector3.forward;
                    // Probes from 1.5 m above the fire's height down 4 m; the next test keeps only
                    // ground within 1 m of the fire's height.
                    if (!Physics.Raycast(fire + toward * radius + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, groundMask))
                    {
                        continue;
                    }
                    var ground = hit.point;
                    // Rejects ground below water level + 0.1, the fire itself, a spot where a 0.3
                    // m capsule from 0.5 to 1.2 m height touches an obstacle, a spot without line
                    // of sight to the fire at 0.8 m height, and a spot within 0.9 m of a player.
                    if (Mathf.Abs(ground.y - fire.y) > 1f || ground.y < water + 0.1f
                        || hit.collider.GetComponentInParent<Fireplace>()
                        || Physics.CheckCapsule(ground + Vector3.up * 0.5f, ground + Vector3.up * 1.2f, ArriveChance, blockMask)
                        || Physics.Linecast(fire + Vector3.up * 0.8f, ground + Vector3.up * 0.8f, blockMask)
                        || Player.IsPlayerInRange(ground, 0.9f))
                    {
                        continue;
                    }
                    seat = ground;
                    // The guest faces back toward the fire.
                    facing = Quaternion.LookRotation(-toward);
                    return true;
                }
            }
            seat = Vector3.zero;
            facing = Quaternion.identity;
            return false;
        }

        /// Der abendliche Wurf am eigenen Feuer: Wunsch wählen, würfeln, Gast hinsetzen und das Ergebnis festhalten.
        public static GuestVisitor TryArrive(Fireplace fire)
        {
            // Quick guards first; ArrivalBlock repeats some of them and also supplies the seat and
            // facing.
            if (!Ready || !fire || !ZNet.instance || !EnvMan.instance || !IsEvening(Now) || !Enabled)
            {
                return null;
            }
            var view = fire.m_nview;
            if (!view || !view.IsValid() || !view.IsOwner() || ArrivalBlock(fire, out var seat, out var facing) != null)
            {
                return null;
            }
            // The wish is chosen for the biome tier at the fire, with the stock around it.
            var tier = Loot.TierOfBiome(Heightmap.FindBiome(fire.transform.position));
            var wish = NoWishOverride ? null : PickWish(Player.m_localPlayer, tier, Rng, fire.transform.position);
            if (!wish.HasValue)
            {
                // Logged once per session; later evenings without a wish return quietly and leave
                // the day unmarked.
                if (Reported.Add("kein Wunsch"))
                {
                    Jotunn.Logger.LogWarning(string.Format("Skalde: Feuer {0}: kein Gericht für die Stufe {1}, dessen Zutaten der Charakter schon ", Where(fire), tier)
                        + "gefunden hat – es wird nicht gewürfelt");
                }
                return null;
            }
            var zdo = view.GetZDO();
            var day = DayOf(Now);
            var misses = Misses(fire);
            var chance = ArrivalChance(misses);
            // The day is marked before the roll, so a failed roll uses up the evening for this
            // fire and, through MarkedNeighbour, for its area.
            zdo.Set(DayKey, day + 1);
            // Fails with probability 1 − chance; a miss stores the area counter plus one on this
            // fire, which becomes the newest roll in the area.
            if (Rng.NextDouble() >= chance)
            {
                zdo.Set(MissKey, misses + 1);
                zdo.Set(LastKey, LastLost);
                Jotunn.Logger.LogInfo(string.Format("Skalde: Tag {0}, Feuer {1}: gewürfelt ({2:P0}) – heute kein Gast", day, Where(fire), chance));
                return null;
            }
            // The dvergr is rolled first; the herbalist only when no dvergr came up.
            var dvergr = Rng.NextDouble() < (DvergrOverride ?? DvergrChance);
            var herbalist = !dvergr && Rng.NextDouble() < (HerbalistOverride ?? HerbalistChance);
            // A herbalist gets the biome tier instead of the dish's tier; walk is requested so
            // Summon tries an approach path first.
            var guest = Summon(seat, facing, wish.Value.Def.Id, herbalist ? tier : wish.Value.Tier, -1, true, dvergr, herbalist);
            if (!guest)
            {
                // If the guest cannot be placed, the day mark is cleared so the area may roll
                // again; the miss counter is left as it was.
                ForgetDay(fire);
                if (Reported.Add("kein Gast"))
                {
                    Jotunn.Logger.LogWarning(string.Format("Skalde: Feuer {0}: gewürfelt ({1:P0}), aber der Gast ließ sich nicht hinsetzen", Where(fire), chance));
                }
                return null;
            }
            // A guest resets the counter, so the area's next chance starts again at 0.3 while this
            // fire holds the newest roll.
            zdo.Set(MissKey, 0);
            zdo.Set(LastKey, LastCame);
            Jotunn.Logger.LogInfo(string.Format("Skalde: Tag {0}, Feuer {1}: gewürfelt ({2:P0}) – {3} sitzt am Feuer, ", day, Where(fire), chance, guest.DisplayName)
                + (guest.Herbalist ? string.Format("kauft Kräuter ({0} Münzen)", guest.Purse) : "wünscht " + wish.Value.Def.Id));
            return guest;
        }

        /// Setzt einen Gast ans Feuer – zu Fuß von außen, wenn ein Weg frei ist, sonst im Odin-Rauch.
        public static GuestVisitor Summon(Vector3 seat, Quaternion facing, string wish, LootTier tier, int look = -1,
            bool walk = false, bool dvergr = false, bool herbalist = false)
        {
            // Kinds whose prefab was not built fall back: a dvergr becomes a skald, and the
            // herbalist only stands when no dvergr remains requested.
            dvergr &= DvergrReady;
            herbalist &= HerbalistReady && !dvergr;
            var id = dvergr ? DvergrPrefabId : herbalist ? "KM_HerbalistGuest" : PrefabId;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(id) : null;
            // A missing prefab or an empty wish aborts before anything is spawned.
            if (!prefab || string.IsNullOrEmpty(wish))
            {
                return null;
            }
            // Number of looks for the chosen kind, used to pick or wrap the look index.
            var looks = dvergr ? DvergrLooks.Length : herbalist ? HerbTrade.Looks.Length : Looks.Length;
            var doors = new List<Door>();
            var from = seat;
            // Walking is only tried when asked; without a clear approach, from stays at the seat
            // and the guest appears there in smoke.
            var walking = walk && FindApproach(seat, out from, doors);
            var instance = walking
                ? UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(Flat(seat - from)))
                : UnityEngine.Object.Instantiate(prefab, seat, facing);
            var guest = instance.GetComponent<GuestVisitor>();
            // An explicit look wraps around the count, so look 7 with six looks gives 1, while −1
            // picks at random. If Setup fails the instance is destroyed again.
            if (!guest || !guest.Setup(wish, tier, look < 0 ? Rng.Next(looks) : look % looks, LeaveTime(Now)))
            {
                Jotunn.Logger.LogWarning("Skalde: Gast ohne Netz-Objekt, wieder entfernt");
                UnityEngine.Object.Destroy(instance);
                return null;
            }
            if (walking)
            {
                // Approach gets the doors found along the path so the guest can open them on the
                // way.
                guest.Approach(from, seat, facing, doors);
            }
            else
            {
                Puff?.Create(seat, facing, null, 1f, -1, default);
            }
            return guest;
        }

        /// <summary>
        /// Horizontal unit direction; a nearly vertical or zero vector falls back to world forward.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        public static float GroundAt(Vector3 point)
        {
            // Ray from 2 m above down 6 m against ground layers, finding surfaces from 2 m above
            // to 4 m below the point; otherwise the zone's ground height, else the point's own
            // height.
            EnsureMasks();
            if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var hit, 6f, groundMask))
            {
                return hit.point.y;
            }
            return ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        }

        /// Von außen herangefunden: erst der weite, dann die engeren Bögen.
        public static bool FindApproach(Vector3 seat, out Vector3 from, List<Door> doors)
        {
            // Tries radii 24, 18 and 12 m in that order, sixteen directions 22.5° apart from a
            // random start; the first clear way wins and its doors replace the caller's list. On
            // failure from is the seat and the door list is left untouched.
            EnsureMasks();
            var water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            var start = UnityEngine.Random.Range(0f, 360f);
            var passed = new List<Door>();
            foreach (var radius in ApproachRadii)
            {
                for (var i = 0; i < 16; i++)
                {
                    var toward = Quaternion.Euler(0f, start + i * 22.5f, 0f) * Vector3.forward;
                    // The scratch list is emptied per candidate so doors from a rejected path do
                    // not carry over.
                    passed.Clear();
                    if (ClearWay(seat + toward * radius, seat, water, passed, out var begin))
                    {
                        from = begin;
                        doors.Clear();
                        doors.AddRange(passed);
                        return true;
                    }
                }
            }
            from = seat;
            return false;
        }

        /// Von `from` bis zur Sitzfläche: in 0,5-m-Schritten über Wasser, ohne zu hohe Stufen, und ohne Hindernis –
        /// Türen ohne Schlüssel, die der Gast aufstoßen kann, nimmt es mit.
        private static bool ClearWay(Vector3 from, Vector3 seat, float water, List<Door> doors, out Vector3 begin)
        {
            // The start height is probed at seat level + 4 m, so GroundAt's ray covers 6 m above
            // the seat down to seat level, with the zone ground height as fallback; a start below
            // water + 0.2 fails.
            begin = from;
            begin.y = GroundAt(new Vector3(from.x, seat.y + 4f, from.z));
            if (begin.y < water + 0.2f)
            {
                return false;
            }
            var direction = Flat(seat - begin);
            // Samples at most 0.5 m apart: a start 24 m away gives 48 samples, the last one the
            // seat itself.
            var steps = Mathf.CeilToInt(new Vector3(seat.x - begin.x, 0f, seat.z - begin.z).magnitude / ApproachStep);
            var last = begin;
            for (var i = 1; i <= steps; i++)
            {
                var point = Vector3.Lerp(begin, seat, (float)i / steps);
                point.y = GroundAt(point);
                // Each sample must lie above water + 0.2 and within 0.6 m in height of the
                // previous one.
                if (point.y < water + 0.2f || Mathf.Abs(point.y - last.y) > ApproachClimb)
                {
                    return false;
                }
                // Obstacles are probed at 0.6 m and 1.5 m above the previous sample, over the
                // horizontal distance to the next one plus 0.01 m.
                foreach (var height in new[] { ApproachClimb, 1.5f })
                {
                    foreach (var hit in Physics.RaycastAll(last + Vector3.up * height, direction,
                        Vector3.Distance(Flat2(last), Flat2(point)) + 0.01f, blockMask))
                    {
                        // Fireplace colliders within 4 m of the seat are ignored, since the path
                        // ends at the fire.
                        if (hit.collider.GetComponentInParent<Fireplace>() && Vector3.Distance(Flat2(hit.point), Flat2(seat)) < 4f)
                        {
                            continue;
                        }
                        var door = hit.collider.GetComponentInParent<Door>();
                        // Any obstacle that is not a door, a door needing a key or a door that
                        // cannot be closed ends the path; other doors are collected once each.
                        if (!door || door.m_keyItem || door.m_canNotBeClosed)
                        {
                            return false;
                        }
                        if (!doors.Contains(door))
                        {
                            doors.Add(door);
                        }
                    }
                }
                last = point;
            }
            return true;
        }

        /// <summary>
        /// Drops the height so distances are measured horizontally.
        /// </summary>
        private static Vector3 Flat2(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Same masks as FindSeat builds, for callers that reach the physics probes first.
        /// </summary>
        private static void EnsureMasks()
        {
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }
        }

        public static GuestReward RollKind(System.Random rng, bool scrollPossible)
        {
            // The scroll chance is only rolled when a scroll is possible, so without one the split
            // is 40 % song and 60 % gift.
            if (scrollPossible && rng.NextDouble() < ScrollChance)
            {
                return GuestReward.Scroll;
            }
            return rng.NextDouble() < SongChance ? GuestReward.Song : GuestReward.Gift;
        }

        /// Eine Schriftrolle der Stufe, die der Spieler weder trägt noch kennt – gewichtet nach dem Pool.
        public static string PickScroll(Player player, LootTier tier, System.Random rng)
        {
            // No scroll without a player, with secret recipes off, or before ObjectDB exists.
            if (!player || !SecretRecipes.Enabled || !ObjectDB.instance)
            {
                return null;
            }
            // Scrolls already in the bag are excluded by drop-prefab name.
            var carried = new HashSet<string>(player.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab).Select(i => i.m_dropPrefab.name));
            var open = new List<(string, int)>();
            foreach (var entry in Biomes.Secrets.PoolFor(tier))
            {
                var scroll = Biomes.Secrets.Scrolls.FirstOrDefault(s => s.Id == entry.Item1);
                // A candidate must exist, not be carried, not be marked by its unique key, not be
                // known and have an item prefab.
                if (scroll != null && !carried.Contains(scroll.Id) && !player.HaveUniqueKey(scroll.UniqueKey)
                    && !SecretRecipes.Knows(player, scroll) && ObjectDB.instance.GetItemPrefab(scroll.Id))
                {
                    open.Add(entry);
                }
            }
            if (open.Count == 0)
            {
                return null;
            }
            // rng.Next(sum) gives 0..sum−1; with weights 3 and 1, draws 0–2 select the first
            // scroll and 3 the second.
            var pick = rng.Next(open.Sum(o => o.Item2));
            foreach (var (id, weight) in open)
            {
                pick -= weight;
                if (pick < 0)
                {
                    return id;
                }
            }
            return open[open.Count - 1].Item1;
        }

        /// <summary>
        /// Loot pool of the cache with the highest biome tier not above the given one; among equal
        /// tiers the last one in list order.
        /// </summary>
        private static LootPool Larder(LootTier tier)
            => LootTables.Caches.Where(c => Loot.TierOfBiome(c.Biome) <= tier)
                .OrderBy(c => Loot.TierOfBiome(c.Biome)).Last().Pool;

        /// Ein Met der nächsten Stufe, sonst der höchsten darunter.
        public static string NextMead(LootTier tier, System.Random rng)
        {
            // Starts one tier above the given one, at most 9, and walks down to 1; the first tier
            // with any eligible mead yields a uniform pick, and null means there is none at all.
            for (var wanted = Mathf.Min((int)tier + 1, 9); wanted >= 1; wanted--)
            {
                var meads = ContentLoader.Items.Where(def => def.Drink && def.FermentFrom != null && def.Buff != null
                    && !Loot.IsForbidden(def.Id) && Loot.TierOf(def.Id) == (LootTier)wanted
                    && ContentLoader.GetItem(def.Id) != null).ToList();
                if (meads.Count > 0)
                {
                    return meads[rng.Next(meads.Count)].Id;
                }
            }
            return null;
        }

        public static List<(string, int)> RollGift(LootTier tier, System.Random rng)
        {
            var gift = new List<(string, int)>();
            // One roll selects the band: below 0.4 coins, 0.4 to 0.5 an idol, from 0.75 a mead,
            // and everything else the larder.
            var roll = rng.NextDouble();
            if (roll < 0.4)
            {
                // Tier value 2 gives 10 + 24 = 34 coins, paid as 34 to 51, since 34·3/2 = 51 and
                // the upper bound is inclusive.
                var coins = CoinsBase + CoinsPerTier * (int)tier;
                gift.Add(("Coins", rng.Next(coins, coins * 3 / 2 + 1)));
                return gift;
            }
            if (roll < 0.4 + IdolChance)
            {
                gift.Add((Refining.IdolFor(tier, rng), 1));
                return gift;
            }
            // A mead roll with no mead to give falls through to the larder like the rolls from 0.5
            // to 0.75.
            if (roll >= 0.75)
            {
                var mead = NextMead(tier, rng);
                if (mead != null)
                {
                    // One or two bottles.
                    gift.Add((mead, rng.Next(1, 3)));
                    return gift;
                }
            }
            var entries = Larder(tier).Entries.ToList();
            // Up to two different larder entries, each chosen by weight and removed so it cannot
            // repeat; a pool with a single entry gives one.
            while (gift.Count < 2 && entries.Count > 0)
            {
                var pick = (float)rng.NextDouble() * entries.Sum(e => e.Weight);
                var chosen = entries.Count - 1;
                for (var i = 0; i < entries.Count; i++)
                {
                    pick -= entries[i].Weight;
                    if (pick < 0f)
                    {
                        chosen = i;
                        break;
                    }
                }
                gift.Add((entries[chosen].Item, rng.Next(entries[chosen].Min, entries[chosen].Max + 1)));
                entries.RemoveAt(chosen);
            }
            return gift;
        }

        /// Ins Inventar, und wenn es voll ist, vor die Füße.
        private static void Give(Player player, string item, int amount)
        {
            // Unknown items and non-positive amounts are ignored.
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (!prefab || amount <= 0)
            {
                return;
            }
            // AddItem returning null means nothing went in; the whole amount is then dropped 1 m
            // ahead of and 1 m above the player.
            var added = player.GetInventory().AddItem(item, amount, 1, 0, 0L, string.Empty, false, false);
            if (added != null)
            {
                player.ShowPickupMessage(added, amount);
                return;
            }
            UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity)
                .GetComponent<ItemDrop>()?.SetStack(amount);
        }

        public static (GuestReward, string) Reward(Player player, LootTier tier, System.Random rng, GuestVisitor singer)
        {
            // The scroll is picked first so RollKind knows whether one is possible; this draw
            // happens even when the result is a song or gift.
            var scroll = PickScroll(player, tier, rng);
            var kind = RewardOverride ?? RollKind(rng, scroll != null);
            // A forced Scroll without an available scroll falls through to a gift below.
            if (kind == GuestReward.Scroll && scroll != null)
            {
                Give(player, scroll, 1);
                return (GuestReward.Scroll, scroll);
            }
            if (kind == GuestReward.Song)
            {
                var song = rng.Next(Songs.Length);
                // With a singer the guest performs the song; without one the buff is applied
                // directly.
                if (singer)
                {
                    singer.Sing(song);
                }
                else
                {
                    ApplySong(player, song);
                }
                return (GuestReward.Song, Songs[song]);
            }
            var gift = RollGift(tier, rng);
            foreach (var (item, amount) in gift)
            {
                Give(player, item, amount);
            }
            // The detail reads like "2× ItemId, 1× ItemId".
            return (GuestReward.Gift, string.Join(", ", gift.Select(g => string.Format("{0}× {1}", g.Item2, g.Item1))));
        }

        /// Immer nur ein Lied zugleich: die anderen Lieder fallen weg.
        public static void ApplySong(Player player, int song)
        {
            // Out-of-range indexes and unknown status effects do nothing.
            if (!player || song < 0 || song >= Songs.Length)
            {
                return;
            }
            var effect = ContentLoader.GetStatusEffect(Songs[song]);
            if (!effect)
            {
                return;
            }
            var seman = player.GetSEMan();
            // Other songs are removed first, so at most one buff from Songs stays on the player.
            foreach (var other in Songs)
            {
                if (other != Songs[song] && seman.HaveStatusEffect(other.GetStableHashCode()))
                {
                    seman.RemoveStatusEffect(other.GetStableHashCode(), true);
                }
            }
            // The reset flag renews the time of the same song if it is already active.
            seman.AddStatusEffect(effect, true, 0, 0f);
            if (Localization.instance != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$km_guest_song", Localization.instance.Localize(effect.m_name)));
            }
        }

        public static void Serve(Player player, GuestVisitor guest, int seed)
        {
            var wish = guest.Wish;
            // The wished item is found by drop-prefab name in the player's bag only.
            var dish = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == wish);
            if (dish == null)
            {
                // If the dish is no longer carried, only a message appears and no reward is given.
                player.Message(MessageHud.MessageType.Center, "$km_guest_gone");
                return;
            }
            // Exactly one dish is removed.
            player.GetInventory().RemoveItem(dish, 1);
            player.ShowRemovedMessage(dish, 1);
            // All reward draws come from a generator seeded by the caller, so the same seed yields
            // the same reward and the same thanks draw.
            var rng = new System.Random(seed);
            if (guest.Dvergr)
            {
                // The dvergr skips Reward: always one or two gifts plus an idol.
                guest.Thank(GuestReward.Gift, rng.Next(1000), DvergrGift(player, guest.Tier, rng));
                return;
            }
            var (kind, detail) = Reward(player, guest.Tier, rng, guest);
            // Only songs pass their name on as detail; scrolls and gifts pass an empty string.
            guest.Thank(kind, rng.Next(1000), kind == GuestReward.Song ? detail : string.Empty);
        }

        /// <summary>
        /// Prefab names that IsHearth accepts.
        /// </summary>
        public static readonly string[] Hearths = { "fire_pit", "fire_pit_iron", "hearth", "bonfire" };
        /// <summary>
        /// Tried in this order by FindSeat.
        /// </summary>
        private static readonly float[] SeatRadii = { 2.4f, 3f, 1.9f };
        /// <summary>
        /// Farthest first, so a guest starts his walk as far out as a clear path allows.
        /// </summary>
        private static readonly float[] ApproachRadii = { 24f, 18f, 12f };

        /// <summary>
        /// Status-effect ids; each index matches the buff built at the same position in Set, and
        /// ApplySong and Reward select songs by index.
        /// </summary>
        public static readonly string[] Songs =
        {
            "KM_SE_SongHearth", "KM_SE_SongRowing", "KM_SE_SongRoad", "KM_SE_SongHunt", "KM_SE_SongKitchen", "KM_SE_SongLullaby"
        };

        /// <summary>
        /// Registers the six song buffs in the order of Songs; each callback sets the modifiers its
        /// description names, such as 1.1 for +10 % regeneration or −0.15 for 15 % less running
        /// stamina.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Wandering skald",
            Buffs = new[]
            {
                Biomes.Make.Buff(Songs[0], "Eldkväde", "The lay of the hearth fire, sung low. +10 % health regeneration.",
                    20f, "KM_Scroll_Saehrimnir", null, se => { se.m_healthRegenMultiplier = 1.1f; }),
                Biomes.Make.Buff(Songs[1], "Roddarvisa", "A rowing song – your arms remember the beat. +10 % stamina regeneration.",
                    15f, "KM_Scroll_Sleipnir", null, se => { se.m_staminaRegenMultiplier = 1.1f; }),
                Biomes.Make.Buff(Songs[2], "Vandringsvisa", "A walking song for long roads. Running costs 15 % less stamina.",
                    20f, "KM_Scroll_Volva", null, se => { se.m_runStaminaDrainModifier = -0.15f; }),
                Biomes.Make.Buff(Songs[3], "Jaktvisa", "The hunter's verse, sung under the breath. Bows +10, Sneak +10.",
                    15f, "KM_Scroll_Skadi", null, se =>
                    {
                        // Two skill bonuses through the status effect's first and second skill
                        // slots.
                        se.m_skillLevel = Skills.SkillType.Bows;
                        se.m_skillLevelModifier = 10f;
                        se.m_skillLevel2 = Skills.SkillType.Sneak;
                        se.m_skillLevelModifier2 = 10f;
                    }),
                Biomes.Make.Buff(Songs[4], "Kokvisa", "A kitchen ditty with far too many verses. Cooking +10, Farming +10.",
                    20f, "KM_Scroll_Loki", null, se =>
                    {
                        se.m_skillLevel = Skills.SkillType.Cooking;
                        se.m_skillLevelModifier = 10f;
                        se.m_skillLevel2 = Skills.SkillType.Farming;
                        se.m_skillLevelModifier2 = 10f;
                    }),
                Lullaby()
            }
        };

        /// <summary>
        /// Skald appearances; Summon picks an index into this array and NameToken maps it to the
        /// translated name.
        /// </summary>
        public static readonly Look[] Looks =
        {
            new Look
            {
                Name = "Bragi the wanderer", Hair = "Hair5", Beard = "Beard5", HairColor = new Vector3(0.82f, 0.8f, 0.76f),
                Cape = "CapeTrollHide", Chest = "ArmorTunic1", Legs = "ArmorLeatherLegs", Hand = "Tankard"
            },
            new Look
            {
                Name = "Egil Half-a-verse", Hair = "Hair7", Beard = "Beard2", HairColor = new Vector3(0.78f, 0.38f, 0.16f),
                Cape = "CapeDeerHide", Chest = "ArmorLeatherChest", Legs = "ArmorLeatherLegs"
            },
            new Look
            {
                Name = "Jorunn Skald-maiden", Model = 1, Hair = "Hair1", HairColor = new Vector3(0.95f, 0.8f, 0.45f),
                Cape = "CapeLinen", Chest = "ArmorDress3", Hand = "Tankard"
            },
            new Look
            {
                Name = "Starkad the hoarse", Hair = "Hair10", Beard = "Beard10", HairColor = new Vector3(0.3f, 0.24f, 0.18f),
                Helmet = "HelmetHat5", Cape = "CapeDeerHide", Chest = "ArmorRagsChest", Legs = "ArmorRagsLegs", Hand = "Tankard"
            },
            new Look
            {
                Name = "Gunnlaug Worm-tongue", Hair = "Hair12", Beard = "Beard7", HairColor = new Vector3(0.9f, 0.72f, 0.4f),
                Helmet = "HelmetHat3", Cape = "CapeLinen", Chest = "ArmorTunic5", Legs = "ArmorLeatherLegs"
            },
            new Look
            {
                Name = "Thorhild Nine-songs", Model = 1, Hair = "Hair3", HairColor = new Vector3(0.6f, 0.25f, 0.14f),
                Helmet = "HelmetTrollLeather", Cape = "CapeDeerHide", Chest = "ArmorTunic7", Legs = "ArmorLeatherLegs"
            }
        };

        /// <summary>
        /// Dialog pools by name, each string registered under LineToken(pool, index); $1, $2 and $3
        /// are placeholders filled when a line is localized with arguments, and the dvergr_ and
        /// herb_ pools belong to the other guest kinds.
        /// </summary>
        public static readonly Dictionary<string, string[]> Lines = new Dictionary<string, string[]>
        {
            ["arrive"] = new[]
            {
                "Hail the hearth! May an old skald warm his bones by your fire?",
                "I followed the smoke. Smoke means supper, and supper means friends.",
                "Peace on this house. I carry no axe – only verses, and those rarely kill.",
                "A fire and a roof! Odin himself has slept under worse.",
                "Don't get up. I have walked from the last fjord and I sit down quickly."
            },
            ["wish"] = new[]
            {
                "I have dreamt of $1 since the last full moon. Set one before me and you shall not regret it.",
                "One wish, friend: $1. My belly has composed three stanzas about it already.",
                "If there were $1 in this hall, I would praise your kitchen in every mead hall from here to Uppsala.",
                "A skald sings poorly on an empty stomach. Bring me $1 and we shall see what I remember."
            },
            ["again"] = new[]
            {
                "$1. I said it slowly the first time, too. $2, at the $3 – any cook can do it.",
                "Still $1. A skald's wishes rhyme, but they do not change. You need $2 and the $3.",
                "My heart is set on $1. So, sadly, is my stomach. $2, at the $3 – I could almost cook it myself."
            },
            ["wrong"] = new[]
            {
                "Kind of you – but that is not $1. Keep it, you look hungry.",
                "A fine thing, no doubt. It is not $1.",
                "Close. Not very close, but I admire the nerve. I asked for $1."
            },
            ["full"] = new[]
            {
                "One supper is plenty. I am a skald, not a troll.",
                "Not another bite. Verses come out badly when the belt is tight."
            },
            ["gift"] = new[]
            {
                "Ahh. Just as it should be. Take this – it only weighs down my pack.",
                "That was worth the walk. Here, something from the road.",
                "I shall remember this hall. Hold out your hands – no, both of them."
            },
            ["scroll"] = new[]
            {
                "By Bragi's beard, that was good. A secret for a supper – read this when no one is looking.",
                "A meal like that deserves a secret. This scroll has travelled further than I have."
            },
            ["song"] = new[]
            {
                "That loosened my tongue! Sit down, all of you – this one is called $1.",
                "Now I remember the words. Listen: $1.",
                "A full belly sings best. For this hall: $1."
            },
            ["leave"] = new[]
            {
                "Morning already, and no $1. I shall put it in a verse – a short one.",
                "The sun is up and my belly is not full. Such is the road. Farewell.",
                "No matter. The saga of the hungry skald has many chapters."
            },
            ["dvergr_arrive"] = new[]
            {
                "Hah! A fire, a roof, and nobody shooting at me. Dvergr luck, finally.",
                "Greetings, surface-dweller! I followed my nose up out of the mist. My nose is very rarely wrong.",
                "Do not mind me, I only came up for air. Proper air. Down there it is mostly fog and bad decisions."
            },
            ["dvergr_wish"] = new[]
            {
                "$1! I smelled $1 three valleys away. Bring me $1 and I will empty my pockets for you.",
                "You know what we do not have under the mist? $1. One plate, friend, and you shall see dvergr gratitude.",
                "My cousin swore by $1. My cousin also swore at seekers, but he was right about the $1."
            },
            ["dvergr_idle"] = new[]
            {
                "Did you know the mist is not weather? It is breath. Whose breath – we stopped asking.",
                "Seekers taste like crab. Angry crab. With opinions.",
                "We built the black marble halls, you know. Then the Queen moved in. Uninvited. Very rude.",
                "Gjall? Flying bag of bile. Do not stand under it. Do not stand near it. Do not stand.",
                "In the mist you find your way by smell. Everything smells of wet stone, so we get lost a lot.",
                "My cousin tried to tame a tick once. He has fewer ears now. Still the same number of cousins.",
                "The lanterns we carry are not for seeing. They are to show the mist who is boss.",
                "Yggdrasil's roots come up down there, blue and humming. Put your ear on one and you hear the world thinking.",
                "Giant bones everywhere in the mist. Jotuns were very bad at dying quietly.",
                "Never trade with a dvergr after dark. We count better in the dark.",
                "A hare in the mist has scales. A fish in the mist has opinions. A dvergr in the mist has a headache.",
                "We drain sap from the great roots with our extractors. The roots do not like it. We pretend not to hear.",
                "Food up here tastes of sun. Down there everything tastes a little of fog.",
                "My beard is two hundred winters old. I am only one hundred and eighty. Long story. Involves a goat.",
                "The skalds sing about Odin. We sing about tunnels. Fewer rhymes, much better echo.",
                "Ever seen a seeker soldier? Like a seeker, but it went to the gym. For a hundred years.",
                "We dvergr do not get lost. We are merely exploring in a direction nobody expected.",
                "If you ever go down there: bring a lantern, bring a friend, bring a friend with a lantern."
            },
            ["dvergr_again"] = new[]
            {
                "Still $1, friend. A dvergr's appetite is like a dvergr's grudge: it does not change. $2, at the $3 – off you go!",
                "$1. I said it before, I will say it again, I will say it in my sleep. $2 and the $3, that is the whole secret."
            },
            ["dvergr_wrong"] = new[]
            {
                "That? No, no. $1, I said. My stomach has a very specific map.",
                "Kind of you, but I asked for $1. A dvergr keeps his word and his menu."
            },
            ["dvergr_full"] = new[]
            {
                "Stuffed like a sap barrel. Thank you, thank you, no more.",
                "If I eat another bite I will have to be rolled back into the mist."
            },
            ["dvergr_leave"] = new[]
            {
                "The sun is up and the mist is calling. No $1 tonight – well, there will be other fires.",
                "Morning already? Then down I go, hungry but wiser. Next time: $1!"
            },
            ["dvergr_ouch"] = new[]
            {
                "Ow! Fine, fine, I know when I am not wanted. Usually.",
                "Hey! I came in peace and I leave in a hurry!"
            },
            ["dvergr_door"] = new[]
            {
                "A door! We have doors too, but ours are made of stone and grudges.",
                "Knock knock, dvergr coming through – mind the beard!"
            },
            ["herb_arrive"] = new[]
            {
                "Good evening! Mind if a herb-wife warms her feet? My basket is light tonight, and my purse is heavy.",
                "Ah, a fire and a full larder – I can smell it from the path. I buy what grows wild, friend.",
                "Peace on this hearth. I carry roots, leaves and a purse of silver. The purse is for you."
            },
            ["herb_wish"] = new[]
            {
                "Tonight I pay double for $1. Anything else that grows wild I buy too – show me your baskets!",
                "$1 – that is what the markets in the south cry for. Double price, friend. And every other wild herb as well."
            },
            ["herb_again"] = new[]
            {
                "Double for $1, the fair price for anything else that grows wild. I still have $2 coins.",
                "$2 coins left in my purse. For $1 I pay twice over – the rest, fair and square."
            },
            ["herb_wrong"] = new[]
            {
                "$1? Lovely, I am sure. But I only buy what grows wild.",
                "No, no – roots, leaves, berries, mushrooms. $1 stays with you."
            },
            ["herb_sold"] = new[]
            {
                "$1 – fresh and fragrant. Here are $2 coins.",
                "Into the basket with $1! $2 coins, counted twice.",
                "A fine bundle: $1. That makes $2 coins for you."
            },
            ["herb_extra"] = new[]
            {
                "And something from my basket: $1.",
                "Here – $1 from my basket, for a good customer.",
                "Take $1 as well. Plant it, use it, you will see."
            },
            ["herb_broke"] = new[]
            {
                "Ah – that is more than I can pay. I have only $1 coins left.",
                "My purse is not that deep tonight: $1 coins, no more."
            },
            ["herb_full"] = new[]
            {
                "Not a coin left, friend – keep the rest for next time.",
                "My basket is full and my purse is empty. Another evening!"
            },
            ["herb_gift"] = new[]
            {
                "That was my last coin – and my basket is fuller than ever. Thank you, friend!",
                "Empty purse, heavy basket: the best kind of evening. Farewell!"
            },
            ["herb_leave"] = new[]
            {
                "Morning already. I must be at the market before the herbs wilt. Farewell!",
                "The sun is up and the dew is on the leaves – the best time to pick. Off I go."
            },
            ["herb_ouch"] = new[]
            {
                "Ow! I came to buy, not to be thrashed!",
                "Keep your herbs, then!"
            },
            ["herb_door"] = new[]
            {
                "A door! I'll let myself in – mind my basket."
            },
            ["herb_idle"] = new[]
            {
                "Wild leek in spring, nettles in summer, juniper all year long. The forest is a larder, if you know where to look.",
                "Yarrow on a cut, chamomile for the sleepless, meadowsweet for an aching head. And sorrel for the soup.",
                "Never pick the last plant of a patch. Leave it, and it thanks you next year.",
                "My grandmother could smell a chanterelle from three hills away. I can only manage two.",
                "Burdock root, roasted in the clay oven – sweet as a nut. Who knew?",
                "Hops for the beer, juniper for the meat, and dill for everything else.",
                "The trolls trample the best meadows. I pick around their footprints.",
                "They say a skald comes by these fires too. He never pays for anything."
            },
            ["door"] = new[]
            {
                "Hello, house! I'll let myself in.",
                "Knock, knock – the skald is here, and the skald is hungry.",
                "A door! How civilised. Don't get up, I know the way."
            },
            ["ouch"] = new[]
            {
                "Ow! The critics here are harsh.",
                "A simple 'no' would have done!"
            },
            ["idle"] = new[]
            {
                "Did I tell you about the troll who collected spoons? No? Good.",
                "A nice fire. I have seen bigger, but those were mostly halls.",
                "Hugin and I do not speak. Artistic differences.",
                "I once rhymed 'Yggdrasil' on purpose. They still talk about it.",
                "Haldor owes me for a drinking song. Do not mention it to him.",
                "Hmm-hmm ... $1 ... hmm."
            }
        };

        /// <summary>
        /// ZDO keys on each fire: day mark (day + 1), miss counter and last outcome.
        /// </summary>
        private static readonly int DayKey = "KM_guestDay".GetStableHashCode();
        private static readonly int MissKey = "KM_guestMiss".GetStableHashCode();
        private static readonly int LastKey = "KM_guestLast".GetStableHashCode();
        /// <summary>
        /// Shared generator for arrival rolls, guest kind and look; rewards use the seeded one in
        /// Serve.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Keys already logged by Report and by TryArrive's warnings.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        public static bool AutoArrive = true;

        /// <summary>
        /// Dvergr appearances, indexed the same way as Looks through DvergrNameToken.
        /// </summary>
        public static readonly DvergrLook[] DvergrLooks =
        {
            new DvergrLook { Name = "Grimbold Root-tapper", Hair = "DvergerHairMale", Suit = "DvergerSuitArbalest" },
            new DvergrLook { Name = "Ketill Mistwalker", Hair = "DvergerHairMale_Redbeard", Suit = "DvergerSuitIce" },
            new DvergrLook { Name = "Brokka Lantern-bearer", Hair = "DvergerHairFemale", Suit = "DvergerSuitFire" },
            new DvergrLook { Name = "Durni Sap-sniffer", Hair = "DvergerHairMale", Suit = "DvergerSuitSupport" },
            new DvergrLook { Name = "Hildra Black-marble", Hair = "DvergerHairFemale_Redhair", Suit = "DvergerSuitArbalest" },
            new DvergrLook { Name = "Fjalar Gearwright", Hair = "DvergerHairMale_Redbeard", Suit = "DvergerSuitFire" }
        };

        /// <summary>
        /// Item id, minimum and maximum amount (both inclusive), and the English line registered
        /// under DvergrGiftToken.
        /// </summary>
        internal static readonly (string, int, int, string)[] DvergrGifts =
        {
            ("HareMeat", 1, 2, "Here – caught this hare on the way! Fat little thing, they hop around the mist like they own it."),
            ("ScaleHide", 1, 1, "A hare's hide from the mist country. Scaly, yes. Hares down there are... different."),
            ("MushroomJotunPuffs", 2, 3, "Jotun puffs! They grow on the bones of dead giants. Do not ask how I know which bones."),
            ("MushroomMagecap", 1, 2, "Magecaps, from under the mist. Eat one and your fingers tingle. Two, and your toes join in."),
            ("RoyalJelly", 1, 1, "Royal jelly! I took it from a seeker hive. Well – borrowed. Forever."),
            ("YggdrasilWood", 2, 3, "Yggdrasil wood, from the roots of the world-tree. It still hums a little. Good for bows, they say."),
            ("BlackMarble", 1, 2, "Black marble, from our old halls. We built them before the mist came. Mostly before."),
            ("Sap", 1, 2, "Sap from the great roots. Sticky. Very sticky. Do not lick it. I licked it.")
        };

        /// <summary>
        /// Minimum tiers for stations and ingredients that KitchenTier starts from before looking
        /// at their own needs.
        /// </summary>
        private static readonly Dictionary<string, LootTier> KitchenFloors = new Dictionary<string, LootTier>
        {
            ["piece_cauldron"] = LootTier.BlackForest,
            ["KM_piece_HunterCauldron"] = LootTier.BlackForest,
            ["KM_piece_HarvestCauldron"] = LootTier.BlackForest,
            ["piece_MeadCauldron"] = LootTier.BlackForest,
            ["KM_piece_Smokehouse"] = LootTier.BlackForest,
            ["Acorn"] = LootTier.BlackForest,
            ["piece_preptable"] = LootTier.Swamp,
            ["piece_cookingstation_iron"] = LootTier.Swamp,
            ["piece_oven"] = LootTier.Plains
        };

        /// <summary>
        /// Memo for KitchenTier, kept for the whole session.
        /// </summary>
        private static readonly Dictionary<string, LootTier> KitchenTiers = new Dictionary<string, LootTier>();

        /// <summary>
        /// One skald appearance; Name feeds the translation table, the other fields name appearance
        /// and equipment.
        /// </summary>
        internal sealed class Look
        {
            public string Name;
            public int Model;
            public string Hair;
            public string Beard;
            public Vector3 HairColor;
            public string Helmet;
            public string Chest;
            public string Legs;
            public string Cape;
            public string Hand;
        }

        /// <summary>
        /// One dvergr appearance with its name and the hair and suit it wears.
        /// </summary>
        internal sealed class DvergrLook
        {
            public string Name;
            public string Hair;
            public string Suit;
        }

        /// <summary>
        /// One way to make an item: the station prefab, the inputs as (id, count), whether any
        /// single input suffices, and how many items one batch yields.
        /// </summary>
        private sealed class Making
        {
            public string Station;
            public (string, int)[] Inputs;
            public bool AnyOne;
            public int Yield = 1;
        }
    }
}
