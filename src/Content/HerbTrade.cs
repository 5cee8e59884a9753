/*
 * Defines a trading guest: her three remedy items and their buffs, her outfits, a seeded shop
 * stock of the mod's own goods, and buying prices for wild plants and tree fruit taken from the
 * content tables. It also covers daily price swings, favourites, her purse and periodic gifts. The
 * same seed always gives the same shop stock, favourites and day factors. BasePrices, PlantAmount
 * and SightPrefabs are built from ContentLoader on first use and nothing here rebuilds them, so
 * the loader's tables must be complete before that first use. The remedy effects are driven by a
 * Player.Update postfix for the local player; herb-sight keeps its pins and lights in static
 * dictionaries keyed by ZDOID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// The herb wife is a guest, but of the traveller kind: she does not cook, she carries. She buys the
    /// wild plants and tree fruit the content tables put into the world, sells the mod's own goods the
    /// player already knows, and brings three remedies of her own.
    /// </summary>
    internal static class HerbTrade
    {
        public const string PrefabId = "KM_HerbalistGuest";

        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Herb-wife",
            Items = new[]
            {
                new ItemDef
                {
                    // The Id and Buff values are constants declared further down the class, which
                    // C# allows even in this initializer.
                    Id = WoundSalve, CloneFrom = "QueensJam", Paint = Biomes.Make.PaintFlat("jamjar", Biomes.Make.Hex("E8A030")),
                    NameEn = "Wound salve",
                    DescEn = "Sårsalva from the herb-wife's basket: marigold and yarrow in fat. Draws out poison and cools burns at once, and keeps both away for half a minute.",
                    Buff = WoundBuff, Weight = 0.3f, StackSize = 10,
                },
                new ItemDef
                {
                    Id = HerbSight, CloneFrom = "MeadTasty", Tint = Biomes.Make.Rgb(0.6f, 1f, 0.55f),
                    NameEn = "Herb-sight drops", Drink = true,
                    DescEn = "Örtsynsdroppar: a few drops on the tongue and for ten minutes the map shows every ripe wild herb, "
                        + $"mushroom, berry and fruit within {SightRange:0} m, and they glow softly. Brewed in the Mistlands from "
                        + "glowing moss, magecaps, royal jelly and sap.",
                    Station = "piece_cauldron", StationLevel = 5,
                    Ingredients = Biomes.Make.Use(new[] { ("KM_GlowMoss", 4), ("MushroomMagecap", 2), ("RoyalJelly", 2), ("Sap", 2) }),
                    Buff = SightBuff, Weight = 0.3f, StackSize = 10,
                },
                new ItemDef
                {
                    Id = GlowSalve, CloneFrom = "QueensJam", Paint = Biomes.Make.PaintFlat("jamjar", Biomes.Make.Hex("A8E8B0")),
                    NameEn = "Glow salve",
                    DescEn = "Lysmossesalva: glowing moss rubbed into fat. Spread it on your arms and you shine softly for twenty minutes – light without a torch, hands free.",
                    Buff = GlowBuff, Weight = 0.3f, StackSize = 10,
                },
            },
            Buffs = new[]
            {
                Blocking(Biomes.Make.Buff(WoundBuff, "Wound salve", "Poison and burning are gone and cannot take hold for half a minute.",
                    0.5f, WoundSalve, null, se => { }), "Poison", "Burning"),
                Biomes.Make.Buff(SightBuff, "Herb-sight", $"Ripe wild plants within {SightRange:0} m show on the map and glow softly.",
                    10f, HerbSight, null, se => { }),
                Biomes.Make.Buff(GlowBuff, "Glowing", "You shine softly in the dark.", 20f, GlowSalve, null, se => { }),
            },
        };

        // Without _model and _name she is empty to the ZDO (name None, model 0): the caricature the
        // game knows.
        public static readonly Guest.Look[] Looks =
        {
            new Guest.Look { Name = "Signe Herb-wife",          Model = 1, Hair = "Hair1",  HairColor = new Vector3(0.55f, 0.35f, 0.20f),
                             Helmet = "HelmetMidsummerCrown",  Chest = "ArmorDress1",  Cape = "CapeLinen",    Hand = "Cultivator" },
            new Guest.Look { Name = "Gudrun Nettle-hand",       Model = 1, Hair = "Hair7",  HairColor = new Vector3(0.85f, 0.75f, 0.55f),
                             Helmet = "HelmetHat1",            Chest = "ArmorDress5",  Cape = "CapeDeerHide" },
            new Guest.Look { Name = "Åsa Rootdigger",           Model = 1, Hair = "Hair12", HairColor = new Vector3(0.75f, 0.74f, 0.72f),
                             Chest = "ArmorDress9",            Cape = "CapeLinen",     Hand = "Hoe" },
            new Guest.Look { Name = "Ragnfrid of the Meadows",  Model = 1, Hair = "Hair3",  HairColor = new Vector3(0.90f, 0.60f, 0.30f),
                             Helmet = "HelmetMidsummerCrown",  Chest = "ArmorDress2",  Cape = "CapeDeerHide" },
        };

        /// <summary>
        /// Clamping maps an out-of-range look to the first or last name token; for example, look 7
        /// with four looks gives "_3".
        /// </summary>
        public static string NameToken(int look) => "km_guest_herbalist_name_" + Mathf.Clamp(look, 0, Looks.Length - 1);

        public static void AddTranslations(Dictionary<string, string> english)
        {
            // Registers one name token for each look, matching the range NameToken clamps to.
            for (int i = 0; i < Looks.Length; i++) english[NameToken(i)] = Looks[i].Name;
            english["km_guest_herbalist_arrived"] = "A herb-wife sets down her basket at your fire";
            english["km_guest_herbalist_shop"] = "Herb-wife";
            english["km_guest_shop"] = "Browse her wares";
            english["km_guest_sell"] = "Sell wild plants";
            english["km_guest_herbalist_idle"] = "The herbs are fresh, and the road has brought me a few useful things.";
            english["km_guest_herbalist_greet"] = "Welcome, friend. See what I have for trade.";
            english["km_guest_herbalist_goodbye"] = "May your stores stay full. Farewell.";
            english["km_guest_herbalist_shop_open"] = "Let us see what the road has brought me.";
            english["km_guest_herbalist_buy"] = "A good choice. Use it well.";
            english["km_guest_herbalist_sell"] = "Thank you. These will not go to waste.";
            english["km_guest_herbalist_no_buy"] = "I have no use for that, friend.";
        }

        // --- What she sells ------------------------------------------------------------------------

        internal const int ShopStockSize = 8;

        // Only the mod's own materials and consumables up to the current tier, and only those the
        // player already knows; a seeded shuffle picks the day's stock.
        public static List<Trader.TradeItem> ShopStock(Player player, LootTier tier, int seed)
        {
            // Without a player or ObjectDB it returns an empty list, never null.
            if (!player || !ObjectDB.instance) return new List<Trader.TradeItem>();

            var candidates = new List<(ItemDef def, ItemDrop drop, int level)>();
            // Keeps only ids starting with "KM_" that are not forbidden, takes the first
            // definition of any duplicated id, and sorts by id. This makes the candidate order
            // fixed, so the seeded shuffle below repeats for the same seed.
            foreach (ItemDef def in ContentLoader.Items
                         .Where(d => d.Id.StartsWith("KM_", StringComparison.Ordinal) && !Loot.IsForbidden(d.Id))
                         .GroupBy(d => d.Id).Select(group => group.First())
                         .OrderBy(d => d.Id))
            {
                LootTier? itemTier = Loot.TierOf(def.Id);
                // The remedies have no loot tier of their own and are treated as Meadows items, so
                // they are always eligible.
                if (!itemTier.HasValue && Remedies.Contains(def.Id)) itemTier = LootTier.Meadows;
                // Skips untiered items and anything above the current tier, relying on the integer
                // order of LootTier.
                if (!itemTier.HasValue || (int)itemTier.Value > (int)tier) continue;

                ItemDrop drop = ObjectDB.instance.GetItemPrefab(def.Id)?.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop ? drop.m_itemData?.m_shared : null;
                if (shared == null) continue;
                if (shared.m_itemType != ItemDrop.ItemData.ItemType.Material
                    && shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                // Offers only goods whose shared name the player already knows.
                if (!player.IsMaterialKnown(shared.m_name)) continue;

                candidates.Add((def, drop, (int)itemTier.Value));
            }
            if (candidates.Count == 0) return new List<Trader.TradeItem>();

            // Seeds below 1 are raised to 1, so seeds 0 and 1 produce the same stock order. Their
            // buy keys still differ, because the keys use the raw seed.
            var rng = new System.Random(Mathf.Max(1, seed));
            // Sorting by random keys shuffles the candidates, and Take keeps at most ShopStockSize
            // (8) of them.
            return candidates.OrderBy(_ => rng.Next()).Take(ShopStockSize).Select(candidate =>
            {
                ItemDrop.ItemData.SharedData shared = candidate.drop.m_itemData.m_shared;
                // Consumables are sold singly. Materials come in stacks of their max stack size
                // clamped to 1..5, so a max stack of 50 gives 5.
                int stack = shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ? 1 : Mathf.Clamp(shared.m_maxStackSize, 1, 5);
                // A Value set on the definition overrides the computed price.
                int price = candidate.def.Value > 0 ? candidate.def.Value : Price(candidate.def, candidate.level, stack);
                return new Trader.TradeItem
                {
                    m_prefab = candidate.drop,
                    m_stack = stack,
                    m_price = price,
                    m_requiredGlobalKey = string.Empty,
                    m_buyKey = $"km_herb_{seed}_{candidate.def.Id.ToLowerInvariant()}",
                    m_name = string.Empty,
                    m_tooltip = string.Empty,
                    m_incrementKey = string.Empty,
                    m_buyPlayerEffects = new EffectList(),
                };
            }).ToList();
        }

        static int Price(ItemDef item, int tier, int stack)
        {
            // Per-item price by kind, checked in this order: fermented, drink, food, anything
            // else. A drink at tier 2 costs 15 + 10 × 2 = 35.
            int each = item.FermentFrom != null ? 35 + 25 * tier
                : item.Drink ? 15 + 10 * tier
                : item.Food != null ? 20 + 15 * tier
                : 5 + 8 * tier;
            // Multiplies by the stack size: a tier-1 material in a stack of 5 costs (5 + 8) × 5 =
            // 65.
            return Mathf.Max(1, each * stack);
        }

        // --- What she knows, and what it is worth --------------------------------------------------

        static Dictionary<string, float> basePrices;
        /// <summary>
        /// Built on first access from the plant table and then the tree table. After that the same
        /// dictionary is returned.
        /// </summary>
        public static Dictionary<string, float> BasePrices
        {
            get
            {
                if (basePrices != null) return basePrices;
                basePrices = new Dictionary<string, float>();
                foreach (PlantDef def in ContentLoader.Plants) Add(def.Item, def.Spawn, def.Amount);
                foreach (TreeDef def in ContentLoader.Trees) Add(def.Fruit, def.Spawn, def.Amount);
                return basePrices;
            }
        }

        // A source's price follows its tier and how scarce it is: roughly 1 / min(yield per patch, 4),
        // so the rarest plants fetch up to four times the common ones.
        static void Add(string item, Jotunn.Configs.VegetationConfig spawn, int amount)
        {
            // Skips entries without an item, without a spawn config, or whose item has no ItemDef.
            if (string.IsNullOrEmpty(item) || spawn == null || ContentLoader.GetItem(item) == null) return;

            // Max below one means a percentage, not a count.
            float perPatch = (spawn.Max < 1f ? spawn.Max : (spawn.Min + spawn.Max) / 2f)
                * (spawn.GroupSizeMin + spawn.GroupSizeMax) / 2f * Mathf.Max(1, amount);
            // perPatch is a patch's spawn value times its average group size times its amount. Min
            // 1, Max 3, groups of 2..4 and amount 1 give 2 × 3 = 6, so 4 / 6 is clamped up to
            // scarcity 1. Max 0.5 with groups of 1 gives 0.5, so 4 / 0.5 = 8 is clamped down to 4.
            // The 0.1 floor keeps a zero yield from dividing by zero.
            float scarcity = Mathf.Clamp(4f / Mathf.Max(0.1f, perPatch), 1f, 4f);
            // Price is the tier's integer value × scarcity × PerTier; tier 2 at scarcity 4 gives 2
            // × 4 × 0.6 = 4.8. Untiered items count as Meadows.
            float price = ((int)(Loot.TierOf(item) ?? LootTier.Meadows) * scarcity) * HerbTrade.PerTier;

            // A plant listed more than once keeps its lowest price.
            basePrices[item] = basePrices.TryGetValue(item, out float known) ? Mathf.Min(known, price) : price;
        }

        /// <summary>
        /// False for null and for any item without a base price.
        /// </summary>
        public static bool Buys(string item) => item != null && BasePrices.ContainsKey(item);

        // --- Prices --------------------------------------------------------------------------------

        public const float DayLow = 0.8f;
        /// <summary>
        /// DayFactor spreads each item's price between DayLow and DayHigh, i.e. from 0.8 up to just
        /// under 1.3 times its base.
        /// </summary>
        public const float DayHigh = 1.3f;
        public const float PerTier = 0.6f;

        // A steady reason to come back: a gift every few visits. Now and then it is a rare find, a
        // quarter of the time one of her own remedies, otherwise roots and berries up to a couple of
        // tiers ahead.
        public const int GiftEvery = 25;
        /// <summary>
        /// RollGift draws one number r: below 0.05 is a rare find, below 0.30 a remedy, and
        /// anything higher a plant.
        /// </summary>
        public const float RareGiftChance = 0.05f;
        public const float RemedyGiftChance = 0.25f;
        public const int GiftTiersAhead = 2;

        public const string WoundSalve = "KM_WoundSalve";
        public const string HerbSight = "KM_HerbSight";
        public const string GlowSalve = "KM_GlowSalve";
        public const string WoundBuff = "KM_SE_WoundSalve";
        public const string SightBuff = "KM_SE_HerbSight";
        public const string GlowBuff = "KM_SE_GlowSalve";
        public static readonly string[] Remedies = { WoundSalve, HerbSight, GlowSalve };

        /// <summary>
        /// Counts the multiples of GiftEvery (25) crossed between the two totals: 24 → 51 gives 2 −
        /// 0 = 2, and 49 → 50 gives 1. A falling total gives 0.
        /// </summary>
        public static int GiftsBetween(int before, int after) => Mathf.Max(0, after / GiftEvery - before / GiftEvery);

        public static float DayFactor(string item, int seed)
        {
            unchecked
            {
                // unchecked lets the multiplication wrap around. XOR-ing the seed with the item's
                // stable hash gives each item its own factor per seed, and the same one every
                // time.
                uint hash = (uint)((seed ^ item.GetStableHashCode()) * -1640531535);
                // Dividing by 2^32 maps the hash into [0, 1), so the factor lies in [0.8, 1.3).
                return DayLow + (DayHigh - DayLow) * (hash / 4294967296f);
            }
        }

        // Favourites pay double.
        public const int Favourites = 3;
        public const int FavouriteFactor = 2;

        public static int Price(string item, int seed, bool favourite)
        {
            // An unknown item is worth 0. A null item is looked up as an empty string instead of
            // throwing.
            if (!BasePrices.TryGetValue(item ?? "", out float price)) return 0;
            // Rounded and at least 1: a base of 4.8 with a day factor of 1.1 gives 5.28, which
            // rounds to 5, or 10 for a favourite.
            int day = Mathf.Max(1, Mathf.RoundToInt(price * DayFactor(item, seed)));
            return favourite ? day * FavouriteFactor : day;
        }

        /// <summary>
        /// Draws up to Favourites (3) distinct items without repeats. Fewer are returned when fewer
        /// items qualify for the tier.
        /// </summary>
        public static List<string> PickFavourites(LootTier tier, int seed)
        {
            var rng = new System.Random(seed);
            var options = BasePrices.Keys.Where(item => (Loot.TierOf(item) ?? LootTier.Meadows) <= tier).ToList();
            var picked = new List<string>();
            while (picked.Count < Favourites && options.Count > 0)
            {
                int i = rng.Next(options.Count);
                picked.Add(options[i]);
                options.RemoveAt(i);
            }
            return picked;
        }

        public const int PurseBase = 60;
        public const int PursePerTier = 40;
        /// <summary>
        /// Her money for a visit: a tier with integer value 2 gives 60 + 40 × 2 = 140.
        /// </summary>
        public static int Purse(LootTier tier) => PurseBase + PursePerTier * (int)tier;

        // --- Herb-sight ----------------------------------------------------------------------------

        // Herb-sight marks every wild patch within reach that is up for grabs (GetPicked false). It
        // walks ZNetScene's live instances, so only those near the player are looked at.
        public const float SightRange = 100f;

        /// <summary>
        /// Both dictionaries persist between calls, so each marked plant gets one pin and one
        /// light, not a new one every second.
        /// </summary>
        static readonly Dictionary<ZDOID, Minimap.PinData> SightPins = new Dictionary<ZDOID, Minimap.PinData>();
        static readonly Dictionary<ZDOID, Light> SightLights = new Dictionary<ZDOID, Light>();

        /// <summary>
        /// Sets the statuses the buff blocks and returns the same BuffDef, so it can wrap a Buff
        /// call inside the Set initializer.
        /// </summary>
        static BuffDef Blocking(BuffDef buff, params string[] statuses) { buff.BlockStatus = statuses; return buff; }

        public static void UpdateSight(Player player)
        {
            bool on = player && Minimap.instance && ZNetScene.instance
                      && player.GetSEMan().HaveStatusEffect(SightBuff.GetStableHashCode());
            // When the buff or a required singleton is missing, seen stays empty and the cleanup
            // loop at the end removes every pin and light.
            var seen = new HashSet<ZDOID>();

            if (on)
            {
                Vector3 around = player.transform.position;
                foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
                {
                    ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
                    // Only plant, tree and orchard prefabs from SightPrefabs are considered.
                    if (zdo == null || !SightPrefabs.Contains(zdo.GetPrefab())) continue;
                    if (Vector3.Distance(view.transform.position, around) > SightRange) continue;
                    var pickable = view.GetComponent<Pickable>();
                    // Picked plants are skipped, so picking one drops its pin and light on the
                    // next pass.
                    if (!pickable || pickable.GetPicked() || !pickable.m_itemPrefab) continue;

                    seen.Add(zdo.m_uid);
                    if (!SightPins.ContainsKey(zdo.m_uid))
                        SightPins[zdo.m_uid] = Minimap.instance.AddPin(view.transform.position, Minimap.PinType.Icon3,
                            Guest.ItemName(pickable.m_itemPrefab.name), false, false, 0L, default(Splatform.PlatformUserID));
                    // Creates a new light when none was stored or the stored one was destroyed
                    // along with its object.
                    if (!SightLights.TryGetValue(zdo.m_uid, out Light flare) || !flare)
                    {
                        var light = new GameObject("KM_HerbSightGlow");
                        light.transform.SetParent(view.transform, false);
                        // One metre above the plant's origin.
                        light.transform.localPosition = Vector3.up;
                        flare = light.AddComponent<Light>();
                        flare.type = LightType.Point;
                        flare.range = SightPlantGlowRange;
                        flare.intensity = 1.5f;
                        flare.color = new Color(0.7f, 1f, 0.45f);
                        flare.shadows = LightShadows.None;
                        SightLights[zdo.m_uid] = flare;
                    }
                }
            }
            // The keys are copied with ToList because entries are removed from SightPins inside
            // the loop.
            foreach (ZDOID id in SightPins.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                if (Minimap.instance) Minimap.instance.RemovePin(SightPins[id]);
                SightPins.Remove(id);
                // Checks the light first, because it may already have been destroyed together with
                // the plant it was attached to.
                if (SightLights.TryGetValue(id, out Light flare) && flare) UnityEngine.Object.Destroy(flare.gameObject);
                SightLights.Remove(id);
            }
        }

        public static int SightPinCount => SightPins.Count;
        public static int SightLightCount => SightLights.Count;

        const float SightPlantGlowRange = 5f;

        // The prefab IDs are computed once from the plant and tree tables and the orchard giants.
        static HashSet<int> SightPrefabs => sightPrefabs ?? (sightPrefabs = new HashSet<int>(
            ContentLoader.Plants.Select(p => p.Id).Concat(ContentLoader.Trees.Select(t => t.Id))
                .Concat(OrchardGiants.Ids).Select(id => id.GetStableHashCode())));
        /// <summary>
        /// Holds the stable hash codes of the ids, which is the form compared with zdo.GetPrefab()
        /// above.
        /// </summary>
        static HashSet<int> sightPrefabs;

        // --- Light ---------------------------------------------------------------------------------

        public const float GlowRange = 9f;

        /// <summary>
        /// One light shared for the local player. It is kept after the buff ends and only switched
        /// off.
        /// </summary>
        static Light glow;

        public static void UpdateGlow(Player player)
        {
            bool on = player && player.GetSEMan().HaveStatusEffect(GlowBuff.GetStableHashCode());
            // Created again when it is missing or attached to a different transform, for example
            // when the local player object has changed.
            if (on && (!glow || glow.transform.parent != player.transform))
            {
                if (glow) UnityEngine.Object.Destroy(glow.gameObject);
                var go = new GameObject("KM_Glow");
                go.transform.SetParent(player.transform, false);

                // Chest height: a light at the feet mostly lights the ground.
                go.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                glow = go.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.range = GlowRange;
                glow.intensity = 1.2f;
                glow.color = new Color(0.75f, 1f, 0.8f);
                glow.shadows = LightShadows.None;
            }
            // The light is only enabled or disabled here, and Glowing reports that state.
            if (glow) glow.enabled = on;
        }

        public static bool Glowing => glow && glow.enabled;

        // --- Gifts ---------------------------------------------------------------------------------

        // How many of a plant a gift holds: the plant's pouch cost, two for tree fruit, three otherwise.
        public static int PlantAmount(string item)
        {
            // Built on first call. Tree fruit is added after plants, so an item that is both gets
            // 2.
            if (plantAmounts == null)
            {
                plantAmounts = new Dictionary<string, int>();
                foreach (PlantDef def in ContentLoader.Plants.Where(p => p.Item != null && p.PouchCost > 0))
                    plantAmounts[def.Item] = def.PouchCost;
                foreach (TreeDef def in ContentLoader.Trees.Where(t => t.Fruit != null))
                    plantAmounts[def.Fruit] = 2;
            }
            // Any item not in the tables defaults to 3.
            return plantAmounts.TryGetValue(item, out int amount) ? amount : 3;
        }

        public static (string item, int amount) RollGift(Player player, LootTier tier, System.Random rng)
        {
            double r = rng.NextDouble();

            if (r < RareGiftChance)
            {
                // Rare finds up to one tier above the current one, and only those present in
                // ObjectDB.
                var rares = LootTables.RareFinds.Where(rare => (int)rare.Tier <= (int)tier + 1
                    && ObjectDB.instance.GetItemPrefab(rare.Item)).ToList();
                if (rares.Count > 0) return (rares[rng.Next(rares.Count)].Item, 1);
            }
            // If no rare find qualified, a roll below RareGiftChance is also below this sum, so it
            // becomes a remedy.
            if (r < RareGiftChance + RemedyGiftChance)
                return (Remedies[rng.Next(Remedies.Length)], 1 + rng.Next(2));

            // Otherwise a plant up to GiftTiersAhead tiers ahead, preferring one the player has not
            // come across yet.
            var above = BasePrices.Keys.Where(w => (Loot.TierOf(w) ?? LootTier.Meadows) <= tier + GiftTiersAhead).ToList();
            // Items the player has not met yet come first; if every one is known, the whole tier
            // range is used.
            var unknown = above.Where(w => !Known(player, w)).ToList();
            var pool = unknown.Count > 0 ? unknown : above;
            string plant = pool[rng.Next(pool.Count)];
            return (plant, PlantAmount(plant));
        }

        static bool Known(Player player, string item)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // False when the item has no shared data in ObjectDB or the player is missing.
            return prefab != null && player && player.IsMaterialKnown(prefab.m_name);
        }

        static Dictionary<string, int> plantAmounts;

        /// <summary>
        /// Removes up to amount from stacks whose drop prefab name matches, showing a removal
        /// message for each stack. It returns the number actually taken, which can be less than
        /// amount.
        /// </summary>
        public static int Take(Player player, string item, int amount)
        {
            Inventory inv = player.GetInventory();
            int taken = 0;
            // The item list is copied with ToList because RemoveItem changes the inventory during
            // the loop.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == item).ToList())
            {
                if (taken >= amount) break;
                int take = Mathf.Min(it.m_stack, amount - taken);
                player.ShowRemovedMessage(it, take);
                inv.RemoveItem(it, take);
                taken += take;
            }
            return taken;
        }
    }

    // Keeps the remedies working for the local player: the glow every frame, herb-sight once a
    // second. An error is logged only once.
    [HarmonyLib.HarmonyPatch]
    static class HerbRemedyPatches
    {
        /// <summary>
        /// Time of the next herb-sight pass, so UpdateSight runs at most once per second.
        /// </summary>
        static float nextSight;
        static bool reported;

        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        [HarmonyLib.HarmonyPostfix]
        static void Tick(Player __instance)
        {
            // Remote players' Update calls are ignored, because the pins and lights belong to this
            // machine's map and scene.
            if (__instance != Player.m_localPlayer) return;
            try
            {
                HerbTrade.UpdateGlow(__instance);
                if (Time.time >= nextSight)
                {
                    // The next pass is scheduled before running, so an exception still waits a
                    // full second before the next try.
                    nextSight = Time.time + 1f;
                    HerbTrade.UpdateSight(__instance);
                }
            }
            catch (Exception e)
            {
                // After the first error, later ones are swallowed without logging.
                if (reported) return;
                reported = true;
                Jotunn.Logger.LogError($"Kräuterhändlerin, Heilmittel: {e}");
            }
        }
    }
}
