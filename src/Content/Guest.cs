/*
 * Runs evening visits by a guest at player-built fires. It builds three guest prefabs (skald,
 * herbalist, dvergr) by cloning the Player and Dverger templates and stripping what must not act
 * on its own. It then decides whether a fire may receive a guest, rolls the arrival and seats the
 * guest, either after a walk or in a puff of smoke. Init and Register must run first, because
 * TryArrive and Summon do nothing until the Ready flags are set. Each fire's ZDO holds a day mark,
 * a miss count and the last outcome, and fires within AreaRange read each other's records. A
 * served dish becomes a scroll, a song buff or gifts, drawn from the data tables at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// The wandering skald. Every evening a burning hearth built by a player rolls
    /// <see cref="ArriveChance"/>, and if it lands, a guest sits down beside it and
    /// asks for one dish whose ingredients the player has already found.
    /// </summary>
    internal static class Guest
    {
        /// <summary>
        /// Name of the cloned skald prefab. Build creates it, RegisterLate registers it with the
        /// scene, and Summon looks it up again by this name when no dvergr or herbalist is chosen.
        /// </summary>
        public const string PrefabId = "KM_Skald";

        /// <summary>The roll, once per day per fire.</summary>
        public const float ArriveChance = 0.30f;
        /// <summary>Added to the chance for each evening without a guest.</summary>
        public const float MissStep = 0.20f;

        /// <summary>Evening as a fraction of the day.</summary>
        public const float EveningFrom = 0.65f;
        /// <summary>
        /// Upper end of the window, inclusive; 0.95 maps back to a raw share of 0.97, so with an
        /// 1800 s day the evening runs from about 1278 s to 1746 s into the day.
        /// </summary>
        public const float EveningTo = 0.95f;

        /// <summary>The fires he sits down at.</summary>
        public static readonly string[] Hearths = { "fire_pit", "fire_pit_iron", "hearth", "bonfire" };

        /// <summary>
        /// Seconds he stays after sunrise.
        /// </summary>
        public const float StayAfterSunrise = 90f;

        /// <summary>A player must be this near the fire.</summary>
        public const float PlayerRange = 20f;
        /// <summary>
        /// Minimum value EffectArea.GetBaseValue must return within BaseRange for the homestead
        /// check to pass.
        /// </summary>
        public const int BaseValue = 3;
        /// <summary>
        /// Used twice: as the radius of the homestead count and as the radius in which Stock
        /// collects container contents for the wish weighting.
        /// </summary>
        public const float BaseRange = 20f;
        /// <summary>
        /// Hostile creatures inside this distance block an arrival (EnemiesNear) and are named in
        /// the report (NearestEnemy).
        /// </summary>
        public const float EnemyRange = 30f;
        /// <summary>Only other guests and other hearths within this count against this fire.</summary>
        public const float AreaRange = 64f;
        public const float SongRange = 15f;
        public const float NoticeRange = 40f;
        /// <summary>
        /// Probability of a scroll reward in RollKind, checked first and only when PickScroll found
        /// a candidate.
        /// </summary>
        public const float ScrollChance = 0.15f;
        /// <summary>
        /// Chance of a song once the scroll branch did not fire; the remainder becomes a gift.
        /// </summary>
        public const float SongChance = 0.4f;
        /// <summary>
        /// Width of the idol band in RollGift: rolls from 0.4 up to 0.5 give one idol.
        /// </summary>
        public const float IdolChance = 0.1f;
        /// <summary>
        /// Printed in the report's wish line as the factor for dishes that can be cooked from
        /// stock.
        /// </summary>
        public const float StockBonus = 3f;
        public const float WalkSpeed = 1.6f;
        public const float DoorReach = 1.8f;
        /// <summary>
        /// Spacing of the ground samples in ClearWay; a 24 m approach is checked at 48 points.
        /// </summary>
        private const float ApproachStep = 0.5f;
        /// <summary>
        /// Largest height change allowed between two consecutive path samples, and also the height
        /// of the lower obstacle ray.
        /// </summary>
        private const float ApproachClimb = 0.6f;

        /// <summary>
        /// Required key passed to D for offers that unlock only after this boss defeat.
        /// </summary>
        private const string AfterQueen = "defeated_queen";
        private const string AfterFader = "defeated_fader";

        /// <summary>
        /// Tried in this order: 2.4 m first, then 3 m, then 1.9 m, twelve directions per ring.
        /// </summary>
        private static readonly float[] SeatRadii = { 2.4f, 3f, 1.9f };
        /// <summary>Where the walk to the seat begins; closer in if the farther rings are blocked.</summary>
        private static readonly float[] ApproachRadii = { 24f, 18f, 12f };

        /// <summary>
        /// Zero means not yet computed; FindSeat and EnsureMasks fill this and blockMask together
        /// on first use.
        /// </summary>
        private static int groundMask;
        /// <summary>
        /// Same layers as groundMask without terrain, so obstacle tests ignore the ground itself.
        /// </summary>
        private static int blockMask;
        /// <summary>
        /// Cached smoke effect; puffFrom records which scene it was read from, so a new scene
        /// instance triggers a fresh lookup.
        /// </summary>
        private static EffectList puff;
        private static ZNetScene puffFrom;
        /// <summary>
        /// Built once from the dvergr voice prefab; stays null, and is retried on each read, until
        /// the scene has that prefab.
        /// </summary>
        private static EffectList dvergrTalk;

        // ---- the player facing -------------------------------------------------

        /// <summary>
        /// The shoulder bones' names and offsets of the template's
        /// <c>CharacterAnimEvent</c>, captured before it is stripped.
        /// </summary>
        public static string LeftShoulder;
        public static string RightShoulder;
        /// <summary>Their offset, as the player's <c>CharacterAnimEvent</c> sinks them.</summary>
        public static float FemaleShoulder;
        public static float MaleShoulder;

        /// <summary>
        /// When set, wins over the config entry in Enabled.
        /// </summary>
        public static bool? EnabledOverride;
        /// <summary>
        /// When set, replaces the computed chance in ArrivalChance whatever the miss count.
        /// </summary>
        public static float? ChanceOverride;
        /// <summary>
        /// When true, TryArrive picks no wish and so returns before rolling, and the report marks
        /// the wish line as failing.
        /// </summary>
        public static bool NoWishOverride;
        /// <summary>
        /// When set, Reward uses this kind instead of RollKind; a forced Scroll without a scroll
        /// candidate ends as a gift.
        /// </summary>
        public static GuestReward? RewardOverride;

        public const string DvergrPrefabId = "KM_DvergrGuest";
        /// <summary>
        /// Per successful roll, checked before the herbalist.
        /// </summary>
        public const float DvergrChance = 0.1f;
        public static float? DvergrOverride;
        /// <summary>
        /// Drawn only when the dvergr draw failed, so with the defaults an arrival is a dvergr 10 %
        /// of the time, a herbalist 0.9 × 0.25 = 22.5 % and a skald 67.5 %, unless Summon finds a
        /// prefab not ready.
        /// </summary>
        public const float HerbalistChance = 0.25f;
        public static float? HerbalistOverride;

        public static bool AutoArrive = true;

        /// <summary>Whether a skald may come to the idle fire at all.</summary>
        public static bool Enabled =>
            EnabledOverride ?? (enabled == null || enabled.Value);
        private static ConfigEntry<bool> enabled;

        /// <summary>
        /// Lower bound of the coin gift; RollGift draws from this value up to one and a half times
        /// it, so Swamp gives 100 to 150 coins and any tier not listed gives 30 to 45.
        /// </summary>
        public static int CoinsLeast(LootTier tier)
        {
            switch (tier)
            {
                case LootTier.BlackForest:
                    return 45;
                case LootTier.Ocean:
                    return 70;
                case LootTier.Swamp:
                    return 100;
                case LootTier.Mountain:
                    return 150;
                case LootTier.Plains:
                    return 230;
                case LootTier.Mistlands:
                    return 340;
                case LootTier.Ashlands:
                    return 510;
                case LootTier.DeepNorth:
                    return 770;
                default:
                    return 30;
            }
        }

        /// <summary>
        /// Builds the sixth song's buff; its configure delegate sets no stats, and ComfortBonus is
        /// the only value changed after creation.
        /// </summary>
        private static BuffDef Lullaby()
        {
            BuffDef lullaby = Elvatec.Content.Biomes.Make.Buff(Songs[5], "Vaggvisa",
                "A lullaby older than the hall. Comfort +1 when you sit down to rest.", 20f,
                "KM_Scroll_Gammeltroll", null, se => { });
            lullaby.ComfortBonus = 1;
            return lullaby;
        }

        /// <summary>
        /// Shorthand for one trader offer; a null key means the offer has no unlock requirement.
        /// </summary>
        private static TraderOfferDef D(string trader, string item, int price, int stack, string key = null)
            => new TraderOfferDef { Trader = trader, Item = item, Price = price, Stack = stack, RequiredKey = key };

        /// <summary>Odin's smoke, for coming and going without a walk.</summary>
        public static EffectList Puff
        {
            get
            {
                // The comparison against the cached scene makes the lookup run once per scene
                // instance, so the warning below appears at most once per scene.
                if (ZNetScene.instance && puffFrom != ZNetScene.instance)
                {
                    puffFrom = ZNetScene.instance;
                    GameObject odin = puffFrom.GetPrefab("odin");
                    // Takes Odin's despawn effect list; when Odin or his component is missing the
                    // puff stays null and Summon skips the effect.
                    puff = odin && odin.GetComponent<Odin>() ? odin.GetComponent<Odin>().m_despawn : null;
                    if (puff == null)
                    {
                        Jotunn.Logger.LogWarning("Skalde: Odins Rauchwolke fehlt, er kommt und geht ohne");
                    }
                }
                return puff;
            }
        }

        /// <summary>
        /// Call before anything reads Enabled: the entry is admin-only, so the server's value
        /// applies, and this also initialises GuestSong and registers the two console commands.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            enabled = config.Bind("Inhalte", "WandernderSkalde", true,
                new ConfigDescription(
                    "Ab und zu setzt sich abends ein wandernder Skalde ans Feuer und wünscht sich ein Gericht. Der Server gibt den Wert vor.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GuestSong.Init(config);
            CommandManager.Instance.AddConsoleCommand(new GuestCommand());
            CommandManager.Instance.AddConsoleCommand(new GuestWhyCommand());
        }

        /// <summary>
        /// Token of one line in a pool, for example pool "wish" index 2 gives km_guest_wish_2;
        /// AddTranslations fills the same tokens.
        /// </summary>
        public static string LineToken(string pool, int index) => $"km_guest_{pool}_{index}";
        /// <summary>
        /// Clamps the look index into the table, so with six looks an index of 9 yields the token
        /// of the last name and -1 that of the first.
        /// </summary>
        public static string NameToken(int look) => $"km_guest_name_{Mathf.Clamp(look, 0, Looks.Length - 1)}";
        public static string DvergrNameToken(int look) => $"km_guest_dvergr_name_{Mathf.Clamp(look, 0, DvergrLooks.Length - 1)}";
        /// <summary>
        /// Lower-cased so the token matches however the item id is written.
        /// </summary>
        public static string DvergrGiftToken(string item) => "km_guest_dvergr_gift_" + item.ToLowerInvariant();

        public static EffectList DvergrTalk
        {
            get
            {
                // Retried on each read while still null, so a call before the scene exists does
                // not prevent a later build.
                if (dvergrTalk == null && ZNetScene.instance)
                {
                    GameObject voice = ZNetScene.instance.GetPrefab("sfx_dverger_vo_idle");
                    if (voice)
                    {
                        dvergrTalk = new EffectList
                        {
                            m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = voice, m_enabled = true } },
                        };
                    }
                }
                return dvergrTalk;
            }
        }

        /// <summary>One or two gifts from the mist and an idol; returns the first gift's item.</summary>
        public static string DvergrGift(Player player, LootTier tier, System.Random rng)
        {
            int first = rng.Next(DvergrGifts.Length);
            int count = rng.NextDouble() < 0.5 ? 1 : 2;
            for (int i = 0; i < count; i++)
            {
                // rng.Next is called for i = 0 as well, where the product is zero, so every pass
                // consumes one number and a seeded rng stays in step.
                var (item, min, max, _) = DvergrGifts[(first + i * (1 + rng.Next(DvergrGifts.Length - 1))) % DvergrGifts.Length];
                Give(player, item, rng.Next(min, max + 1));
            }
            // The idol is given after the gifts in every case, chosen by Refining for the guest's
            // tier.
            Give(player, Refining.IdolFor(tier, rng), 1);
            // Only the first gift's item is returned; the caller uses it for the matching gift
            // token.
            return DvergrGifts[first].Item1;
        }

        /// <summary>English texts for the guests' names, gifts and lines.</summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            for (int i = 0; i < Looks.Length; i++)
            {
                english[NameToken(i)] = Looks[i].Name;
            }
            for (int i = 0; i < DvergrLooks.Length; i++)
            {
                english[DvergrNameToken(i)] = DvergrLooks[i].Name;
            }
            foreach (var (item, _, _, line) in DvergrGifts)
            {
                english[DvergrGiftToken(item)] = line;
            }
            english["km_guest_dvergr_arrived"] = "A dvergr from the mist stops at your fire – and starts talking";
            HerbTrade.AddTranslations(english);

            foreach (KeyValuePair<string, string[]> pool in Lines)
            {
                for (int i = 0; i < pool.Value.Length; i++)
                {
                    english[LineToken(pool.Key, i)] = pool.Value[i];
                }
            }
            english["km_guest_talk"] = "Talk";
            english["km_guest_give"] = "Offer a dish";
            english["km_guest_song"] = "The skald sings: $1";
            english["km_guest_gone"] = "The dish is gone – and so is the skald's patience.";
            english["km_guest_arrived"] = "A wandering skald sits down at your fire";
            english["km_dvergrtrader_name"] = "Dvergr Trader [TRADE]";
            english["km_dvergrtrader_greet"] = "Hah! A surface-dweller with coins. Good.";
            english["km_dvergrtrader_bye"] = "Mind the mist. Come back if you find something worth trading.";
            english["km_dvergrtrader_talk"] = "We dvergr know every tunnel down here. Most of them bite back.";
            english["km_dvergrtrader_trade"] = "Look sharp. I've got wares worth digging up.";
            english["km_dvergrtrader_buy"] = "Hah! A wise purchase.";
            english["km_dvergrtrader_sell"] = "Sturdy goods. I'll take them.";
            english["km_dvergrtrader_nosell"] = "I've no use for that.";
        }

        /// <summary>
        /// Set by Build; until then ArrivalBlock reports the guest as off and TryArrive and Summon
        /// return null.
        /// </summary>
        public static bool Ready { get; private set; }
        public static bool DvergrReady { get; private set; }
        /// <summary>
        /// Set by BuildHerbalist; Summon turns a herbalist arrival into a skald while this is
        /// false.
        /// </summary>
        public static bool HerbalistReady { get; private set; }

        /// <summary>
        /// Keys already logged; Report logs the first error per key and drops repeats, and
        /// TryArrive uses the same set to warn only once about a missing wish or a failed seating.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        public static void Report(string where, Exception e)
        {
            if (Reported.Add(where))
            {
                Jotunn.Logger.LogError($"Skalde ({where}): {e}");
            }
        }

        /// <summary>
        /// Tries all three builds at once; if any template is missing, RegisterLate is subscribed
        /// to finish the rest once the game has registered its prefabs. Builds that succeeded here
        /// are not repeated because their flags are set.
        /// </summary>
        public static void Register()
        {
            try
            {
                // GetPrefab yields null before the template is loaded, and each builder then
                // returns false without creating anything.
                bool skald = Build(PrefabManager.Instance.GetPrefab("Player"));
                bool herbalist = BuildHerbalist(PrefabManager.Instance.GetPrefab("Player"));
                bool dvergr = BuildDvergr(PrefabManager.Instance.GetPrefab("Dverger"));
                if (skald && herbalist && dvergr)
                {
                    return;
                }
                // The templates are not loaded yet: the prefabs are built once every prefab is registered.
                Jotunn.Logger.LogInfo("Skalde: Vorlage Player oder Dverger noch nicht geladen, das Prefab entsteht beim Laden der Welt");
                // Subscribed once per failed Register call; RegisterLate can run on every later
                // registration and relies on the Ready flags to skip finished builds.
                PrefabManager.OnPrefabsRegistered += RegisterLate;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Skalde: Prefab fehlgeschlagen: {e}");
            }
        }

        /// <summary>
        /// Second chance for builds that failed in Register, reading the templates from the scene;
        /// unlike Register it also hands each new prefab to RegisterToZNetScene.
        /// </summary>
        private static void RegisterLate()
        {
            // Without a scene there are no templates to read, so nothing is attempted this time.
            if (!ZNetScene.instance)
            {
                return;
            }
            try
            {
                if (!Ready)
                {
                    if (Build(ZNetScene.instance.GetPrefab("Player")))
                    {
                        PrefabManager.Instance.RegisterToZNetScene(PrefabManager.Instance.GetPrefab(PrefabId));
                    }
                    else
                    {
                        Jotunn.Logger.LogError("Skalde: Vorlage Player fehlt");
                    }
                }
                // A herbalist that cannot be built is left out without a log line; Summon then
                // falls back to a skald.
                if (!HerbalistReady
                    && BuildHerbalist(ZNetScene.instance.GetPrefab("Player")))
                {
                    PrefabManager.Instance.RegisterToZNetScene(PrefabManager.Instance.GetPrefab(HerbTrade.PrefabId));
                }
                if (!DvergrReady)
                {
                    if (BuildDvergr(ZNetScene.instance.GetPrefab("Dverger")))
                    {
                        PrefabManager.Instance.RegisterToZNetScene(PrefabManager.Instance.GetPrefab(DvergrPrefabId));
                    }
                    else
                    {
                        Jotunn.Logger.LogWarning("Skalde: Vorlage Dverger fehlt – es kommen nur Skalden");
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Skalde: Prefab fehlgeschlagen: {e}");
            }
        }

        /// <summary>
        /// Returns early once built, so repeated calls create no duplicate clone. The template
        /// needs VisEquipment, the clone goes through Strip, and the trader is added last.
        /// </summary>
        private static bool BuildHerbalist(GameObject template)
        {
            if (HerbalistReady)
            {
                return true;
            }
            GameObject herbalist = template && template.GetComponent<VisEquipment>()
                ? PrefabManager.Instance.CreateClonedPrefab(HerbTrade.PrefabId, template) : null;
            if (!herbalist)
            {
                return false;
            }
            Strip(herbalist);
            // Works only after Strip, which is where the GuestVisitor component is added.
            herbalist.GetComponent<GuestVisitor>().Herbalist = true;
            PrepareHerbalistTrader(herbalist);
            PrefabManager.Instance.AddPrefab(herbalist);
            HerbalistReady = true;
            return true;
        }

        /// <summary>
        /// Gives the herbalist clone a Trader with empty item lists, dialog tokens for every trader
        /// event and empty effect lists, so none of the trader's fields is left null.
        /// </summary>
        private static void PrepareHerbalistTrader(GameObject prefab)
        {
            Trader trader = prefab.AddComponent<Trader>();
            trader.m_name = "$km_guest_herbalist_shop";
            trader.m_standRange = 5f;
            trader.m_greetRange = 5f;
            trader.m_byeRange = 5f;
            trader.m_hoverOffset = 1.5f;
            trader.m_hideDialogDelay = 2f;
            trader.m_randomTalkInterval = 90f;
            trader.m_dialogHeight = 2f;
            // Trade items start empty here; nothing in this builder fills them.
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalk = new List<string>
            {
                "$km_guest_herbalist_idle",
            };
            trader.m_randomGreets = new List<string>
            {
                "$km_guest_herbalist_greet",
            };
            trader.m_randomGoodbye = new List<string>
            {
                "$km_guest_herbalist_goodbye",
            };
            trader.m_randomStartTrade = new List<string>
            {
                "$km_guest_herbalist_shop_open",
            };
            trader.m_randomBuy = new List<string>
            {
                "$km_guest_herbalist_buy",
            };
            trader.m_randomSell = new List<string>
            {
                "$km_guest_herbalist_sell",
            };
            trader.m_randomGiveItemNo = new List<string>
            {
                "$km_guest_herbalist_no_buy",
            };
            // The already-received reply reuses the no-buy token.
            trader.m_randomUseItemAlreadyRecieved = new List<string>
            {
                "$km_guest_herbalist_no_buy",
            };
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
            trader.m_randomTalkFX = EmptyTraderEffects();
            trader.m_randomGreetFX = EmptyTraderEffects();
            trader.m_randomGoodbyeFX = EmptyTraderEffects();
            trader.m_randomStartTradeFX = EmptyTraderEffects();
            trader.m_randomBuyFX = EmptyTraderEffects();
            trader.m_randomSellFX = EmptyTraderEffects();
        }

        /// <summary>
        /// Same trader set-up as the herbalist's, with dvergr dialog tokens in place of the
        /// herbalist ones.
        /// </summary>
        private static void PrepareDvergrTrader(GameObject prefab)
        {
            Trader trader = prefab.AddComponent<Trader>();
            trader.m_name = "$km_guest_dvergr_shop";
            trader.m_standRange = 5f;
            trader.m_greetRange = 5f;
            trader.m_byeRange = 5f;
            trader.m_hoverOffset = 1.5f;
            trader.m_hideDialogDelay = 2f;
            trader.m_randomTalkInterval = 90f;
            trader.m_dialogHeight = 2f;
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalk = new List<string>
            {
                "$km_guest_dvergr_idle",
            };
            trader.m_randomGreets = new List<string>
            {
                "$km_guest_dvergr_arrive",
            };
            trader.m_randomGoodbye = new List<string>
            {
                "$km_guest_dvergr_leave",
            };
            trader.m_randomStartTrade = new List<string>
            {
                "$km_guest_dvergr_shop_open",
            };
            trader.m_randomBuy = new List<string>
            {
                "$km_guest_dvergr_buy",
            };
            trader.m_randomSell = new List<string>
            {
                "$km_guest_dvergr_sell",
            };
            trader.m_randomGiveItemNo = new List<string>
            {
                "$km_guest_dvergr_no_buy",
            };
            trader.m_randomUseItemAlreadyRecieved = new List<string>
            {
                "$km_guest_dvergr_no_buy",
            };
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
            trader.m_randomTalkFX = EmptyTraderEffects();
            trader.m_randomGreetFX = EmptyTraderEffects();
            trader.m_randomGoodbyeFX = EmptyTraderEffects();
            trader.m_randomStartTradeFX = EmptyTraderEffects();
            trader.m_randomBuyFX = EmptyTraderEffects();
            trader.m_randomSellFX = EmptyTraderEffects();
        }

        /// <summary>
        /// A new list on each call, so no two effect fields share one instance.
        /// </summary>
        private static EffectList EmptyTraderEffects() => new EffectList { m_effectPrefabs = Array.Empty<EffectList.EffectData>() };

        /// <summary>
        /// Idempotent like BuildHerbalist; the Dverger template must carry VisEquipment. After the
        /// purge loop, Strip runs on what is left, and it removes the Character kept here.
        /// </summary>
        private static bool BuildDvergr(GameObject template)
        {
            if (DvergrReady)
            {
                return true;
            }
            GameObject guest = template && template.GetComponent<VisEquipment>()
                ? PrefabManager.Instance.CreateClonedPrefab(DvergrPrefabId, template)
                : null;
            if (!guest)
            {
                return false;
            }
            // Every behaviour of the Dverger but its network view, equipment and
            // character goes; several passes catch those that others depend on.
            for (int extra = 0; extra < 4; extra++)
            {
                // GetComponents takes a fresh snapshot each pass, so behaviours still present
                // because another one depended on them are tried again in the next pass.
                foreach (MonoBehaviour component in guest.GetComponents<MonoBehaviour>())
                {
                    if (component is ZNetView
                        || component is VisEquipment
                        || component is Character)
                    {
                        continue;
                    }
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            // Strip also removes Character, so of the three kept in the loop only the network view
            // and the equipment remain, together with the GuestPose and GuestVisitor that Strip
            // adds.
            Strip(guest);
            guest.GetComponent<GuestVisitor>().Dvergr = true;
            PrefabManager.Instance.AddPrefab(guest);
            DvergrReady = true;
            return true;
        }

        /// <summary>
        /// Unlike the other two builders it has no early return on its flag; RegisterLate checks
        /// Ready before calling it, and Register calls it once.
        /// </summary>
        private static bool Build(GameObject template)
        {
            GameObject skald = template && template.GetComponent<VisEquipment>()
                ? PrefabManager.Instance.CreateClonedPrefab(PrefabId, template)
                : null;
            if (!skald)
            {
                return false;
            }
            Strip(skald);
            PrefabManager.Instance.AddPrefab(skald);
            Ready = true;
            return true;
        }

        /// <summary>
        /// Everything the template brings that a guest must not be: input, the
        /// idle talk, skills, foot steps, the movement sync, the character and
        /// the body.
        /// </summary>
        private static void Strip(GameObject prefab)
        {
            // Searches inactive children too; the model object is the one holding the anim event,
            // or else the first Animator found.
            CharacterAnimEvent animEvent = prefab.GetComponentInChildren<CharacterAnimEvent>(true);
            GameObject model = animEvent ? animEvent.gameObject
                : prefab.GetComponentInChildren<Animator>(true)?.gameObject;
            if (animEvent)
            {
                // The shoulder data is recorded only when the template uses its female hack with
                // both bones set; being static, it holds the values of the last prefab that had
                // them.
                if (animEvent.m_femaleHack && animEvent.m_leftShoulder && animEvent.m_rightShoulder)
                {
                    LeftShoulder = animEvent.m_leftShoulder.name;
                    RightShoulder = animEvent.m_rightShoulder.name;
                    FemaleShoulder = animEvent.m_femaleOffset;
                    MaleShoulder = animEvent.m_maleOffset;
                }
                // Removed before the Remove calls below so it no longer runs on the clone; the
                // bone names and offsets have been copied out first.
                UnityEngine.Object.DestroyImmediate(animEvent);
            }
            // What the template brought that may not act on its own somewhere it is
            // not: input, thoughts spoken over him, skills, steps, his own position
            // and velocity.
            Remove<PlayerController>(prefab);
            Remove<Talker>(prefab);
            Remove<Skills>(prefab);
            Remove<FootStep>(prefab);
            Remove<ZSyncAnimation>(prefab);
            Remove<ZSyncTransform>(prefab);
            Remove<Character>(prefab);
            Remove<Rigidbody>(prefab);

            // The guest's network object is saved with the world, is not kept alive at a distance,
            // has the default object type and does not sync its starting scale.
            var nview = prefab.GetComponent<ZNetView>();
            if (nview)
            {
                nview.m_persistent = true;
                nview.m_distant = false;
                nview.m_type = ZDO.ObjectType.Default;
                nview.m_syncInitialScale = false;
            }
            // Shortened to a seated size: height 1.25 centred at 0.63 spans from about 0.005 m to
            // 1.255 m above the feet.
            var capsule = prefab.GetComponent<CapsuleCollider>();
            if (capsule)
            {
                capsule.height = 1.25f;
                capsule.center = new Vector3(0f, 0.63f, 0f);
            }
            var visEquipment = prefab.GetComponent<VisEquipment>();
            if (visEquipment)
            {
                // Unlinked because the Player component went with Remove<Character>.
                visEquipment.m_playerComponent = null;
            }
            var animator = model ? model.GetComponent<Animator>() : null;
            if (animator)
            {
                // The body pose is applied by code explicitly: root motion would
                // let the clip walk or turn the guest against our will.
                animator.applyRootMotion = false;
                // GuestPose goes on the model object, where the Animator is; GuestVisitor goes on
                // the root below.
                model.AddComponent<GuestPose>();
            }
            // Added last, so BuildDvergr and BuildHerbalist can fetch it right after Strip
            // returns.
            prefab.AddComponent<GuestVisitor>();
        }

        /// <summary>
        /// Removes every T in the prefab and its children, active or not, immediately, so later
        /// lookups during the same build no longer find them.
        /// </summary>
        private static void Remove<T>(GameObject prefab) where T : Component
        {
            foreach (T component in prefab.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        // ---- the calendar ---------------------------------------------------

        /// <remarks>Tests may replace the clock.</remarks>
        public static double? ClockOverride;
        /// <summary>
        /// Seconds of world time; zero when neither an override nor ZNet exists.
        /// </summary>
        public static double Now => ClockOverride ?? (ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d);
        /// <summary>
        /// At least one second, so no division by zero; 1800 when there is no environment manager.
        /// </summary>
        public static double DayLength =>
            EnvMan.instance ? Math.Max(1L, EnvMan.instance.m_dayLengthSec) : 1800d;
        /// <summary>The day number on the world clock.</summary>
        public static int DayOf(double time) => (int)(time / DayLength);

        /// <summary>The share of the day as the sky shows it, rescaled the way the environment does.</summary>
        public static float DayFraction(double time)
        {
            // Raw share of the current day, from 0 up to just under 1.
            float raw = Mathf.Clamp01((float)(time % DayLength / DayLength));
            // The day part: raw 0.15 to 0.85 becomes 0.25 to 0.75, so raw 0.5 maps to 0.25 + 0.35
            // / 0.7 × 0.5 = 0.5.
            if (raw >= 0.15f && raw <= 0.85f)
            {
                return 0.25f + (raw - 0.15f) / 0.7f * 0.5f;
            }
            // Raw values from 0.5 to 0.85 were handled above, so this branch only sees raw above
            // 0.85, the evening and night: raw 0.9 gives 0.75 + 0.05 / 0.15 × 0.25 ≈ 0.833.
            if (raw >= 0.5f)
            {
                return 0.75f + (raw - 0.85f) / 0.15f * 0.25f;
            }
            // Early morning: raw below 0.15 is stretched to 0 to 0.25, so raw 0.075 gives 0.125.
            return raw / 0.15f * 0.25f;
        }

        /// <summary>True inside the evening window.</summary>
        public static bool IsEvening(double time)
        {
            // Compares the rescaled fraction, so the window follows the sky rather than the clock.
            float day = DayFraction(time);
            return day >= EveningFrom && day <= EveningTo;
        }

        /// <summary>The raw share of the day at which <see cref="DayFraction"/> reaches <paramref name="fraction"/>.</summary>
        private static double RawFraction(float fraction)
        {
            // Exact inverse of DayFraction's three pieces; 0.125 maps back to raw 0.075.
            if (fraction < 0.25f)
            {
                return fraction / 0.25 * 0.15;
            }
            if (fraction > 0.75f)
            {
                return 0.85 + (fraction - 0.75) / 0.25 * 0.15;
            }
            // Middle piece: 0.65 gives 0.15 + 0.4 / 0.5 × 0.7 = 0.71.
            return 0.15 + (fraction - 0.25) / 0.5 * 0.7;
        }

        /// <summary>Time, in the calendar's seconds, of the next evening: this one while it lasts, else tomorrow's.</summary>
        public static double NextEvening(double time)
        {
            // Start of today's evening window in clock seconds. With an 1800 s day on day 3 that
            // is 5400 + 0.71 × 1800 = 6678; at 6900 that value is returned because the window is
            // open, and at 7160, past its close, tomorrow's 8478.
            double day = DayLength;
            double at = DayOf(time) * day + RawFraction(EveningFrom) * day;
            return time > at && !IsEvening(time)
                ? at + day
                : at;
        }

        /// <summary>
        /// Values kept under LastKey on a fire's ZDO; 0 means no roll was ever recorded there.
        /// </summary>
        public const int LastLost = 1, LastCame = 2;

        /// <summary>He leaves a little after the next sunrise.</summary>
        public static long LeaveTime(double time)
        {
            // Sunrise is raw 0.15 of the day. On day 3 of an 1800 s day that is 5670; any time
            // from 5669 on moves it to 7470, and StayAfterSunrise makes the result 7560.
            double day = DayLength;
            double at = DayOf(time) * day + 0.15 * day;
            // One second of slack, so a guest who sits down right at sunrise stays until the next
            // one.
            if (time >= at - 1)
            {
                at += day;
            }
            // Truncated to whole seconds.
            return (long)(at + StayAfterSunrise);
        }

        // ---- the wish ----------------------------------------------------------

        private static List<ItemDef> dishes;

        /// <summary>Found lazily, when the first fire asks.</summary>
        public static List<ItemDef> Dishes
        {
            get
            {
                if (dishes == null)
                {
                    dishes = ContentLoader.Items.Where(def =>
                        def.Food != null && !def.Drink
                        && (def.Station != null || def.CookFrom != null)
                        && ContentLoader.GetItem(def.Id) != null).ToList();
                }
                return dishes;
            }
        }

        /// <summary>The item's shared name token, or null if it is unknown.</summary>
        private static string SharedName(string item)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (!prefab)
            {
                return null;
            }
            var drop = prefab.GetComponent<ItemDrop>();
            return drop?.m_itemData?.m_shared?.m_name;
        }

        /// <summary>The item's name in this language – what the player recognises on the table.</summary>
        public static string ItemName(string item)
        {
            // Falls back to the prefab id when the item or the localisation is missing.
            string name = SharedName(item);
            return name == null || Localization.instance == null ? item : Localization.instance.Localize(name);
        }

        /// <summary>
        /// A station dish is known when its recipe token is known. A cooked dish needs its raw
        /// material known and, when the cooking station has a Piece, that piece's recipe too. A
        /// null player or def is never known.
        /// </summary>
        public static bool Knows(Player player, ItemDef def)
        {
            if (!player || def == null)
            {
                return false;
            }
            if (def.Station != null)
            {
                return player.IsRecipeKnown($"${ContentLoader.Token(def.Id)}");
            }
            string material = SharedName(def.CookFrom);
            // A cooked dish is known once its raw material is known and the cooking station's recipe too.
            var cookingStation = ZNetScene.instance ? ZNetScene.instance.GetPrefab(def.CookStation) : null;
            var piece = cookingStation ? cookingStation.GetComponent<Piece>() : null;
            return material != null && player.IsMaterialKnown(material)
                && (!piece || player.IsRecipeKnown(piece.m_name));
        }

        /// <summary>Whether the dish is taught by a secret scroll the player has not read.</summary>
        public static bool IsSecretFor(Player player, ItemDef def)
        {
            if (!SecretRecipes.Enabled)
            {
                return false;
            }
            foreach (ScrollDef scroll in Elvatec.Content.Biomes.Secrets.Scrolls)
            {
                if (scroll.Product != def.Id && Array.IndexOf(scroll.Teaches, def.Id) < 0
                    && (def.CookFrom == null || Array.IndexOf(scroll.Teaches, def.CookFrom) < 0))
                {
                    continue;
                }
                return !player || !SecretRecipes.Knows(player, scroll);
            }
            return false;
        }

        /// <summary>
        /// Item id to definition, built once from ContentLoader.Items; when two definitions share
        /// an id the later one wins.
        /// </summary>
        private static Dictionary<string, ItemDef> kitchenIndex;

        /// <summary>
        /// Null for a null or unknown id, so Makings yields nothing for plain materials.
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
            return id != null && kitchenIndex.TryGetValue(id, out ItemDef found) ? found : null;
        }

        /// <summary>Every way to make <paramref name="id"/>: recipe, cooking, fermenting, milling.</summary>
        private static IEnumerable<Making> Makings(string id)
        {
            // Yields recipe, cooking, fermenting and milling in that order; HowTo takes the first
            // of them.
            var def = DefOf(id);
            if (def == null)
            {
                yield break;
            }
            // AnyOne: either input is enough.
            if (def.Station != null && def.Ingredients.Length > 0)
            {
                // Recipe yield is the item's Amount, at least 1; cooking and milling keep Making's
                // default of 1, and fermenting uses FermentAmount, at least 1.
                yield return new Making { Station = def.Station, Inputs = def.Ingredients, AnyOne = def.AnyOne, Yield = Mathf.Max(1, def.Amount) };
            }
            if (def.CookFrom != null)
            {
                yield return new Making { Station = def.CookStation, Inputs = new[] { (def.CookFrom, 1) } };
            }
            if (def.FermentFrom != null)
            {
                yield return new Making { Station = "fermenter", Inputs = new[] { (def.FermentFrom, 1) }, Yield = Mathf.Max(1, def.FermentAmount) };
            }
            if (def.MillFrom != null)
            {
                yield return new Making { Station = "windmill", Inputs = new[] { (def.MillFrom, 1) } };
            }
        }

        /// <summary>The earliest tier in which the item and everything needed to make it are at hand.</summary>
        public static LootTier KitchenTier(string id)
        {
            // Repeat calls for the same id return the stored tier without recomputing.
            if (KitchenTiers.TryGetValue(id, out LootTier known))
            {
                return known;
            }
            KitchenTiers[id] = LootTier.Meadows;
            // A station or input listed in KitchenFloors starts at its listed tier; anything else
            // starts at Meadows.
            LootTier floor = KitchenFloors.TryGetValue(id, out LootTier raw) ? raw : LootTier.Meadows;
            var def = DefOf(id);
            if (def != null)
            {
                var items = new List<string>();
                if (def.Station != null)
                {
                    items.Add(def.Station);
                    items.AddRange(def.Ingredients.Select(i => i.Item1));
                }
                if (def.CookFrom != null)
                {
                    items.Add(def.CookStation);
                    items.Add(def.CookFrom);
                }
                if (def.FermentFrom != null)
                {
                    // Fermenting and milling have no station field, so their stations are added
                    // here by name: the mead cauldron (Black Forest) and the oven (Plains).
                    items.Add("piece_MeadCauldron");
                    items.Add(def.FermentFrom);
                }
                if (def.MillFrom != null)
                {
                    items.Add("piece_oven");
                    items.Add(def.MillFrom);
                }
                // The result is the highest tier among the item's own floor, its station and all
                // inputs. A dish cooked at the iron cooking station from a raw item with no
                // definition ends at Swamp, the station's floor.
                foreach (string item in items)
                {
                    var tier = KitchenTier(item);
                    if (tier > floor)
                    {
                        floor = tier;
                    }
                }
            }
            KitchenTiers[id] = floor;
            return floor;
        }

        /// <summary>Whether the player knows the item or can make it from what he knows.</summary>
        public static bool Reachable(Player player, string id)
            => Reachable(player, id, new Dictionary<string, bool>());

        private static bool Reachable(Player player, string id, Dictionary<string, bool> had)
        {
            // A memoised answer, including the false written just below while a lookup is still in
            // progress.
            if (had.TryGetValue(id, out bool known))
            {
                return known;
            }
            had[id] = false; // a cycle of recipes is no proof for anyone
            string material = SharedName(id);
            // && binds before ||: either the player knows the material itself, or some way of
            // making it has its inputs reachable, any one for an AnyOne making and all of them
            // otherwise. A null player knows nothing, so only makings can succeed, and those
            // bottom out in materials.
            bool result = player && material != null && player.IsMaterialKnown(material)
                || Makings(id).Any(m => m.AnyOne
                    ? m.Inputs.Any(input => Reachable(player, input.Item1, had))
                    : m.Inputs.All(input => Reachable(player, input.Item1, had)));
            had[id] = result;
            return result;
        }

        /// <summary>Everything he knows how to make from what the player has learned, how far off his home tier it sits, and whether the food itself is known (not just its materials).</summary>
        public static List<(ItemDef def, bool known, LootTier tier)> Allowed(
            Player player, LootTier home)
        {
            var had = new Dictionary<string, bool>();
            var allowed = new List<(ItemDef, bool, LootTier)>();
            foreach (ItemDef def in Dishes)
            {
                // The memo is shared across all dishes, so ingredients common to several dishes
                // are resolved once per call.
                if (IsSecretFor(player, def) || !Reachable(player, def.Id, had))
                {
                    continue;
                }
                LootTier? tier = Loot.TierOf(def.Id);
                bool known = Knows(player, def);
                // A known dish always counts; an unknown one only up to the home tier.
                if (known || (tier != null && tier <= home
                    && KitchenTier(def.Id) <= home))
                {
                    allowed.Add((def, known, tier ?? home));
                }
            }
            return allowed;
        }

        /// <summary>What the player's own inventory, and the containers within <see cref="BaseRange"/> of the position, hold right now.</summary>
        public static Dictionary<string, int> Stock(Player player, Vector3 position)
        {
            var stock = new Dictionary<string, int>();
            void Count(Inventory inventory)
            {
                foreach (var item in inventory.GetAllItems())
                {
                    if (!item.m_dropPrefab)
                    {
                        continue;
                    }
                    stock.TryGetValue(item.m_dropPrefab.name, out int had);
                    stock[item.m_dropPrefab.name] = had + item.m_stack;
                }
            }
            if (player)
            {
                Count(player.GetInventory());
            }
            var pieces = new List<Piece>();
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

        /// <summary>Whether the stock has <paramref name="amount"/> of it, or the ingredients to cook that many more.</summary>
        public static bool InStock(string id, int amount, Dictionary<string, int> stock)
            => stock != null && InStock(id, amount, stock, new HashSet<string>());

        /// <summary>
        /// Checks the stock first, then each way of making the item with the needed number of
        /// batches. The path set stops cycles and is emptied on the way out, so a sibling branch
        /// may use the same item. The stock is never decremented, so two inputs that need the same
        /// material are both checked against the full amount.
        /// </summary>
        private static bool InStock(string id, int amount, Dictionary<string, int> stock, HashSet<string> path)
        {
            if (stock.TryGetValue(id, out int have) && have >= amount)
            {
                return true;
            }
            if (!path.Add(id))
            {
                return false; // a cycle is no stock for anyone
            }
            bool made = false;
            foreach (Making making in Makings(id))
            {
                // Batches round up: 3 wanted from a making that yields 2 needs 2 batches, so every
                // input count is doubled.
                int batches = (amount + making.Yield - 1) / making.Yield;
                if (making.AnyOne
                    ? making.Inputs.Any(input => InStock(input.Item1, input.Item2 * batches, stock, path))
                    : making.Inputs.All(input => InStock(input.Item1, input.Item2 * batches, stock, path)))
                {
                    made = true;
                    break;
                }
            }
            path.Remove(id);
            return made;
        }

        /// <summary>
        /// Shared by TryArrive and Summon for rolls, kinds and looks.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>Weighted towards what he knows and what the home tier offers.</summary>
        /// <remarks>A known dish weighs three times, the tier multiplies, and a dish ready to cook from the stock weighs three times again.</remarks>
        public static (ItemDef item, LootTier tier)? PickWish(
            Player player, LootTier home, System.Random rng, Vector3? near = null)
        {
            var allowed = Allowed(player, home);
            return allowed.Count == 0 ? null : PickWish(allowed, near == null ? null : Stock(player, near.Value), rng);
        }

        /// <summary>
        /// Weight of a dish is (3 if known, else 1) × the tier's integer value × (3 if it can be
        /// cooked from stock, else 1). For a tier worth 4, a known dish in stock weighs 36 and an
        /// unknown one not in stock weighs 4.
        /// </summary>
        public static (ItemDef item, LootTier tier)? PickWish(
            List<(ItemDef def, bool known, LootTier tier)> allowed, Dictionary<string, int> stock,
            System.Random rng)
        {
            if (allowed.Count == 0)
            {
                return null;
            }
            var weights = allowed
.Select(entry => (entry.known ? 3f : 1f) * (int)entry.tier * (InStock(entry.def.Id, 1, stock) ? 3f : 1f)).ToList();
            // A point in the total weight; subtracting each weight in turn finds the entry it
            // falls in.
            float draw = (float)rng.NextDouble() * weights.Sum();
            for (int i = 0; i < allowed.Count; i++)
            {
                draw -= weights[i];
                if (draw < 0)
                {
                    return (allowed[i].def, allowed[i].tier);
                }
            }
            // Reached when rounding leaves the draw at or above zero, or when every weight is
            // zero; the last entry is returned then.
            var last = allowed[allowed.Count - 1];
            return (last.def, last.tier);
        }

        /// <summary>One wish for the player, drawn at the home tier of where he stands; no stock counts.</summary>
        public static (ItemDef item, LootTier tier)? Draw(Player player, System.Random rng)
            => PickWish(player, Loot.HomeTier(player.transform.position), rng);

        /// <summary>The first way to make the dish, as inputs and station, for telling the player what to get.</summary>
        public static (string inputs, string station)? HowTo(string id, Player player)
        {
            Making making = Makings(id).FirstOrDefault();
            return making == null ? default((string, string)?) : (Inputs(making, player, true), StationName(making.Station));
        }

        /// <summary>Builds "6 Eggs or 2 Mushrooms" for a both-ways making.</summary>
        private static string Inputs(Making making, Player player, bool deeper)
        {
            var pieces = making.Inputs.Select(input =>
            {
                string name = (input.Item2 > 1 ? $"{input.Item2} " : string.Empty) + ItemName(input.Item1);
                string material = SharedName(input.Item1);
                // An input the player does not know yet is spelled out, one level deep.
                var sub = deeper && (!player || material == null || !player.IsMaterialKnown(material))
                    ? Makings(input.Item1).FirstOrDefault() : null;
                return sub != null ? $"{name} ({Inputs(sub, player, false)}, {StationName(sub.Station)})" : name;
            });
            // AnyOne makings are joined with " or ", the rest with ", ".
            return string.Join(making.AnyOne ? " or " : ", ", pieces);
        }

        /// <summary>The station's name as the player's piece table shows it – the prefab's own when there is none.</summary>
        public static string StationName(string prefab)
        {
            var station = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            var piece = station ? station.GetComponent<Piece>() : null;
            return piece && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : prefab;
        }

        /// <summary>
        /// A null fire is never a hearth.
        /// </summary>
        public static bool IsHearth(Fireplace fire)
        {
            return fire && Array.IndexOf(Hearths, Utils.GetPrefabName(fire.gameObject)) >= 0;
        }

        /// <summary>Whether a guest of that kind already waits within <paramref name="range"/>.</summary>
        public static bool WaitingNear(Vector3 position, float range, bool herbalist = false)
        {
            foreach (GuestVisitor guest in GuestVisitor.Instances)
            {
                if (guest && guest.Herbalist == herbalist && guest.State == GuestVisitor.Waiting
                    && Vector3.Distance(guest.transform.position, position) <= range)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any guest in any state, of any kind, within the range; this is the area test for
        /// arrivals.
        /// </summary>
        private static bool AnyGuestNear(Vector3 position, float range)
            => GuestVisitor.Instances.Any(g => g && Vector3.Distance(g.transform.position, position) <= range);

        /// <summary>A living, untamed monster hostile to the player; shy animals do not count.</summary>
        private static bool Threatens(Character character, Player me)
        {
            if (character.IsPlayer() || character.IsDead() || character.IsTamed() || !(character.GetBaseAI() is MonsterAI))
            {
                return false;
            }
            var fauna = character.GetComponent<FaunaAnimal>();
            if (fauna && fauna.Rule != null && fauna.Rule.Shy)
            {
                return false;
            }
            return !me || BaseAI.IsEnemy(character, me);
        }

        private static bool EnemiesNear(Vector3 position)
        {
            var me = Player.m_localPlayer;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character && Vector3.Distance(character.transform.position, position) <= EnemyRange && Threatens(character, me))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Distance stays 0 and the result null when nothing within EnemyRange threatens.
        /// </summary>
        public static Character NearestEnemy(Vector3 position, out float distance)
        {
            var me = Player.m_localPlayer;
            Character nearest = null;
            distance = 0f;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!character)
                {
                    continue;
                }
                float away = Vector3.Distance(character.transform.position, position);
                // Threatens runs last, only for characters that are in range and closer than the
                // best so far.
                if (away <= EnemyRange && (!nearest || away < distance) && Threatens(character, me))
                {
                    nearest = character;
                    distance = away;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Any active event reported by InEvent blocks at once; otherwise only the current random
        /// event within 200 m on the horizontal plane blocks.
        /// </summary>
        private static bool RaidNear(Vector3 position)
        {
            if (RandEventSystem.InEvent())
            {
                return true;
            }
            var raid = RandEventSystem.instance ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            return raid != null && Utils.DistanceXZ(raid.m_pos, position) < 200f;
        }

        /// <summary>Why no guest may arrive at this fire now, or null.</summary>
        public static string ArrivalBlock(Fireplace fire, out Vector3 seat, out Quaternion facing)
        {
            seat = Vector3.zero;
            facing = Quaternion.identity;
            if (!Ready || !Enabled)
            {
                return BlockOff;
            }
            var nview = fire ? fire.m_nview : null;
            if (!nview || !nview.IsValid() || !IsHearth(fire))
            {
                return BlockHearth;
            }
            // Only the game that owns the fire's network object rolls, so a fire is rolled by one
            // game at a time.
            if (!nview.IsOwner())
            {
                return BlockOwner;
            }
            double time = Now;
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
            // Stored as the day plus one, so 0 can mean never rolled: day 0's roll is stored as 1.
            int mark = DayOf(time) + 1;
            if (nview.GetZDO().GetInt(DayKey, 0) == mark)
            {
                return BlockToday;
            }
            var position = fire.transform.position;
            var piece = fire.GetComponent<Piece>();
            if (!piece || !piece.IsPlacedByPlayer())
            {
                return BlockWild;
            }
            // Any player in range counts, whereas the asleep check above looks only at the local
            // player.
            if (!Player.IsPlayerInRange(position, PlayerRange))
            {
                return BlockLonely;
            }
            // One per area: a guest or a neighbouring fire that has had its chance today.
            if (AnyGuestNear(position, AreaRange) || MarkedNeighbour(fire, mark))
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
            // Last because it casts rays and picks a random starting direction; on success its
            // seat and facing go out to the caller.
            if (!FindSeat(position, out seat, out facing))
            {
                return BlockSeat;
            }
            return null;
        }

        /// <summary>
        /// These texts double as the returned reasons and as report lines, so they are written for
        /// players.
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
        /// Labels for the report lines; each pairs with one of the checks made by ArrivalBlock or
        /// with the wish and chance.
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
        /// One line per condition of the evening's roll, in the order <see cref="ArrivalBlock"/> asks them,
        /// each with what was measured; <b>null</b> where the line cannot say yes or no.
        /// </summary>
        public static List<(string check, bool? ok, string text)> ArrivalReport(Fireplace fire)
        {
            var report = new List<(string, bool?, string)>();
            if (!fire)
            {
                return report;
            }
            var nview = fire.m_nview;
            var zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
            var position = fire.transform.position;
            double time = Now;
            // Same day-plus-one encoding as ArrivalBlock, so marks compare equal.
            int mark = DayOf(time) + 1;
            var player = Player.m_localPlayer;

            void Add(string check, bool? ok, string text) => report.Add((check, ok, text));

            // A build failure is reported ahead of the config switch because Ready is checked
            // first.
            if (!Ready)
            {
                Add(CheckOn, false, "the skald could not be built – see the log");
            }
            else if (!Enabled)
            {
                Add(CheckOn, false, BlockOff);
            }
            else
            {
                Add(CheckOn, true, "the wandering skald is switched on");
            }

            if (zdo != null && IsHearth(fire))
            {
                Add(CheckHearth, true, PieceName(fire) + " – he sits at campfires, iron fire pits, hearths and bonfires");
            }
            else
            {
                Add(CheckHearth, false, BlockHearth);
            }

            // Ownership gets a null verdict: it decides where the roll happens, not whether a
            // guest can come.
            if (zdo == null)
            {
                Add(CheckOwner, null, "the fire has no network object – nobody rolls here");
            }
            else if (nview.IsOwner())
            {
                Add(CheckOwner, null, "your game looks after this fire – the evening roll happens here");
            }
            else if (zdo.GetOwner() == 0)
            {
                Add(CheckOwner, null, "no game looks after this fire right now");
            }
            else
            {
                Add(CheckOwner, null, OwnerName(zdo.GetOwner()) + " looks after this fire – the evening roll happens there");
            }

            float day = DayFraction(time);
            string window = $"{EveningFrom:0.00}–{EveningTo:0.00}";
            // Rounded up and at least 1, so 90 s until the window opens reads as 2 min and a few
            // seconds as 1.
            int minutes = Math.Max(1, (int)Math.Ceiling((NextEvening(time) - time) / 60.0));
            if (IsEvening(time))
            {
                Add(CheckEvening, true, $"{day:0.00} of the day, inside the evening window ({window})");
            }
            else
            {
                Add(CheckEvening, false, $"{BlockTime}: {day:0.00} of the day – the evening window ({window}) opens in {minutes} min");
            }

            if (player && !player.IsSleeping())
            {
                Add(CheckAwake, true, "you are awake");
            }
            else
            {
                Add(CheckAwake, false, BlockAsleep);
            }

            if (zdo != null && fire.IsBurning())
            {
                Add(CheckBurning, true, "the fire burns");
            }
            else
            {
                Add(CheckBurning, false, BlockCold);
            }

            // Zero when there is no ZDO or no roll was ever recorded.
            int dayMark = zdo?.GetInt(DayKey, 0) ?? 0;
            string outcome = Outcome(zdo?.GetInt(LastKey, 0) ?? 0);
            if (dayMark == mark)
            {
                Add(CheckToday, false, "this fire has had its chance today – " + outcome);
            }
            else if (dayMark > 0)
            {
                // The stored mark is day plus one, so one is subtracted to print the actual day.
                Add(CheckToday, true, $"not rolled yet today; the last roll here was on day {dayMark - 1} – {outcome}");
            }
            else
            {
                Add(CheckToday, true, "not rolled yet today; never rolled at this fire");
            }

            var piece = fire.GetComponent<Piece>();
            if (piece && piece.IsPlacedByPlayer())
            {
                Add(CheckBuilder, true, "built by a player");
            }
            else
            {
                Add(CheckBuilder, false, BlockWild);
            }

            if (Player.IsPlayerInRange(position, PlayerRange))
            {
                Add(CheckPlayer, true, $"a player is within {PlayerRange:0} m");
            }
            else
            {
                Add(CheckPlayer, false, $"{BlockLonely} (within {PlayerRange:0} m)");
            }

            // Only the nearest guest is named, whatever its kind or state, as in AnyGuestNear.
            var near = GuestVisitor.Instances.Where(g => g && Vector3.Distance(g.transform.position, position) <= AreaRange)
.OrderBy(g => Vector3.Distance(g.transform.position, position)).FirstOrDefault();
            var hearth = MarkedNeighbour(fire, mark);
            if (near)
            {
                Add(CheckArea, false, $"a skald already sits {Vector3.Distance(near.transform.position, position):0} m from this fire");
            }
            else if (hearth)
            {
                Add(CheckArea, false, $"the {PieceName(hearth)} {Vector3.Distance(hearth.transform.position, position):0} m away has had its chance today");
            }
            else
            {
                Add(CheckArea, true, $"no other skald and no other hearth that rolled today within {AreaRange:0} m");
            }

            int fireBase = EffectArea.GetBaseValue(position, BaseRange);
            if (fireBase >= BaseValue)
            {
                Add(CheckBase, true, $"{fireBase} base pieces around the fire ({BaseValue} needed)");
            }
            else
            {
                Add(CheckBase, false, $"{BlockBase} – {fireBase} so far");
            }

            if (RaidNear(position))
            {
                Add(CheckRaid, false, BlockRaid);
            }
            else
            {
                Add(CheckRaid, true, "no raid");
            }

            var threat = NearestEnemy(position, out float threatDistance);
            if (threat)
            {
                Add(CheckCreatures, false, $"{threat.GetHoverName()} {threatDistance:0.0} m from the fire – no hostile creature may be within {EnemyRange:0} m");
            }
            else
            {
                Add(CheckCreatures, true, $"nothing within {EnemyRange:0} m keeps him away (deer, hares, a calm Tryffelsvin and the shy Tjäder do not count)");
            }

            if (FindSeat(position, out _, out _))
            {
                Add(CheckSeat, true, "there is room to sit by the fire");
            }
            else
            {
                Add(CheckSeat, false, BlockSeat);
            }

            // The stock is gathered once and read for every dish.
            var wish = player && !NoWishOverride ? Allowed(player, Loot.HomeTier(position)) : null;
            // Gathered only when at least one dish is allowed; with a null stock InStock is false
            // and stocked stays 0.
            var stock = wish != null && wish.Count > 0 ? Stock(player, position) : null;
            int stocked = wish == null ? 0 : wish.Count(e => InStock(e.def.Id, 1, stock));
            if (wish != null && wish.Count > 0)
            {
                Add(CheckWish, true, $"{wish.Count} dishes he could wish for here, {stocked} of them ready to cook from your bag and the chests within " +
                    $"{BaseRange:0} m (those {StockBonus:0}× as often)");
            }
            else
            {
                Add(CheckWish, false, BlockWish);
            }

            // Uses the same area record as TryArrive, so the printed chance is what the next roll
            // would use.
            int misses = Misses(fire);
            float chance = ArrivalChance(misses);
            // The chance line gets a null verdict because it is a probability, not a condition.
            Add(CheckChance, null, ChanceOverride.HasValue
                ? $"{chance:P0} at the next roll (fixed by a test)"
                : misses == 0
                    ? $"{chance:P0} at the next roll; every evening without a guest adds {MissStep:P0}"
                    : $"{chance:P0} at the next roll: {ArriveChance:P0} plus {MissStep:P0} for each of {misses} evening{(misses == 1 ? string.Empty : "s")} without a guest");

            return report;
        }

        /// <summary>One report line: ok, NO, or -- where it cannot say either.</summary>
        public static string ReportLine((string check, bool? ok, string text) line)
            => (line.ok == null ? " -- " : line.ok.Value ? " ok " : " NO ") + " " + line.check + ": " + line.text;

        /// <summary>
        /// Turns the LastKey value into text; 0 and any unknown value read as not recorded.
        /// </summary>
        private static string Outcome(int last)
            => last == LastCame ? "he came" : last == LastLost ? "no guest" : "outcome not recorded";

        /// <summary>
        /// Localised piece name when available, else the prefab name, and "?" for a null component.
        /// </summary>
        public static string PieceName(Component thing)
        {
            var piece = thing ? thing.GetComponent<Piece>() : null;
            return !piece || Localization.instance == null ? thing ? Utils.GetPrefabName(thing.gameObject) : "?" : Localization.instance.Localize(piece.m_name);
        }

        /// <summary>
        /// Matches the owner id against each listed player's character user id, then the server
        /// peer's id; without a match, or without ZNet, a generic phrase is returned.
        /// </summary>
        private static string OwnerName(long owner)
        {
            if (ZNet.instance)
            {
                foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
                {
                    var character = player.m_characterID;
                    if (character.UserID == owner && !string.IsNullOrEmpty(player.m_name))
                    {
                        return player.m_name + "'s game";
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

        /// <summary>
        /// Prefab name and rounded position for the log lines.
        /// </summary>
        private static string Where(Fireplace fire)
        {
            var position = fire.transform.position;
            return $"{Utils.GetPrefabName(fire.gameObject)} bei {position.x:0}/{position.y:0}/{position.z:0}";
        }

        /// <summary>The fires within <see cref="AreaRange"/>, apart from this one. <c>Piece.GetAllPiecesInRadius</c> walks only the loaded pieces, so it is not a census of the world.</summary>
        private static IEnumerable<Fireplace> Neighbours(Fireplace fire)
        {
            // Pieces in radius, filtered to fireplaces other than this one whose network object is
            // valid, so callers can read their ZDO without a null check.
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(fire.transform.position, AreaRange, pieces);
            foreach (var piece in pieces)
            {
                var other = piece ? piece.GetComponent<Fireplace>() : null;
                if (other && other != fire && other.m_nview && other.m_nview.IsValid())
                {
                    yield return other;
                }
            }
        }

        /// <summary>
        /// The first loaded neighbour whose day mark equals today's; null when none has rolled
        /// today.
        /// </summary>
        private static Fireplace MarkedNeighbour(Fireplace fire, int mark)
            => Neighbours(fire).FirstOrDefault(other => other.m_nview.GetZDO().GetInt(DayKey, 0) == mark);

        /// <summary>
        /// ChanceOverride, if set, wins. Negative misses count as zero. Misses of 0, 1, 2 and 3
        /// give 0.30, 0.50, 0.70 and 0.90; from 4 on the chance is 1.
        /// </summary>
        public static float ArrivalChance(int misses)
            => ChanceOverride ?? Mathf.Min(1f, ArriveChance + MissStep * Mathf.Max(0, misses));

        /// <summary>
        /// Zero for a fire without a valid network object. Otherwise it takes the miss count of
        /// whichever fire, this one or a loaded neighbour, holds the latest day mark, so a streak
        /// of empty evenings carries over to the other fires in the area.
        /// </summary>
        public static int Misses(Fireplace fire)
        {
            var nview = fire ? fire.m_nview : null;
            if (!nview || !nview.IsValid())
            {
                return 0;
            }
            int day = nview.GetZDO().GetInt(DayKey, 0);
            int misses = nview.GetZDO().GetInt(MissKey, 0);
            // The record of the most recent roll in the area – this fire's,
            // or one of its neighbours' – is the one that counts.
            foreach (var other in Neighbours(fire))
            {
                var zdo = other.m_nview.GetZDO();
                // Strictly greater, so on equal marks this fire's own count is kept.
                if (zdo.GetInt(DayKey, 0) > day)
                {
                    day = zdo.GetInt(DayKey, 0);
                    misses = zdo.GetInt(MissKey, 0);
                }
            }
            return Mathf.Max(0, misses);
        }

        /// <summary>
        /// Zero for a missing fire or invalid network object, which Outcome reads as not recorded.
        /// </summary>
        public static int LastOutcome(Fireplace fire)
            => fire && fire.m_nview && fire.m_nview.IsValid() ? fire.m_nview.GetZDO().GetInt(LastKey, 0) : 0;

        /// <summary>Clears today's mark, so the fire may roll again.</summary>
        public static void ForgetDay(Fireplace fire)
        {
            if (fire && fire.m_nview && fire.m_nview.IsValid() && fire.m_nview.IsOwner())
            {
                fire.m_nview.GetZDO().Set(DayKey, 0, false);
            }
        }

        // ---- seat --------------------------------------------------------------

        public static bool FindSeat(Vector3 fire, out Vector3 seat, out Quaternion facing)
        {
            // Duplicates EnsureMasks; zero means the masks were never set.
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }
            // Each ring in turn, twelve directions each.
            float angle = UnityEngine.Random.Range(0f, 360f);
            // 30 is used as the water level when there is no zone system.
            float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (float distance in SeatRadii)
            {
                for (int step = 0; step < 12; step++)
                {
                    var direction = Quaternion.Euler(0f, angle + step * 30f, 0f) * Vector3.forward;
                    // Probes from 1.5 m above the candidate down 4 m, so ground from 1.5 m above
                    // to 2.5 m below fire height can be found; the test below then keeps only
                    // ground within 1 m of the fire.
                    if (!Physics.Raycast(fire + direction * distance + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, groundMask))
                    {
                        continue;
                    }
                    // Seat tests: within 1 m of the fire's height, at least 0.1 m above water, not
                    // on a fireplace, a free capsule of radius 0.3 from 0.5 to 1.2 m up, an
                    // unobstructed line at 0.8 m height, and no player within 0.9 m.
                    var ground = hit.point;
                    // Level with the fire, dry, not on the hearth, room to stand,
                    // a clear line to the fire and nobody standing there.
                    if (Mathf.Abs(ground.y - fire.y) <= 1f && ground.y >= water + 0.1f
                        && !hit.collider.GetComponentInParent<Fireplace>()
                        && !Physics.CheckCapsule(ground + Vector3.up * 0.5f, ground + Vector3.up * 1.2f, 0.3f, blockMask)
                        && !Physics.Linecast(fire + Vector3.up * 0.8f, ground + Vector3.up * 0.8f, blockMask)
                        && !Player.IsPlayerInRange(ground, 0.9f))
                    {
                        seat = ground;
                        // Faces back along the search direction, towards the fire.
                        facing = Quaternion.LookRotation(-direction);
                        return true;
                    }
                }
            }
            seat = Vector3.zero;
            facing = Quaternion.identity;
            return false;
        }

        // ---- arrival -----------------------------------------------------------

        /// <summary>The evening roll at one fire: a guest who came, or null.</summary>
        public static GuestVisitor TryArrive(Fireplace fire)
        {
            if (!Ready || !fire || !ZNet.instance || !EnvMan.instance || !IsEvening(Now) || !Enabled)
            {
                return null;
            }
            var nview = fire.m_nview;
            // Repeats most of the gates through ArrivalBlock and also receives the seat found
            // there.
            if (!nview || !nview.IsValid() || !nview.IsOwner() || ArrivalBlock(fire, out Vector3 seat, out Quaternion facing) != null)
            {
                return null;
            }
            LootTier home = Loot.HomeTier(fire.transform.position);
            // Stock near the fire weighs in. With NoWishOverride the wish is null and the method
            // returns below before rolling, leaving the day mark untouched.
            var wish = NoWishOverride ? null : PickWish(Player.m_localPlayer, home, Rng, fire.transform.position);
            if (wish == null)
            {
                if (Reported.Add("kein Wunsch"))
                {
                    Jotunn.Logger.LogWarning($"Skalde: Feuer {Where(fire)}: kein Gericht für die Stufe {home}, dessen Zutaten der Charakter schon "
                        + "gefunden hat – es wird nicht gewürfelt");
                }
                return null;
            }
            ZDO zdo = nview.GetZDO();
            int day = DayOf(Now);
            // The area's count, which may come from a neighbour; the written count below builds on
            // it.
            int misses = Misses(fire);
            float chance = ArrivalChance(misses);
            zdo.Set(DayKey, day + 1, false);
            // A draw at or above the chance is a miss: with chance 0.5, a draw of 0.62 misses and
            // 0.31 brings a guest.
            if (Rng.NextDouble() >= chance)
            {
                zdo.Set(MissKey, misses + 1, false);
                zdo.Set(LastKey, LastLost, false);
                Jotunn.Logger.LogInfo($"Skalde: Tag {day}, Feuer {Where(fire)}: gewürfelt ({chance:P0}) – heute kein Gast");
                return null;
            }
            bool dvergr = Rng.NextDouble() < (DvergrOverride ?? DvergrChance);
            bool herbalist = !dvergr && Rng.NextDouble() < (HerbalistOverride ?? HerbalistChance);
            // A herbalist is given the home tier; skald and dvergr take the tier of the wished
            // dish.
            GuestVisitor guest = Summon(seat, facing, wish.Value.item.Id, herbalist ? home : wish.Value.tier, -1, true, dvergr, herbalist);
            if (!guest)
            {
                // The mark is cleared, but the miss count is not raised, since the roll itself
                // succeeded.
                ForgetDay(fire);
                if (Reported.Add("kein Gast"))
                {
                    Jotunn.Logger.LogWarning($"Skalde: Feuer {Where(fire)}: gewürfelt ({chance:P0}), aber der Gast ließ sich nicht hinsetzen");
                }
                return null;
            }
            zdo.Set(MissKey, 0, false);
            zdo.Set(LastKey, LastCame, false);
            Jotunn.Logger.LogInfo($"Skalde: Tag {day}, Feuer {Where(fire)}: gewürfelt ({chance:P0}) – {guest.DisplayName} sitzt am Feuer, "
                + (guest.Herbalist ? $"kauft Kräuter ({guest.Purse} Münzen)" : "wünscht " + wish.Value.item.Id));
            return guest;
        }

        /// <summary>Places a guest at the seat, walking in from afar when a way is found, else in a puff of smoke.</summary>
        public static GuestVisitor Summon(Vector3 seat, Quaternion facing, string wish, LootTier tier, int look = -1,
            bool walk = false, bool dvergr = false, bool herbalist = false)
        {
            // The tier goes through Loot.Later with the progress tier before use.
            tier = Loot.Later(tier, Loot.ProgressTier());
            // A kind whose prefab is not built falls back: dvergr to skald, herbalist to skald. A
            // herbalist is never combined with a dvergr.
            dvergr &= DvergrReady;
            herbalist &= HerbalistReady && !dvergr;
            string id = dvergr ? DvergrPrefabId : herbalist ? HerbTrade.PrefabId : PrefabId;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(id) : null;
            // No guest without a prefab or a non-empty wish.
            if (!prefab || string.IsNullOrEmpty(wish))
            {
                return null;
            }
            int looks = dvergr ? DvergrLooks.Length : herbalist ? HerbTrade.Looks.Length : Looks.Length;
            var doors = new List<Door>();
            Vector3 from = seat;
            // Walking only when asked and FindApproach finds a start; otherwise from stays at the
            // seat and the guest appears there.
            bool walking = walk && FindApproach(seat, out from, doors);
            GameObject body = walking
                ? UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(Flat(seat - from)))
                : UnityEngine.Object.Instantiate(prefab, seat, facing);
            var guest = body.GetComponent<GuestVisitor>();
            // A negative look draws a random one; any other value wraps, so look 8 of six looks is
            // look 2. A failed Setup destroys the body and returns null.
            if (!guest || !guest.Setup(wish, tier, look < 0 ? Rng.Next(looks) : look % looks, LeaveTime(Now)))
            {
                Jotunn.Logger.LogWarning("Skalde: Gast ohne Netz-Objekt, wieder entfernt");
                UnityEngine.Object.Destroy(body);
                return null;
            }
            if (walking)
            {
                guest.Approach(from, seat, facing, doors);
            }
            else
            {
                // Skipped quietly when the puff could not be found.
                Puff?.Create(seat, facing, null, 1f, -1, default(ZDOID));
            }
            return guest;
        }

        /// <summary>
        /// Horizontal unit vector; (3, 5, 4) becomes (0.6, 0, 0.8), and a nearly vertical or zero
        /// vector becomes forward.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Ray from 2 m above the point down 6 m, finding surfaces from 2 m above to 4 m below it;
        /// otherwise the zone system's ground height, and without that the point's own height.
        /// </summary>
        public static float GroundAt(Vector3 point)
        {
            EnsureMasks();
            if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out RaycastHit floor, 6f, groundMask))
            {
                return floor.point.y;
            }
            return ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        }

        /// <summary>
        /// A starting point on one of <see cref="ApproachRadii"/> from which he can
        /// walk to the seat over dry, even ground; the doors on the way are collected.
        /// </summary>
        public static bool FindApproach(Vector3 seat, out Vector3 from, List<Door> doors)
        {
            EnsureMasks();
            float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            float angle = UnityEngine.Random.Range(0f, 360f);
            var path = new List<Door>();
            foreach (float distance in ApproachRadii)
            {
                for (int step = 0; step < 16; step++)
                {
                    var direction = Quaternion.Euler(0f, angle + step * 22.5f, 0f) * Vector3.forward;
                    // Cleared on each try, so doors from a rejected way never leak into the next.
                    path.Clear();
                    if (ClearWay(seat + direction * distance, seat, water, path, out Vector3 begin))
                    {
                        from = begin;
                        doors.Clear();
                        doors.AddRange(path);
                        return true;
                    }
                }
            }
            from = seat;
            return false;
        }

        /// <summary>
        /// Walks from the start to the seat in ApproachStep samples, failing on water, on steps
        /// above ApproachClimb, or on anything in the way except lockable-free doors and the fire
        /// at the seat. Doors met are collected once each.
        /// </summary>
        private static bool ClearWay(Vector3 from, Vector3 seat, float water, List<Door> doors, out Vector3 begin)
        {
            begin = from;
            // The probe starts 4 m above seat height, so its ray reaches down to seat height;
            // ground lower than that comes from the zone system's fallback in GroundAt.
            begin.y = GroundAt(new Vector3(from.x, seat.y + 4f, from.z));
            if (begin.y < water + 0.2f)
            {
                return false;
            }
            var heading = Flat(seat - begin);
            float length = new Vector3(seat.x - begin.x, 0f, seat.z - begin.z).magnitude;
            // Rounded up, so a 24 m way takes 48 samples and a 0.3 m way one.
            int stepsAlong = Mathf.CeilToInt(length / ApproachStep);
            var last = begin;
            for (int step = 1; step <= stepsAlong; step++)
            {
                float t = step / (float)stepsAlong;
                var at = Vector3.Lerp(begin, seat, t);
                at.y = GroundAt(at);
                // Each sample needs 0.2 m clearance above water and at most ApproachClimb of rise
                // or fall from the previous one.
                if (at.y < water + 0.2f || Mathf.Abs(at.y - last.y) > ApproachClimb)
                {
                    return false;
                }
                foreach (float height in new[] { ApproachClimb, 1.5f })
                {
                    // Knee and chest height.
                    var hits = Physics.RaycastAll(last + Vector3.up * height, heading, Vector3.Distance(Flat2(last), Flat2(at)) + 0.01f, blockMask);
                    foreach (var hit in hits)
                    {
                        // A fireplace within 4 m of the seat on the horizontal plane is the
                        // destination fire or its surround and does not block.
                        if (hit.collider.GetComponentInParent<Fireplace>()
                            && Vector3.Distance(Flat2(hit.point), Flat2(seat)) < 4f)
                        {
                            continue;
                        }
                        var door = hit.collider.GetComponentInParent<Door>();
                        // Anything that is not a door blocks, as does a door needing a key or one
                        // that cannot be closed.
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
                last = at;
            }
            return true;
        }

        /// <summary>
        /// Drops the height for horizontal distances.
        /// </summary>
        private static Vector3 Flat2(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>Sets the layer masks once.</summary>
        private static void EnsureMasks()
        {
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }
        }

        // ---- the reward --------------------------------------------------------

        public static GuestReward RollKind(System.Random rng, bool scrollPossible)
        {
            if (scrollPossible && rng.NextDouble() < ScrollChance)
            {
                return GuestReward.Scroll;
            }
            return rng.NextDouble() < SongChance ? GuestReward.Song : GuestReward.Gift;
        }

        /// <summary>A secret scroll of the tier's pool the player neither carries nor knows, by weight.</summary>
        public static string PickScroll(Player player, LootTier tier, System.Random rng)
        {
            if (!player || !SecretRecipes.Enabled || !ObjectDB.instance)
            {
                return null;
            }
            var carried = new HashSet<string>(player.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab).Select(i => i.m_dropPrefab.name));
            var candidates = new List<(string, int)>();
            foreach (var entry in Elvatec.Content.Biomes.Secrets.PoolFor(tier))
            {
                ScrollDef scroll = Elvatec.Content.Biomes.Secrets.Scrolls.FirstOrDefault(s => s.Id == entry.Item1);
                if (scroll != null && !carried.Contains(scroll.Id) && !player.HaveUniqueKey(scroll.UniqueKey)
                    && !SecretRecipes.Knows(player, scroll) && ObjectDB.instance.GetItemPrefab(scroll.Id))
                {
                    candidates.Add(entry);
                }
            }
            if (candidates.Count == 0)
            {
                return null;
            }
            int draw = rng.Next(candidates.Sum(o => o.Item2));
            foreach (var (id, weight) in candidates)
            {
                draw -= weight;
                if (draw < 0)
                {
                    return id;
                }
            }
            // Reached only if the draw never goes below zero, which the integer draw below the sum
            // rules out unless weights are not positive.
            return candidates[candidates.Count - 1].Item1;
        }

        /// <summary>The loot pool of the highest cache not above the tier.</summary>
        private static LootPool Larder(LootTier tier)
            => LootTables.Caches.Where(c => Loot.TierOfBiome(c.Biome) <= tier)
                .OrderBy(c => Loot.TierOfBiome(c.Biome)).Last().Pool;

        /// <summary>A mead of the next tier up, or of the nearest lower one there is.</summary>
        public static string NextMead(LootTier tier, System.Random rng)
        {
            for (int wanted = Mathf.Min((int)tier + 1, 9); wanted >= 1; wanted--)
            {
                var meads = ContentLoader.Items.Where(def =>
                    def.Drink && def.FermentFrom != null && def.Buff != null && !Loot.IsForbidden(def.Id)
                    && Loot.TierOf(def.Id) == (LootTier)wanted
                    && ContentLoader.GetItem(def.Id) != null).ToList();
                if (meads.Count > 0)
                {
                    return meads[rng.Next(meads.Count)].Id;
                }
            }
            return null;
        }

        /// <summary>
        /// One roll picks the kind: below 0.4 coins, 0.4 to 0.5 an idol, 0.75 and above one or two
        /// meads when any exist. Everything else, and a mead roll without meads, gives two
        /// different larder items.
        /// </summary>
        public static List<(string, int)> RollGift(LootTier tier, System.Random rng)
        {
            var gift = new List<(string, int)>();
            double roll = rng.NextDouble();
            if (roll < 0.4)
            {
                int least = CoinsLeast(tier);
                // Upper bound exclusive in Next, so Mountain's 150 gives 150 to 225 coins (150 × 3
                // / 2 + 1 = 226).
                gift.Add(("Coins", rng.Next(least, least * 3 / 2 + 1)));
                return gift;
            }
            if (roll < 0.4 + IdolChance)
            {
                gift.Add((Refining.IdolFor(tier, rng), 1));
                return gift;
            }
            if (roll >= 0.75)
            {
                string mead = NextMead(tier, rng);
                if (mead != null)
                {
                    // One or two bottles.
                    gift.Add((mead, rng.Next(1, 3)));
                    return gift;
                }
            }
            var entries = Larder(tier).Entries.ToList();
            // At most two picks, each removed after drawing, so both items differ; a pool with one
            // entry gives one item.
            while (gift.Count < 2 && entries.Count > 0)
            {
                float draw = (float)rng.NextDouble() * entries.Sum(e => e.Weight);
                // Starts at the last entry, the fallback when rounding leaves the draw at zero or
                // above.
                int pick = entries.Count - 1;
                for (int i = 0; i < entries.Count; i++)
                {
                    draw -= entries[i].Weight;
                    if (draw < 0f)
                    {
                        pick = i;
                        break;
                    }
                }
                gift.Add((entries[pick].Item, rng.Next(entries[pick].Min, entries[pick].Max + 1)));
                entries.RemoveAt(pick);
            }
            return gift;
        }

        /// <summary>Into the inventory, or dropped in front of the player when it is full.</summary>
        private static void Give(Player player, string item, int amount)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (!prefab || amount <= 0)
            {
                return;
            }
            var added = player.GetInventory().AddItem(item, amount, 1, 0, 0L, string.Empty, false, false);
            if (added != null)
            {
                player.ShowPickupMessage(added, amount);
                return;
            }
            UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity)
                .GetComponent<ItemDrop>()?.SetStack(amount);
        }

        /// <summary>
        /// The scroll is picked first so RollKind knows whether one is possible. Returns the kind
        /// actually given and a description: the scroll id, the song's effect id, or the gift as
        /// "2× Coins, 1× Iron".
        /// </summary>
        public static (GuestReward, string) Reward(Player player, LootTier tier, System.Random rng, GuestVisitor singer)
        {
            string scroll = PickScroll(player, tier, rng);
            GuestReward kind = RewardOverride ?? RollKind(rng, scroll != null);
            // A forced Scroll with no candidate fails both this test and the song test and ends as
            // a gift.
            if (kind == GuestReward.Scroll && scroll != null)
            {
                Give(player, scroll, 1);
                return (GuestReward.Scroll, scroll);
            }
            if (kind == GuestReward.Song)
            {
                int song = rng.Next(Songs.Length);
                // With a singer the song goes through the guest's Sing; without one the buff is
                // applied directly.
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
            return (GuestReward.Gift, string.Join(", ", gift.Select(g => $"{g.Item2}× {g.Item1}")));
        }

        /// <summary>One song at a time: the others are lifted.</summary>
        public static void ApplySong(Player player, int song)
        {
            if (!player || song < 0 || song >= Songs.Length)
            {
                return;
            }
            SE_Stats effect = ContentLoader.GetStatusEffect(Songs[song]);
            if (!effect)
            {
                return;
            }
            SEMan seman = player.GetSEMan();
            foreach (string other in Songs)
            {
                // Status effects are keyed by the stable hash of their id, the same hash used for
                // removal.
                if (other != Songs[song] && seman.HaveStatusEffect(other.GetStableHashCode()))
                {
                    seman.RemoveStatusEffect(other.GetStableHashCode(), true);
                }
            }
            seman.AddStatusEffect(effect, true, 0, 0f, -1);
            if (Localization.instance != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$km_guest_song", Localization.instance.Localize(effect.m_name)), 0, null, false);
            }
        }

        /// <summary>
        /// Takes the first stack whose drop prefab matches the wish; if none is left the player
        /// only sees the gone message. One item is removed before any reward, and the reward's
        /// random draws come from the given seed, so the same seed repeats the same draws.
        /// </summary>
        public static void Serve(Player player, GuestVisitor guest, int seed)
        {
            string wish = guest.Wish;
            var dish = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == wish);
            if (dish == null)
            {
                player.Message(MessageHud.MessageType.Center, "$km_guest_gone", 0, null, false);
                return;
            }
            player.GetInventory().RemoveItem(dish, 1);
            player.ShowRemovedMessage(dish, 1);
            var rng = new System.Random(seed);
            if (guest.Dvergr)
            {
                // A dvergr always answers with a gift; the line index is drawn from 0 to 999 and
                // the first gift's item is passed along.
                guest.Thank(GuestReward.Gift, rng.Next(1000), DvergrGift(player, guest.Tier, rng));
                return;
            }
            var (kind, what) = Reward(player, guest.Tier, rng, guest);
            // The song id goes along for songs only; other kinds pass an empty string.
            guest.Thank(kind, rng.Next(1000), kind == GuestReward.Song ? what : string.Empty);
        }

        // ---- data --------------------------------------------------------------

        public static readonly string[] Songs =
        {
            "KM_SE_SongHearth", "KM_SE_SongRowing", "KM_SE_SongRoad", "KM_SE_SongHunt", "KM_SE_SongKitchen", "KM_SE_SongLullaby",
        };

        /// <summary>
        /// Offers of one trader: item, price and stack; the first element of the Dverger entry in
        /// DvergrShops.
        /// </summary>
        public static readonly TraderOfferDef[] DvergerMain =
        {
            D("Dverger", "YggdrasilWood", 30, 10), D("Dverger", "BlackMarble", 50, 10), D("Dverger", "Resin", 20, 20),
            D("Dverger", "Tar", 50, 10), D("Dverger", "Iron", 75, 5), D("Dverger", "Sap", 50, 5),
            D("Dverger", "LinenThread", 75, 5), D("Dverger", "Carapace", 125, 5), D("Dverger", "Softtissue", 100, 5),
            D("Dverger", "Wisp", 45, 3),
        };
        /// <summary>
        /// Refers to the same array as DvergerMain, not a copy.
        /// </summary>
        public static readonly TraderOfferDef[] DvergerMainList = DvergerMain;
        /// <summary>
        /// Second half of the Dverger shop pair.
        /// </summary>
        public static readonly TraderOfferDef[] DvergerRare =
        {
            D("Dverger", "MechanicalSpring", 150, 1), D("Dverger", "CeramicPlate", 150, 3), D("Dverger", "JuteRed", 120, 3),
            D("Dverger", "ScaleHide", 120, 2), D("Dverger", "KM_MarrowBones", 120, 4), D("Dverger", "KM_FrostTrollHeart", 250, 1),
            D("Dverger", "BlackCore", 1000, 1), D("Dverger", "Bilebag", 200, 1), D("Dverger", "Mandible", 180, 2),
            D("Dverger", "JuteBlue", 150, 3), D("Dverger", "BlackMetal", 150, 5), D("Dverger", "Thunderstone", 100, 1),
        };
        public static readonly TraderOfferDef[] DvergerMageMain =
        {
            D("DvergerMage", "Eitr", 200, 5), D("DvergerMage", "Softtissue", 100, 5), D("DvergerMage", "Sap", 50, 5),
            D("DvergerMage", "Wisp", 45, 3), D("DvergerMage", "Guck", 50, 5), D("DvergerMage", "Root", 50, 5),
            D("DvergerMage", "Thistle", 50, 10), D("DvergerMage", "YggdrasilWood", 30, 10), D("DvergerMage", "LinenThread", 75, 5),
            D("DvergerMage", "Resin", 20, 20),
        };
        /// <summary>
        /// Refers to the same array as DvergerMageMain.
        /// </summary>
        public static readonly TraderOfferDef[] DvergerMageMainList = DvergerMageMain;
        public static readonly TraderOfferDef[] DvergerMageRare =
        {
            D("DvergerMage", "Eitr", 600, 20), D("DvergerMage", "MushroomMagecap", 100, 5), D("DvergerMage", "MushroomJotunPuffs", 100, 5),
            D("DvergerMage", "KM_FireweedHoney", 150, 3), D("DvergerMage", "KM_HoneyHoneydew", 180, 3), D("DvergerMage", "CelestialFeather", 300, 1),
            D("DvergerMage", "KM_LeviathanPearl", 400, 1), D("DvergerMage", "RoyalJelly", 150, 3), D("DvergerMage", "KM_Truffles", 120, 5),
            D("DvergerMage", "KM_GlowMoss", 100, 5), D("DvergerMage", "KM_YggaBuds", 100, 5), D("DvergerMage", "KM_YggSpice", 120, 3),
            D("DvergerMage", "KM_HareFoot", 250, 1),
        };
        public static readonly TraderOfferDef[] FireMageMain =
        {
            D("DvergerMageFire", "Coal", 40, 20), D("DvergerMageFire", "SurtlingCore", 150, 3), D("DvergerMageFire", "Resin", 20, 20),
            D("DvergerMageFire", "Tar", 50, 10), D("DvergerMageFire", "Eitr", 200, 5), D("DvergerMageFire", "Sap", 50, 5),
        };
        public static readonly TraderOfferDef[] FireMageRare =
        {
            D("DvergerMageFire", "SurtlingCore", 400, 10), D("DvergerMageFire", "Obsidian", 100, 10), D("DvergerMageFire", "KM_MeadEmber", 150, 2),
            D("DvergerMageFire", "KM_FireweedHoney", 150, 3, AfterQueen), D("DvergerMageFire", "KM_FireMorels", 150, 5, AfterQueen),
            D("DvergerMageFire", "KM_EmberPepper", 150, 5, AfterQueen), D("DvergerMageFire", "Thunderstone", 100, 1),
        };
        public static readonly TraderOfferDef[] IceMageMain =
        {
            D("DvergerMageIce", "FreezeGland", 100, 5), D("DvergerMageIce", "Obsidian", 100, 10), D("DvergerMageIce", "Crystal", 75, 5),
            D("DvergerMageIce", "WolfFang", 75, 5), D("DvergerMageIce", "Eitr", 200, 5), D("DvergerMageIce", "WolfHairBundle", 60, 5),
        };
        public static readonly TraderOfferDef[] IceMageRare =
        {
            D("DvergerMageIce", "FreezeGland", 250, 10), D("DvergerMageIce", "Crystal", 150, 10), D("DvergerMageIce", "MeadFrostResist", 120, 2),
            D("DvergerMageIce", "KM_HoneyFrost", 150, 3, AfterFader), D("DvergerMageIce", "KM_PineNuts", 150, 5, AfterFader),
            D("DvergerMageIce", "KM_Angelica", 150, 3, AfterFader), D("DvergerMageIce", "TrophyCultist", 200, 1),
        };
        public static readonly TraderOfferDef[] SupportMageMain =
        {
            D("DvergerMageSupport", "Honey", 60, 10), D("DvergerMageSupport", "Dandelion", 40, 10), D("DvergerMageSupport", "Thistle", 50, 10),
            D("DvergerMageSupport", "Bloodbag", 90, 3), D("DvergerMageSupport", "KM_Yarrow", 60, 6), D("DvergerMageSupport", "Eitr", 200, 5),
        };
        public static readonly TraderOfferDef[] SupportMageRare =
        {
            D("DvergerMageSupport", "RoyalJelly", 150, 3), D("DvergerMageSupport", "KM_HoneyHoneydew", 180, 3), D("DvergerMageSupport", "MeadHealthMajor", 200, 2),
            D("DvergerMageSupport", "KM_MeadYarrow", 120, 2), D("DvergerMageSupport", "KM_Elderberries", 80, 6),
            D("DvergerMageSupport", "KM_FireweedHoney", 150, 3, AfterQueen), D("DvergerMageSupport", "MeadEitrLingering", 250, 2),
        };
        public static readonly TraderOfferDef[] ArbalestMain =
        {
            D("DvergerArbalest", "BoltIron", 100, 20), D("DvergerArbalest", "BoltBlackmetal", 160, 20), D("DvergerArbalest", "Feathers", 50, 10),
            D("DvergerArbalest", "FineWood", 40, 10), D("DvergerArbalest", "LinenThread", 75, 5), D("DvergerArbalest", "Iron", 75, 5),
        };
        public static readonly TraderOfferDef[] ArbalestRare =
        {
            D("DvergerArbalest", "BoltCarapace", 240, 20), D("DvergerArbalest", "ArrowCarapace", 240, 20), D("DvergerArbalest", "BlackMetal", 150, 5),
            D("DvergerArbalest", "MechanicalSpring", 150, 1), D("DvergerArbalest", "JuteRed", 120, 3), D("DvergerArbalest", "Carapace", 125, 5),
            D("DvergerArbalest", "KM_MeadUllr", 150, 2),
        };
        public static readonly TraderOfferDef[] AshlandsMain =
        {
            D("DvergerAshlands", "Grausten", 50, 10), D("DvergerAshlands", "Vineberry", 75, 5), D("DvergerAshlands", "Fiddleheadfern", 75, 5),
            D("DvergerAshlands", "MushroomSmokePuff", 75, 5), D("DvergerAshlands", "CharredBone", 60, 5), D("DvergerAshlands", "KM_EmberPepper", 100, 5),
        };
        public static readonly TraderOfferDef[] AshlandsRare =
        {
            D("DvergerAshlands", "AskHide", 120, 3), D("DvergerAshlands", "CelestialFeather", 300, 1), D("DvergerAshlands", "MorgenSinew", 250, 2),
            D("DvergerAshlands", "BoneMawSerpentMeat", 200, 2), D("DvergerAshlands", "KM_FireMorels", 100, 5), D("DvergerAshlands", "KM_FireweedHoney", 150, 3),
            D("DvergerAshlands", "MoltenCore", 600, 1, AfterFader),
        };
        public static readonly TraderOfferDef[] DeepNorthMain =
        {
            D("DvergerDeepNorth", "KM_SeaBuckthorn", 100, 5), D("DvergerDeepNorth", "KM_PineNuts", 100, 5), D("DvergerDeepNorth", "KM_Angelica", 100, 3),
            D("DvergerDeepNorth", "SealBlubber", 90, 3), D("DvergerDeepNorth", "KM_Chaga", 120, 2), D("DvergerDeepNorth", "Coal", 40, 20),
        };
        public static readonly TraderOfferDef[] DeepNorthRare =
        {
            D("DvergerDeepNorth", "KM_SealLiver", 150, 2), D("DvergerDeepNorth", "KM_MarrowBones", 120, 4), D("DvergerDeepNorth", "KM_FrostTrollHeart", 250, 1),
            D("DvergerDeepNorth", "KM_HoneyFrost", 150, 3), D("DvergerDeepNorth", "KM_MooseNose", 200, 1), D("DvergerDeepNorth", "KM_MeadYmir", 300, 2),
            D("DvergerDeepNorth", "KM_PenguinDown", 150, 3),
        };

        /// <summary>
        /// Trader prefab name to its pair of offer lists, main first and rare second; Set.Offers
        /// flattens every pair into one array.
        /// </summary>
        public static readonly Dictionary<string, (TraderOfferDef[], TraderOfferDef[])> DvergrShops =
            new Dictionary<string, (TraderOfferDef[], TraderOfferDef[])>
            {
                ["Dverger"] = (DvergerMain, DvergerRare),
                ["DvergerMage"] = (DvergerMageMain, DvergerMageRare),
                ["DvergerMageFire"] = (FireMageMain, FireMageRare),
                ["DvergerMageIce"] = (IceMageMain, IceMageRare),
                ["DvergerMageSupport"] = (SupportMageMain, SupportMageRare),
                ["DvergerArbalest"] = (ArbalestMain, ArbalestRare),
                ["DvergerAshlands"] = (AshlandsMain, AshlandsRare),
                ["DvergerDeepNorth"] = (DeepNorthMain, DeepNorthRare),
            };

        /// <summary>
        /// The content set registered for the guest: one buff per song id, in the order of Songs,
        /// and every dvergr offer.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Wandering skald",
            Buffs = new BuffDef[]
            {
                Elvatec.Content.Biomes.Make.Buff(Songs[0], "Eldkväde", "The lay of the hearth fire, sung low. +10 % health regeneration.", 20f,
                    "KM_Scroll_Saehrimnir", null, se => se.m_healthRegenMultiplier = 1.1f),
                Elvatec.Content.Biomes.Make.Buff(Songs[1], "Roddarvisa", "A rowing song – your arms remember the beat. +10 % stamina regeneration.", 15f,
                    "KM_Scroll_Sleipnir", null, se => se.m_staminaRegenMultiplier = 1.1f),
                Elvatec.Content.Biomes.Make.Buff(Songs[2], "Vandringsvisa", "A walking song for long roads. Running costs 15 % less stamina.", 20f,
                    "KM_Scroll_Volva", null, se => se.m_runStaminaDrainModifier = -0.15f),
                Elvatec.Content.Biomes.Make.Buff(Songs[3], "Jaktvisa", "The hunter's verse, sung under the breath. Bows +10, Sneak +10.", 15f,
                    "KM_Scroll_Skadi", null, se =>
                    {
                        // Two skill modifiers at once, Bows and Sneak at +10 each.
                        se.m_skillLevel = Skills.SkillType.Bows;
                        se.m_skillLevelModifier = 10f;
                        se.m_skillLevel2 = Skills.SkillType.Sneak;
                        se.m_skillLevelModifier2 = 10f;
                    }),
                Elvatec.Content.Biomes.Make.Buff(Songs[4], "Kokvisa", "A kitchen ditty with far too many verses. Cooking +10, Farming +10.", 20f,
                    "KM_Scroll_Loki", null, se =>
                    {
                        // Cooking and Farming, +10 each.
                        se.m_skillLevel = Skills.SkillType.Cooking;
                        se.m_skillLevelModifier = 10f;
                        se.m_skillLevel2 = Skills.SkillType.Farming;
                        se.m_skillLevelModifier2 = 10f;
                    }),
                Lullaby(),
            },
            Offers = DvergrShops.Values.SelectMany(shop => shop.Item1.Concat(shop.Item2)).ToArray(),
        };

        /// <summary>
        /// Six skald looks; NameToken indexes this table by position. Two entries set Model to 1,
        /// the rest keep 0.
        /// </summary>
        public static readonly Look[] Looks =
        {
            new Look { Name = "Bragi the wanderer", Hair = "Hair5", Beard = "Beard5", HairColor = new Vector3(0.82f, 0.8f, 0.76f), Cape = "CapeTrollHide", Chest = "ArmorTunic1", Legs = "ArmorLeatherLegs", Hand = "Tankard" },
            new Look { Name = "Egil Half-a-verse", Hair = "Hair7", Beard = "Beard2", HairColor = new Vector3(0.78f, 0.38f, 0.16f), Cape = "CapeDeerHide", Chest = "ArmorLeatherChest", Legs = "ArmorLeatherLegs" },
            new Look { Name = "Jorunn Skald-maiden", Model = 1, Hair = "Hair1", HairColor = new Vector3(0.95f, 0.8f, 0.45f), Cape = "CapeLinen", Chest = "ArmorDress3", Hand = "Tankard" },
            new Look { Name = "Starkad the hoarse", Hair = "Hair10", Beard = "Beard10", HairColor = new Vector3(0.3f, 0.24f, 0.18f), Helmet = "HelmetHat5", Cape = "CapeDeerHide", Chest = "ArmorRagsChest", Legs = "ArmorRagsLegs", Hand = "Tankard" },
            new Look { Name = "Gunnlaug Worm-tongue", Hair = "Hair12", Beard = "Beard7", HairColor = new Vector3(0.9f, 0.72f, 0.4f), Helmet = "HelmetHat3", Cape = "CapeLinen", Chest = "ArmorTunic5", Legs = "ArmorLeatherLegs" },
            new Look { Name = "Thorhild Nine-songs", Model = 1, Hair = "Hair3", HairColor = new Vector3(0.6f, 0.25f, 0.14f), Helmet = "HelmetTrollLeather", Cape = "CapeDeerHide", Chest = "ArmorTunic7", Legs = "ArmorLeatherLegs" },
        };

        /// <summary>
        /// Pools of lines keyed by situation, turned into tokens as km_guest_{pool}_{index} by
        /// AddTranslations; $1, $2 and $3 are placeholders for values passed in where a line is
        /// shown.
        /// </summary>
        public static readonly Dictionary<string, string[]> Lines = new Dictionary<string, string[]>
        {
            ["arrive"] = new[]
            {
                "Hail the hearth! May an old skald warm his bones by your fire?",
                "I followed the smoke. Smoke means supper, and supper means friends.",
                "Peace on this house. I carry no axe – only verses, and those rarely kill.",
                "A fire and a roof! Odin himself has slept under worse.",
                "Don't get up. I have walked from the last fjord and I sit down quickly.",
            },
            ["wish"] = new[]
            {
                "I have dreamt of $1 since the last full moon. Set one before me and you shall not regret it.",
                "One wish, friend: $1. My belly has composed three stanzas about it already.",
                "If there were $1 in this hall, I would praise your kitchen in every mead hall from here to Uppsala.",
                "A skald sings poorly on an empty stomach. Bring me $1 and we shall see what I remember.",
            },
            ["again"] = new[]
            {
                "$1. I said it slowly the first time, too. $2, at the $3 – any cook can do it.",
                "Still $1. A skald's wishes rhyme, but they do not change. You need $2 and the $3.",
                "My heart is set on $1. So, sadly, is my stomach. $2, at the $3 – I could almost cook it myself.",
            },
            ["wrong"] = new[]
            {
                "Kind of you – but that is not $1. Keep it, you look hungry.",
                "A fine thing, no doubt. It is not $1.",
                "Close. Not very close, but I admire the nerve. I asked for $1.",
            },
            ["full"] = new[]
            {
                "One supper is plenty. I am a skald, not a troll.",
                "Not another bite. Verses come out badly when the belt is tight.",
            },
            ["gift"] = new[]
            {
                "Ahh. Just as it should be. Take this – it only weighs down my pack.",
                "That was worth the walk. Here, something from the road.",
                "I shall remember this hall. Hold out your hands – no, both of them.",
            },
            ["scroll"] = new[]
            {
                "By Bragi's beard, that was good. A secret for a supper – read this when no one is looking.",
                "A meal like that deserves a secret. This scroll has travelled further than I have.",
            },
            ["song"] = new[]
            {
                "That loosened my tongue! Sit down, all of you – this one is called $1.",
                "Now I remember the words. Listen: $1.",
                "A full belly sings best. For this hall: $1.",
            },
            ["leave"] = new[]
            {
                "Morning already, and no $1. I shall put it in a verse – a short one.",
                "The sun is up and my belly is not full. Such is the road. Farewell.",
                "No matter. The saga of the hungry skald has many chapters.",
            },
            ["dvergr_arrive"] = new[]
            {
                "Hah! A fire, a roof, and nobody shooting at me. Dvergr luck, finally.",
                "Greetings, surface-dweller! I followed my nose up out of the mist. My nose is very rarely wrong.",
                "Do not mind me, I only came up for air. Proper air. Down there it is mostly fog and bad decisions.",
            },
            ["dvergr_wish"] = new[]
            {
                "$1! I smelled $1 three valleys away. Bring me $1 and I will empty my pockets for you.",
                "You know what we do not have under the mist? $1. One plate, friend, and you shall see dvergr gratitude.",
                "My cousin swore by $1. My cousin also swore at seekers, but he was right about the $1.",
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
                "If you ever go down there: bring a lantern, bring a friend, bring a friend with a lantern.",
            },
            ["dvergr_again"] = new[]
            {
                "Still $1, friend. A dvergr's appetite is like a dvergr's grudge: it does not change. $2, at the $3 – off you go!",
                "$1. I said it before, I will say it again, I will say it in my sleep. $2 and the $3, that is the whole secret.",
            },
            ["dvergr_wrong"] = new[]
            {
                "That? No, no. $1, I said. My stomach has a very specific map.",
                "Kind of you, but I asked for $1. A dvergr keeps his word and his menu.",
            },
            ["dvergr_full"] = new[]
            {
                "Stuffed like a sap barrel. Thank you, thank you, no more.",
                "If I eat another bite I will have to be rolled back into the mist.",
            },
            ["dvergr_leave"] = new[]
            {
                "The sun is up and the mist is calling. No $1 tonight – well, there will be other fires.",
                "Morning already? Then down I go, hungry but wiser. Next time: $1!",
            },
            ["dvergr_ouch"] = new[]
            {
                "Ow! Fine, fine, I know when I am not wanted. Usually.",
                "Hey! I came in peace and I leave in a hurry!",
            },
            ["dvergr_door"] = new[]
            {
                "A door! We have doors too, but ours are made of stone and grudges.",
                "Knock knock, dvergr coming through – mind the beard!",
            },
            ["herb_arrive"] = new[]
            {
                "Good evening! Mind if a herb-wife warms her feet? My basket is light tonight, and my purse is heavy.",
                "Ah, a fire and a full larder – I can smell it from the path. I buy what grows wild, friend.",
                "Peace on this hearth. I carry roots, leaves and a purse of silver. The purse is for you.",
            },
            ["herb_wish"] = new[]
            {
                "Tonight I pay double for $1. Anything else that grows wild I buy too – show me your baskets!",
                "$1 – that is what the markets in the south cry for. Double price, friend. And every other wild herb as well.",
            },
            ["herb_again"] = new[]
            {
                "Double for $1, the fair price for anything else that grows wild. I still have $2 coins.",
                "$2 coins left in my purse. For $1 I pay twice over – the rest, fair and square.",
            },
            ["herb_wrong"] = new[]
            {
                "$1? Lovely, I am sure. But I only buy what grows wild.",
                "No, no – roots, leaves, berries, mushrooms. $1 stays with you.",
            },
            ["herb_sold"] = new[]
            {
                "$1 – fresh and fragrant. Here are $2 coins.",
                "Into the basket with $1! $2 coins, counted twice.",
                "A fine bundle: $1. That makes $2 coins for you.",
            },
            ["herb_extra"] = new[]
            {
                "And something from my basket: $1.",
                "Here – $1 from my basket, for a good customer.",
                "Take $1 as well. Plant it, use it, you will see.",
            },
            ["herb_broke"] = new[]
            {
                "Ah – that is more than I can pay. I have only $1 coins left.",
                "My purse is not that deep tonight: $1 coins, no more.",
            },
            ["herb_full"] = new[]
            {
                "Not a coin left, friend – keep the rest for next time.",
                "My basket is full and my purse is empty. Another evening!",
            },
            ["herb_gift"] = new[]
            {
                "That was my last coin – and my basket is fuller than ever. Thank you, friend!",
                "Empty purse, heavy basket: the best kind of evening. Farewell!",
            },
            ["herb_leave"] = new[]
            {
                "Morning already. I must be at the market before the herbs wilt. Farewell!",
                "The sun is up and the dew is on the leaves – the best time to pick. Off I go.",
            },
            ["herb_ouch"] = new[]
            {
                "Ow! I came to buy, not to be thrashed!",
                "Keep your herbs, then!",
            },
            ["herb_door"] = new[]
            {
                "A door! I'll let myself in – mind my basket.",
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
                "They say a skald comes by these fires too. He never pays for anything.",
            },
            ["door"] = new[]
            {
                "Hello, house! I'll let myself in.",
                "Knock, knock – the skald is here, and the skald is hungry.",
                "A door! How civilised. Don't get up, I know the way.",
            },
            ["ouch"] = new[]
            {
                "Ow! The critics here are harsh.",
                "A simple 'no' would have done!",
            },
            ["idle"] = new[]
            {
                "Did I tell you about the troll who collected spoons? No? Good.",
                "A nice fire. I have seen bigger, but those were mostly halls.",
                "Hugin and I do not speak. Artistic differences.",
                "I once rhymed 'Yggdrasil' on purpose. They still talk about it.",
                "Haldor owes me for a drinking song. Do not mention it to him.",
                "Hmm-hmm ... $1 ... hmm.",
            },
        };

        /// <summary>
        /// Int keys on each fire's ZDO: the day mark (day plus one of the last roll), the count of
        /// evenings without a guest, and the last outcome.
        /// </summary>
        private static readonly int DayKey = "KM_guestDay".GetStableHashCode();
        private static readonly int MissKey = "KM_guestMiss".GetStableHashCode();
        private static readonly int LastKey = "KM_guestLast".GetStableHashCode();

        /// <summary>
        /// Six dvergr looks, indexed by DvergrNameToken.
        /// </summary>
        public static readonly DvergrLook[] DvergrLooks =
        {
            new DvergrLook { Name = "Grimbold Root-tapper", Hair = "DvergerHairMale", Suit = "DvergerSuitArbalest" },
            new DvergrLook { Name = "Ketill Mistwalker", Hair = "DvergerHairMale_Redbeard", Suit = "DvergerSuitIce" },
            new DvergrLook { Name = "Brokka Lantern-bearer", Hair = "DvergerHairFemale", Suit = "DvergerSuitFire" },
            new DvergrLook { Name = "Durni Sap-sniffer", Hair = "DvergerHairMale", Suit = "DvergerSuitSupport" },
            new DvergrLook { Name = "Hildra Black-marble", Hair = "DvergerHairFemale_Redhair", Suit = "DvergerSuitArbalest" },
            new DvergrLook { Name = "Fjalar Gearwright", Hair = "DvergerHairMale_Redbeard", Suit = "DvergerSuitFire" },
        };

        /// <summary>
        /// Item, least and most amount (both inclusive in DvergrGift), and the spoken line stored
        /// under the item's gift token.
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
            ("Sap", 1, 2, "Sap from the great roots. Sticky. Very sticky. Do not lick it. I licked it."),
        };

        /// <summary>
        /// Lowest tier at which each station or raw item is at hand; KitchenTier treats anything
        /// not listed here, and without a definition, as Meadows.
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
            ["piece_oven"] = LootTier.Plains,
        };

        /// <summary>
        /// KitchenTier's memo, kept for the session and never cleared.
        /// </summary>
        private static readonly Dictionary<string, LootTier> KitchenTiers = new Dictionary<string, LootTier>();

        /// <summary>
        /// One skald's appearance; null strings mean that slot is not set.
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
        /// A dvergr's name, hair and suit prefab names.
        /// </summary>
        internal sealed class DvergrLook
        {
            public string Name;
            public string Hair;
            public string Suit;
        }

        /// <summary>
        /// One way of producing an item: the station, the inputs with their counts per batch,
        /// whether any single input suffices, and how many items one batch yields.
        /// </summary>
        private sealed class Making
        {
            public string Station;
            public (string, int)[] Inputs;
            public bool AnyOne;
            /// <summary>
            /// Cooking and milling keep this default of one.
            /// </summary>
            public int Yield = 1;
        }
    }
}
