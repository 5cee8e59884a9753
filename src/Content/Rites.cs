/*
 * Pays trophy bounties at one trader, turns gifts burnt at wood fires into tiered armor buffs,
 * speeds or restores planted crops with bone meal, and hides a player from some creature kinds for
 * a while. TryBounty, TryOffer and TryFertilize return true when they don't apply and false once
 * they handle an attempt, setting result first, while TryAccelerateGrowth returns false when it
 * doesn't apply and true once handled. Offers remove the gift on the offering client, then
 * broadcast a routed RPC, so RegisterRpc must have run for RPC_Frith to bless anyone. Fertilizing,
 * growth bonuses and charms keep their state in ZDO values under hashed keys, so other peers see
 * the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static Elvatec.Content.Biomes.Make;

namespace Elvatec.Content
{
    // Rites by biome: Haldor pays coins for trophies, gifts burnt at a wood fire grant a Frith
    // whose armor follows the gift's tier and never replaces a higher one, bone meal makes
    // planted bushes and fruit trees bear again or grow faster, and two charms keep the dead
    // or the wood creatures from noticing you until you strike.
    internal static class Rites
    {
        // ---------------------------------------------------------------- hunting

        internal sealed class Hunt
        {
            /// <summary>
            /// Prefab name and key of HuntByItem; a repeated trophy makes ToDictionary throw while
            /// the class is initialized.
            /// </summary>
            public string Trophy;
            public LootTier Tier;
            /// <summary>
            /// Zero means no own price, so BountyOf falls back to BountyByTier.
            /// </summary>
            public int Coins;
        }

        /// <summary>
        /// A burnt offering: Amount of Item at a hearth grants the Frith of Tier.
        /// </summary>
        internal sealed class Gift
        {
            public string Item;
            /// <summary>
            /// Compared against an inventory count by the item's shared name, so every stack with
            /// that name adds to it.
            /// </summary>
            public int Amount;
            public LootTier Tier;
        }

        // Coins per trophy by tier, used when a hunt names no price of its own.
        public static readonly Dictionary<LootTier, int> BountyByTier = new Dictionary<LootTier, int>()
        {
            { LootTier.Meadows, 3 },
            { LootTier.BlackForest, 5 },
            { LootTier.Ocean, 8 },
            { LootTier.Swamp, 8 },
            { LootTier.Mountain, 12 },
            { LootTier.Plains, 16 },
            { LootTier.Mistlands, 22 },
            { LootTier.Ashlands, 30 },
            { LootTier.DeepNorth, 40 },
        };

        /// <summary>
        /// Compared with the trader's object name once "(Clone)" is stripped and the result
        /// trimmed.
        /// </summary>
        private const string HaldorName = "Haldor";
        /// <summary>
        /// Routed RPC name used both in RegisterRpc and in TryOffer; it carries the fire position
        /// and the tier as an int.
        /// </summary>
        private const string FrithRpc = "KM_Frith";
        /// <summary>
        /// Prefab name that a fireplace's fuel item must have to count as a hearth.
        /// </summary>
        private const string FireFuel = "Wood";

        /// <summary>
        /// Every trophy here also becomes a one-item gift of the same tier in GiftByItem, so
        /// burning a single trophy at a hearth grants that tier's Frith.
        /// </summary>
        public static readonly Hunt[] Hunts = new Hunt[]
        {
            // Meadows
            H("TrophyBoar", LootTier.Meadows),
            H("TrophyDeer", LootTier.Meadows),
            H("TrophyNeck", LootTier.Meadows),

            // Black Forest
            H("TrophyGreydwarf", LootTier.BlackForest),
            H("TrophyGreydwarfBrute", LootTier.BlackForest),
            H("TrophyGreydwarfShaman", LootTier.BlackForest),
            H("TrophySkeleton", LootTier.BlackForest),
            H("TrophySkeletonPoison", LootTier.BlackForest),
            H("TrophyGhost", LootTier.BlackForest),
            H("TrophyBjorn", LootTier.BlackForest, 8),
            H("TrophyFrostTroll", LootTier.BlackForest, 10),
            H("TrophySkeletonHildir", LootTier.BlackForest, 60),

            // Ocean
            H("TrophySerpent", LootTier.Ocean, 30),

            // Swamp
            H("TrophyDraugr", LootTier.Swamp),
            H("TrophyDraugrElite", LootTier.Swamp, 12),
            H("TrophyBlob", LootTier.Swamp),
            H("TrophyLeech", LootTier.Swamp),
            H("TrophySurtling", LootTier.Swamp),
            H("TrophyWraith", LootTier.Swamp, 12),
            H("TrophyWrithan", LootTier.Swamp, 12),
            H("TrophyAbomination", LootTier.Swamp, 15),
            H("TrophyKvastur", LootTier.Swamp, 80),

            // Mountain
            H("TrophyWolf", LootTier.Mountain),
            H("TrophyFenring", LootTier.Mountain, 16),
            H("TrophyHatchling", LootTier.Mountain),
            H("TrophyUlv", LootTier.Mountain),
            H("TrophyCultist", LootTier.Mountain, 16),
            H("TrophySGolem", LootTier.Mountain, 25),
            H("TrophyCultist_Hildir", LootTier.Mountain, 120),

            // Plains
            H("TrophyGoblin", LootTier.Plains),
            H("TrophyGoblinShaman", LootTier.Plains),
            H("TrophyGoblinBrute", LootTier.Plains, 24),
            H("TrophyDeathsquito", LootTier.Plains),
            H("TrophyLox", LootTier.Plains, 20),
            H("TrophyGrowth", LootTier.Plains),
            H("TrophyBjornUndead", LootTier.Plains, 20),
            H("TrophyGoblinBruteBrosShaman", LootTier.Plains, 180),
            H("TrophyGoblinBruteBrosBrute", LootTier.Plains, 180),

            // Mistlands
            H("TrophySeeker", LootTier.Mistlands),
            H("TrophySeekerBrute", LootTier.Mistlands, 30),
            H("TrophyTick", LootTier.Mistlands),
            H("TrophyGjall", LootTier.Mistlands, 40),
            H("TrophyHare", LootTier.Mistlands),
            H("TrophyDvergr", LootTier.Mistlands),

            // Ashlands
            H("TrophyAsksvin", LootTier.Ashlands),
            H("TrophyBlob_Lava", LootTier.Ashlands),
            H("TrophyVolture", LootTier.Ashlands),
            H("TrophyCharredArcher", LootTier.Ashlands),
            H("TrophyCharredMage", LootTier.Ashlands),
            H("TrophyCharredMelee", LootTier.Ashlands),
            H("TrophyMorgen", LootTier.Ashlands, 60),
            H("TrophyFallenValkyrie", LootTier.Ashlands, 60),
            H("TrophyBonemawSerpent", LootTier.Ashlands, 60),

            // Deep North
            H("TrophySeal", LootTier.DeepNorth),
            H("TrophyElaking", LootTier.DeepNorth),
            H("TrophyMole", LootTier.DeepNorth),
            H("TrophyBarka", LootTier.DeepNorth),
            H("TrophyBlob_Morkhalla", LootTier.DeepNorth),
            H("TrophyJotunWarrior", LootTier.DeepNorth),
            H("TrophyJotunWitch", LootTier.DeepNorth),
            H("TrophyMoose", LootTier.DeepNorth),
        };

        /// <summary>
        /// Leaving coins at 0 makes the trophy pay its tier's price.
        /// </summary>
        private static Hunt H(string trophy, LootTier tier, int coins = 0)
        {
            return new Hunt() { Trophy = trophy, Tier = tier, Coins = coins };
        }

        // ---------------------------------------------------------------- gifting

        private static readonly LootTier[] AllTiers = (LootTier[])Enum.GetValues(typeof(LootTier));

        /// <summary>
        /// Must hold every LootTier value, because Set indexes it for each value of AllTiers and a
        /// missing key throws KeyNotFoundException during static initialization.
        /// </summary>
        private static readonly Dictionary<LootTier, string> FrithNames = new Dictionary<LootTier, string>()
        {
            { LootTier.Meadows, "the Meadows" },
            { LootTier.BlackForest, "the Black Forest" },
            { LootTier.Ocean, "the sea" },
            { LootTier.Swamp, "the Swamp" },
            { LootTier.Mountain, "the Mountains" },
            { LootTier.Plains, "the Plains" },
            { LootTier.Mistlands, "the Mistlands" },
            { LootTier.Ashlands, "the Ashlands" },
            { LootTier.DeepNorth, "the Deep North" },
        };

        /// <summary>
        /// Armor added by each tier's buff; like FrithNames it must cover every LootTier. A Plains
        /// gift, for example, gives +6 armor.
        /// </summary>
        public static readonly Dictionary<LootTier, int> FrithArmor = new Dictionary<LootTier, int>()
        {
            { LootTier.Meadows, 2 },
            { LootTier.BlackForest, 3 },
            { LootTier.Ocean, 4 },
            { LootTier.Swamp, 4 },
            { LootTier.Mountain, 5 },
            { LootTier.Plains, 6 },
            { LootTier.Mistlands, 7 },
            { LootTier.Ashlands, 8 },
            { LootTier.DeepNorth, 10 },
        };

        /// <summary>
        /// Buff duration in minutes, handed to Buff for every Frith.
        /// </summary>
        public const float FrithMinutes = 20f;
        /// <summary>
        /// Largest distance between a player and the fire's position at which RPC_Frith still
        /// blesses that player.
        /// </summary>
        public const float FrithRange = 10f;

        /// <summary>
        /// Builds one buff per LootTier value, with the id from FrithId and the tier's armor.
        /// Static initializers run in text order, so AllTiers, FrithNames and FrithArmor must stay
        /// declared above this field or they would still be null here.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet()
        {
            Name = "Rites",
            Buffs = AllTiers.Select(tier => Buff(FrithId(tier), "Frith of " + FrithNames[tier],
                string.Format("The gods took your offering at the fire. +{0} armor.", FrithArmor[tier]),
                FrithMinutes, null, "km_frith_blot", se => se.m_addArmor = FrithArmor[tier])).ToArray(),
        };

        /// <summary>
        /// Item names must not repeat each other or any trophy in Hunts, or building GiftByItem
        /// throws.
        /// </summary>
        public static readonly Gift[] Gifts = new Gift[]
        {
            G("Amber", 5, LootTier.Meadows),
            G("GreydwarfEye", 10, LootTier.BlackForest),
            G("AncientSeed", 2, LootTier.BlackForest),
            G("Ectoplasm", 3, LootTier.BlackForest),
            G("KM_HeartwoodKnot", 1, LootTier.BlackForest),
            G("WitheredBone", 3, LootTier.Swamp),
            G("WolfFang", 5, LootTier.Mountain),
            G("Crystal", 5, LootTier.Mountain),
            G("Mandible", 2, LootTier.Mistlands),
            G("KM_HareFoot", 1, LootTier.Mistlands),
            G("Charredskull", 5, LootTier.Ashlands),
            G("MorgenHeart", 1, LootTier.Ashlands),
            G("MoleClaws", 3, LootTier.DeepNorth),
        };

        /// <summary>
        /// Shorthand used by Gifts and by GiftByItem to turn each trophy into a one-item gift.
        /// </summary>
        private static Gift G(string item, int amount, LootTier tier)
        {
            return new Gift() { Item = item, Amount = amount, Tier = tier };
        }

        /// <summary>
        /// The id comes from the tier's integer value, so renumbering LootTier changes every buff
        /// id used by Set, Register, FrithTierOf and Bless.
        /// </summary>
        public static string FrithId(LootTier tier)
        {
            return "KM_SE_Frith" + ((int)tier).ToString();
        }

        /// <summary>
        /// Lookup by trophy prefab name for BountyOf.
        /// </summary>
        private static readonly Dictionary<string, Hunt> HuntByItem = Hunts.ToDictionary(h => h.Trophy);
        /// <summary>
        /// Trophies come first as one-item gifts of their tier, then the Gifts entries; any name in
        /// both throws ArgumentException.
        /// </summary>
        private static readonly Dictionary<string, Gift> GiftByItem = Hunts.Select(h => G(h.Trophy, 1, h.Tier)).Concat(Gifts).ToDictionary(g => g.Item);

        /// <summary>
        /// Set on the first Report, after which later exceptions are no longer logged.
        /// </summary>
        private static bool errorLogged;

        /// <summary>
        /// Logs only the first exception passed in, with the place named by where.
        /// </summary>
        public static void Report(string where, Exception e)
        {
            if (!errorLogged)
            {
                errorLogged = true;
                Jotunn.Logger.LogWarning(string.Format("Bräuche ({0}): {1}", where, e));
            }
        }

        // A hunt's own price wins over its tier's.
        public static int BountyOf(string trophy)
        {
            // For example, TrophyBjorn pays its own 8 coins, TrophyBoar falls back to the Meadows
            // price of 3, and an unknown item pays 0.
            Hunt hunt;
            if (!HuntByItem.TryGetValue(trophy, out hunt))
            {
                // Zero tells TryBounty that the item is no trophy.
                return 0;
            }
            // A hunt's own price is used only when it is above zero.
            return hunt.Coins > 0 ? hunt.Coins : BountyByTier[hunt.Tier];
        }

        /// <summary>
        /// Returns null for an item that is neither a trophy nor a listed gift.
        /// </summary>
        public static Gift GiftOf(string item)
        {
            Gift gift;
            return GiftByItem.TryGetValue(item, out gift) ? gift : null;
        }

        // ---------------------------------------------------------------- planting

        public const int FertilizerCost = 3;

        /// <summary>
        /// ZDO long holding the network time in ticks of the last bone meal fertilizing; 0 means
        /// never.
        /// </summary>
        private static readonly int FertilizedKey = "KM_fertilized".GetStableHashCode();
        /// <summary>
        /// ZDO float holding the seconds of growth that bone meal has added so far.
        /// </summary>
        public static readonly int GrowthBonusKey = "km_bonemeal_growth".GetStableHashCode();

        // Bushes that take bone meal even when not marked as planted.
        private static readonly string[] BerryBushes = new string[] { "RaspberryBush", "BlueberryBush", "CloudberryBush" };
        /// <summary>
        /// Built on the first Fertile call from ContentLoader.Trees ids and BerryBushes, as stable
        /// hashes so they can be compared with ZDO prefab hashes; later changes to Trees are not
        /// picked up.
        /// </summary>
        private static HashSet<int> alwaysFertile;

        // ---------------------------------------------------------------- registration

        public static void AddTranslations(Dictionary<string, string> english)
        {
            // Keys are used with a leading "$" in the messages and calls below.
            english["km_bounty_haldor"] = "A fine head! Haldor pays for proof of a good hunt. Bring more.";
            english["km_frith_msg"] = "The fire takes your offering. Frith is upon you.";
            english["km_frith_higher"] = "The gods already favour you more than this gift is worth.";
            english["km_bonemeal_done"] = "The bone meal sinks in. New fruit is setting already.";
            english["km_bonemeal_no"] = "Bone meal only helps bushes and fruit trees you planted.";
            english["km_bonemeal_ripe"] = "It is bearing already.";
            english["km_bonemeal_rest"] = "The soil here needs to rest until the next growth.";
            english["km_bonemeal_growth"] = "The bone meal quickens the plant's growth.";
            english["km_bonemeal_growth_no"] = "Bone meal only quickens a planted seedling or a young fruit tree.";
            english["km_bonemeal_growth_done"] = "This plant is already fully grown.";
            english["km_carrion_end"] = "Blood on your hands: the dead smell the living again.";
            english["km_skogsfrid_end"] = "You broke the peace of the wood.";
        }

        /// <summary>
        /// Must run once prefabs and the Frith buffs can be found; it gives every Frith buff the
        /// first icon of the TrophyEikthyr item when both exist and logs an error for each trophy
        /// or gift prefab that cannot be found.
        /// </summary>
        public static void Register()
        {
            GameObject trophy = PrefabManager.Instance.GetPrefab("TrophyEikthyr");
            // Null when the trophy prefab or its ItemDrop is missing, in which case buff icons
            // stay unchanged.
            Sprite icon = (trophy != null && trophy.GetComponent<ItemDrop>() != null)
                ? trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.FirstOrDefault() : null;
            foreach (LootTier tier in AllTiers)
            {
                SE_Stats se = ContentLoader.GetStatusEffect(FrithId(tier));
                if (se && icon)
                {
                    se.m_icon = icon;
                }
            }
            foreach (string item in Hunts.Select(h => h.Trophy).Concat(Gifts.Select(g => g.Item)))
            {
                if (!PrefabManager.Instance.GetPrefab(item))
                {
                    Jotunn.Logger.LogError("Bräuche: Item '" + item + "' fehlt");
                }
            }
        }

        // Haldor takes a trophy handed to him and pays the whole stack in coins.
        public static bool TryBounty(Trader trader, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            // Only the local player handing over an item with a drop prefab to a trader is
            // considered.
            Player player = user as Player;
            string name = (item != null && item.m_dropPrefab) ? item.m_dropPrefab.name : null;
            if (!player || player != Player.m_localPlayer || name == null || !trader)
            {
                return true;
            }
            // Non-trophies fall through to the game's own handling.
            int bounty = BountyOf(name);
            if (bounty <= 0)
            {
                return true;
            }
            // The vendor's object name carries a "(Clone)" suffix.
            if (trader.name.Replace("(Clone)", string.Empty).Trim() != HaldorName)
            {
                return true;
            }
            // From here the interaction counts as handled even if removing the items fails below.
            result = true;
            Inventory inventory = player.GetInventory();
            // The whole stack is paid: four TrophyBoar give 4 × 3 = 12 coins, and a stack of 0 is
            // treated as 1.
            int count = Mathf.Max(1, item.m_stack);
            // An item not in this player's inventory, or one that cannot be removed, earns
            // nothing.
            if (!inventory.ContainsItem(item) || !inventory.RemoveItem(item, count))
            {
                return false;
            }
            player.ShowRemovedMessage(item, count);
            Patches.GiveReward(player, "Coins", bounty * count);
            trader.Say("$km_bounty_haldor", "Talk");
            return false;
        }

        public static void RegisterRpc()
        {
            // Without a routed RPC instance nothing is registered and broadcast offers are not
            // handled on this client.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<Vector3, int>(FrithRpc, RPC_Frith);
            }
        }

        /// <summary>
        /// Returns the highest integer value among the player's active Frith buffs, or 0 when there
        /// is none or no player, so "higher" follows the numeric order of LootTier.
        /// </summary>
        public static int FrithTierOf(Player player)
        {
            SEMan seman = player ? player.GetSEMan() : null;
            if (seman == null)
            {
                return 0;
            }
            int highest = 0;
            foreach (LootTier tier in AllTiers)
            {
                if (seman.HaveStatusEffect(FrithId(tier).GetStableHashCode()))
                {
                    highest = Mathf.Max(highest, (int)tier);
                }
            }
            return highest;
        }

        /// <summary>
        /// Refuses only when an active Frith has a strictly higher tier; an equal tier is
        /// refreshed. All Frith buffs are removed before the new one is added, so at most one
        /// remains, and true means it was added.
        /// </summary>
        public static bool Bless(Player player, LootTier tier)
        {
            SE_Stats buff = ContentLoader.GetStatusEffect(FrithId(tier));
            if (!player || !buff || FrithTierOf(player) > (int)tier)
            {
                return false;
            }
            SEMan seman = player.GetSEMan();
            foreach (LootTier other in AllTiers)
            {
                seman.RemoveStatusEffect(FrithId(other).GetStableHashCode(), true);
            }
            seman.AddStatusEffect(buff, true);
            player.Message(MessageHud.MessageType.Center, "$km_frith_msg");
            return true;
        }

        private static void RPC_Frith(long sender, Vector3 fire, int tier)
        {
            try
            {
                Player local = Player.m_localPlayer;
                // Runs on each client that receives the broadcast: only its own local player is
                // blessed, only within FrithRange of the fire, and integers that are no defined
                // LootTier are ignored.
                if (local && Enum.IsDefined(typeof(LootTier), tier) && Vector3.Distance(local.transform.position, fire) <= FrithRange)
                {
                    Bless(local, (LootTier)tier);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged once through Report and otherwise swallowed.
                Report("Segen", e);
            }
        }

        // Only fires fed with wood take offerings.
        public static bool IsHearth(Fireplace fire)
        {
            // The comparison is made against the fuel prefab's object name.
            return fire && fire.m_fuelItem && fire.m_fuelItem.name == FireFuel;
        }

        // Enough of a gift burnt at a lit hearth blesses everyone near that fire.
        public static bool TryOffer(Fireplace fire, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            Player player = user as Player;
            // The gift is looked up by drop prefab name, but the count and removal below use the
            // shared display name.
            string name = (item != null && item.m_dropPrefab) ? item.m_dropPrefab.name : null;
            Gift gift = (name != null) ? GiftOf(name) : null;
            // Non-gifts, other players, fires not fed with wood or a missing routed RPC leave the
            // interaction to the game.
            if (gift == null || !player || player != Player.m_localPlayer || !IsHearth(fire) || ZRoutedRpc.instance == null)
            {
                return true;
            }
            result = true;
            if (!fire.IsBurning())
            {
                // Refuses without consuming anything while the fire is out.
                player.Message(MessageHud.MessageType.Center, "$msg_firenotburning");
                return false;
            }
            Inventory inventory = player.GetInventory();
            // For example, offering Amber needs at least 5 Amber; fewer shows the too-few message.
            if (inventory.CountItems(item.m_shared.m_name) < gift.Amount)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_toofew " + item.m_shared.m_name);
                return false;
            }
            // Checked before consuming, so the offering player loses no gift that could not bless
            // them; players near the fire are checked again in Bless.
            if (FrithTierOf(player) > (int)gift.Tier)
            {
                player.Message(MessageHud.MessageType.Center, "$km_frith_higher");
                return false;
            }
            // Only the gift's Amount is taken, even when the player holds more.
            inventory.RemoveItem(item.m_shared.m_name, gift.Amount);
            fire.m_fuelAddedEffects.Create(fire.transform.position, fire.transform.rotation);
            // The tier travels as an int, and each receiving client's RPC_Frith decides for its
            // own player using the fire position.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, FrithRpc, fire.transform.position, (int)gift.Tier);
            return false;
        }

        // ---------------------------------------------------------------- bone meal

        // A regrowing pickable is fertile when it was planted, or when it is one of the trees
        // and bushes that always take bone meal.
        public static bool Fertile(Pickable pickable)
        {
            // Needs a valid ZDO and a positive respawn time, so pickables that never regrow are
            // never fertile.
            ZNetView view = pickable ? pickable.m_nview : null;
            ZDO zdo = (view && view.IsValid()) ? view.GetZDO() : null;
            if (zdo == null || pickable.m_respawnTimeMinutes <= 0f)
            {
                return false;
            }
            if (alwaysFertile == null)
            {
                alwaysFertile = new HashSet<int>(ContentLoader.Trees.Select(t => t.Id).Concat(BerryBushes).Select(id => id.GetStableHashCode()));
            }
            // The planted flag is read through Loot.PlantedKey; otherwise the prefab hash must be
            // in alwaysFertile.
            return zdo.GetBool(Loot.PlantedKey) || alwaysFertile.Contains(zdo.GetPrefab());
        }

        // Three bone meal on a picked, fertile plant make it bear again at once; then the soil
        // rests for one respawn period.
        public static bool TryFertilize(Pickable pickable, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            Player player = user as Player;
            // Only the local player's KM_BoneMeal on a pickable is handled, and only while a
            // network instance exists.
            if (!player || player != Player.m_localPlayer || item?.m_dropPrefab?.name != "KM_BoneMeal" || !pickable || !ZNet.instance)
            {
                return true;
            }
            result = true;
            if (!Fertile(pickable))
            {
                player.Message(MessageHud.MessageType.Center, "$km_bonemeal_no");
                return false;
            }
            // An unpicked plant is already bearing, so nothing is used.
            if (!pickable.m_picked)
            {
                player.Message(MessageHud.MessageType.Center, "$km_bonemeal_ripe");
                return false;
            }
            ZNetView view = pickable.m_nview;
            ZDO zdo = view.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(FertilizedKey);
            // The soil rests for one respawn period: with a 300-minute respawn, fertilizing at
            // time T is refused until T plus 300 minutes, and a stored 0 never blocks.
            if (last > 0 && now - last < TimeSpan.FromMinutes(pickable.m_respawnTimeMinutes).Ticks)
            {
                player.Message(MessageHud.MessageType.Center, "$km_bonemeal_rest");
                return false;
            }
            Inventory inventory = player.GetInventory();
            if (inventory.CountItems(item.m_shared.m_name) < FertilizerCost)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_toofew " + item.m_shared.m_name);
                return false;
            }
            // The bone meal is removed before ownership is claimed and the timestamp is written.
            inventory.RemoveItem(item.m_shared.m_name, FertilizerCost);
            if (!view.IsOwner())
            {
                // Ownership is taken before writing the timestamp to the ZDO.
                view.ClaimOwnership();
            }
            zdo.Set(FertilizedKey, now);
            // Sent to every peer, so each copy of the plant turns back to unpicked and bears
            // again.
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
            // The pick effect is created only on this client.
            pickable.m_pickEffector.Create(pickable.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, "$km_bonemeal_done");
            return false;
        }

        public static bool TryAccelerateGrowth(GameObject target, Humanoid user, ItemDrop.ItemData item)
        {
            // Returning false here and in the next checks tells the caller that this path does not
            // apply.
            if (item?.m_dropPrefab?.name != "KM_BoneMeal")
            {
                return false;
            }
            Player player = user as Player;
            if (!player || player != Player.m_localPlayer || !target || !ZNet.instance)
            {
                return false;
            }
            OrchardTree orchardSapling = target.GetComponentInParent<OrchardTree>();
            // A pickable counts only when it is an orchard tree that is not yet mature; mature
            // trees and other pickables are left to the caller.
            if (target.GetComponentInParent<Pickable>())
            {
                if (!orchardSapling || orchardSapling.IsMature())
                {
                    return false;
                }
            }

            Plant plant = target.GetComponentInParent<Plant>();
            if (!plant && !orchardSapling)
            {
                return false;
            }

            // A plant's own view is used first; otherwise the orchard tree's ZNetView.
            ZNetView view = plant ? plant.m_nview : orchardSapling.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                player.Message(MessageHud.MessageType.Center, "$km_bonemeal_growth_no");
                // From here on the return is true, meaning the attempt was handled even when it
                // was refused with a message.
                return true;
            }

            ZDO zdo = view.GetZDO();
            DateTime now = ZNet.instance.GetTime();
            // Bonus seconds from earlier doses; negative stored values count as 0.
            float existingBonus = Math.Max(0f, zdo.GetFloat(GrowthBonusKey));
            double elapsed;
            float required;
            if (plant)
            {
                long plantedTicks = zdo.GetLong(ZDOVars.s_plantTime);
                required = plant.GetGrowTime();
                // A missing plant time cannot be measured, so the seedling is refused.
                if (plantedTicks <= 0)
                {
                    player.Message(MessageHud.MessageType.Center, "$km_bonemeal_growth_no");
                    return true;
                }
                // Elapsed growth is the real seconds since planting plus the earlier bone meal
                // bonus.
                elapsed = Math.Max(0d, (now - new DateTime(plantedTicks)).TotalSeconds) + existingBonus;
            }
            else
            {
                long plantedTicks = zdo.GetLong(Orchard.PlantedKey);
                required = Orchard.MatureSeconds;
                // Orchard trees are measured against Orchard.MatureSeconds and must be one of the
                // Orchard.Woods tree prefabs.
                if (plantedTicks <= 0 || !Orchard.Woods.Any(wood => zdo.GetPrefab() == wood.Tree.GetStableHashCode()))
                {
                    player.Message(MessageHud.MessageType.Center, "$km_bonemeal_growth_no");
                    return true;
                }
                elapsed = Math.Max(0d, (now - new DateTime(plantedTicks)).TotalSeconds) + existingBonus;
            }

            // Grown plants, or a zero grow time, are refused before any bone meal is used.
            if (required <= 0 || elapsed >= required)
            {
                player.Message(MessageHud.MessageType.Center, "$km_bonemeal_growth_done");
                return true;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            // Checked again because claiming may not make this client the owner, and the bonus is
            // written only by the owner.
            if (!view.IsOwner())
            {
                player.Message(MessageHud.MessageType.Center, "$km_bonemeal_growth_no");
                return true;
            }

            Inventory inventory = player.GetInventory();
            if (inventory.CountItems(item.m_shared.m_name) < 1)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_toofew " + item.m_shared.m_name);
                return true;
            }
            inventory.RemoveItem(item.m_shared.m_name, 1);
            // Each dose adds a quarter of the grow time, capped at what remains: with 4000 s
            // required and 1000 s elapsed it adds 1000 s, with 3500 s elapsed only 500 s.
            double bonus = Math.Min(required * 0.25, required - elapsed);
            zdo.Set(GrowthBonusKey, existingBonus + (float)bonus);
            // Only an orchard tree is told to apply the new bonus here; for a plant the stored
            // float is all that changes.
            target.GetComponentInParent<OrchardTree>()?.Apply();
            player.Message(MessageHud.MessageType.Center, "$km_bonemeal_growth");
            return true;
        }
        // ---------------------------------------------------------------- disguise

        [Flags]
        private enum Kind
        {
            None = 0,
            Dead = 1,
            /// <summary>
            /// Creatures fooled by the mead's charm.
            /// </summary>
            Wood = 2,
            /// <summary>
            /// Creatures whose striking ends the mead's charm; Greydwarf_Elite has only this flag,
            /// so it is never fooled yet hitting it still breaks the peace.
            /// </summary>
            WoodKin = 4,
        }

        /// <summary>
        /// Both keys hold an expiry in milliseconds of network time from NowMs, with 0 meaning no
        /// charm.
        /// </summary>
        private static readonly int CarrionKey = "KM_carrion_until".GetStableHashCode();
        private static readonly int SkogsfridKey = "KM_skogsfrid_until".GetStableHashCode();

        // Creature kinds read from the prefab name, cached by prefab hash.
        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();

        private static Kind Classify(string prefab)
        {
            // Exclusions come first, so a name such as one containing "Hildir" is None even when
            // it starts with "Skeleton".
            if (string.IsNullOrEmpty(prefab) || prefab.Contains("Hildir") || prefab.Contains("Friendly"))
            {
                return Kind.None;
            }
            // Prefix matches are ordinal, so "Draugr_Elite" is Dead; Wraith and Unbjorn must match
            // exactly.
            if (prefab.StartsWith("Draugr", StringComparison.Ordinal) || prefab.StartsWith("Skeleton", StringComparison.Ordinal)
                || prefab.StartsWith("Ghost", StringComparison.Ordinal) || prefab == "Wraith" || prefab == "Unbjorn")
            {
                return Kind.Dead;
            }
            if (prefab == "Greyling" || prefab == "Greydwarf" || prefab == "Greydwarf_Shaman")
            {
                return Kind.Wood | Kind.WoodKin;
            }
            return prefab == "Greydwarf_Elite" ? Kind.WoodKin : Kind.None;
        }

        private static Kind KindOf(Character creature)
        {
            ZNetView view = creature ? creature.m_nview : null;
            ZDO zdo = (view && view.IsValid()) ? view.GetZDO() : null;
            if (zdo == null)
            {
                return Kind.None;
            }
            // The ZDO prefab hash is the cache key, while the name for classifying comes from the
            // creature's game object.
            int prefab = zdo.GetPrefab();
            Kind kind;
            if (!Kinds.TryGetValue(prefab, out kind))
            {
                kind = Classify(Utils.GetPrefabName(creature.gameObject));
                Kinds[prefab] = kind;
            }
            return kind;
        }

        private static long NowMs()
        {
            // Without a network instance this returns 0.
            return ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0;
        }

        // A dead or wood creature overlooks a target whose charm against its kind still lasts,
        // unless it is a boss, tamed or set on hunting players.
        public static bool Fooled(Character creature, Character target)
        {
            Kind kind = KindOf(creature);
            // Only Dead or Wood creatures can be fooled; WoodKin alone never is.
            if ((kind & (Kind.Dead | Kind.Wood)) == 0)
            {
                return false;
            }
            ZNetView view = target ? target.m_nview : null;
            ZDO zdo = (view && view.IsValid()) ? view.GetZDO() : null;
            if (zdo == null)
            {
                return false;
            }
            // A creature with the Dead flag reads only the carrion expiry; otherwise the mead's
            // expiry is read.
            long until = zdo.GetLong((kind & Kind.Dead) != 0 ? CarrionKey : SkogsfridKey);
            // An unset or passed expiry, a boss or a tamed creature always notices the target.
            if (until <= 0 || until < NowMs() || creature.IsBoss() || creature.IsTamed())
            {
                return false;
            }
            BaseAI ai = creature.GetBaseAI();
            // A creature without BaseAI is fooled, and one whose AI hunts players is not.
            return ai == null || !ai.HuntPlayer();
        }

        // Whether the player's charm still lasts.
        public static bool Disguised(Player player, bool carrion)
        {
            ZDO zdo = player && player.m_nview && player.m_nview.IsValid() ? player.m_nview.GetZDO() : null;
            // Requires the expiry to be at or after now and a running network clock, so with no
            // network nobody counts as disguised.
            return zdo != null && zdo.GetLong(carrion ? CarrionKey : SkogsfridKey) >= NowMs() && NowMs() > 0;
        }

        public static void Consumed(Player player, string item)
        {
            // Only the local player's own consumption is handled.
            if (!player || player != Player.m_localPlayer || item == null)
            {
                return;
            }
            if (item == "KM_CarrionPaste")
            {
                Disguise(player, CarrionKey, "KM_SE_Carrion");
            }
            else if (item == "KM_MeadSkogsfrid")
            {
                Disguise(player, SkogsfridKey, "KM_SE_Skogsfrid");
            }
            else if (item == "KM_Antidote")
            {
                // The antidote removes the poison status effect instead of setting a charm.
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            }
            else if (item == "KM_Lurkaka")
            {
                player.Message(MessageHud.MessageType.Center, "$km_lurkaka_msg");
            }
        }

        /// <summary>
        /// Stores only the expiry; the status effect itself is not added here. The expiry is now
        /// plus the buff's m_ttl seconds in milliseconds, so a 300 s ttl gives now + 300000, and
        /// nothing is stored when the buff or ZDO is missing.
        /// </summary>
        private static void Disguise(Player player, int key, string buff)
        {
            SE_Stats se = ContentLoader.GetStatusEffect(buff);
            ZDO zdo = player.m_nview && player.m_nview.IsValid() ? player.m_nview.GetZDO() : null;
            if (se && zdo != null)
            {
                zdo.Set(key, NowMs() + (long)(se.m_ttl * 1000f));
            }
        }

        // Striking any creature ends the carrion paste; striking a wood creature ends the
        // mead's peace.
        public static void Struck(Character target, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Only hits on other, non-player, untamed characters are considered.
            if (!player || !target || target == player || hit == null || target.IsPlayer() || target.IsTamed())
            {
                return;
            }
            ZDO zdo = player.m_nview && player.m_nview.IsValid() ? player.m_nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            // Any stored expiry above 0 counts here, even a passed one, so a stale value is
            // cleared on the next hit without a message.
            bool carrion = zdo.GetLong(CarrionKey) > 0;
            bool skogsfrid = zdo.GetLong(SkogsfridKey) > 0;
            // Only hits whose attacker is the local player end a charm.
            if ((!carrion && !skogsfrid) || hit.GetAttacker() != player)
            {
                return;
            }
            if (carrion)
            {
                End(player, zdo, CarrionKey, "KM_SE_Carrion", "$km_carrion_end");
            }
            // The mead ends only when the struck creature has the WoodKin flag.
            if (skogsfrid && (KindOf(target) & Kind.WoodKin) != 0)
            {
                End(player, zdo, SkogsfridKey, "KM_SE_Skogsfrid", "$km_skogsfrid_end");
            }
        }

        private static void End(Player player, ZDO zdo, int key, string buff, string message)
        {
            // Read before clearing, so the end message shows only for a charm that was still
            // active.
            bool burning = zdo.GetLong(key) >= NowMs();
            // Zero marks the charm as gone for Fooled, Disguised and Struck.
            zdo.Set(key, 0L);
            player.GetSEMan().RemoveStatusEffect(buff.GetStableHashCode(), true);
            if (burning)
            {
                player.Message(MessageHud.MessageType.Center, message);
            }
        }
    }
}
