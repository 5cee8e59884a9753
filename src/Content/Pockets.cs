/*
 * Defines a hidden trader content set that sells seven one-row inventory upgrades, each unlocked
 * by a boss-defeat key and priced from 300 to 5500, plus one line of trader talk. Rows reads the
 * player's current row count from the per-player unique key "invrows". RefreshLook gives a
 * generated trade entry the icon and purchase effects of a matching entry already on the trader,
 * or falls back to a stock item icon.
 */
using System.Linq;
using UnityEngine;

namespace Elvatec.Content
{
    internal static class Pockets
    {
        public const string Trader = "Haldor";
        public const int BaseRows = 4;
        public const int MaxRows = 9;
        private const string ForGood = " One more row in your inventory – for this character, for good.";

        public const string FallbackIcon = "LeatherScraps";

        /// <summary>
        /// Returns -1 when the count can't be read, so callers can tell "unknown" apart from a real
        /// count.
        /// </summary>
        public static int Rows(Player player)
        {
            string value;
            int rows;
            // Unity's bool conversion on player also treats a destroyed Player as missing; a
            // stored value that isn't an integer also yields -1.
            if (!player || !player.TryGetUniqueKeyValue("invrows", out value) || !int.TryParse(value, out rows)) return -1;
            return rows;
        }

        public static void RefreshLook(Trader trader, TraderOfferDef def, Trader.TradeItem trade)
        {
            // Entries without an icon are skipped because only the icon and effects are copied;
            // the first search matches the offer's LookFrom buy key, the second takes any entry
            // that increments "invrows".
            var look = Enumerable.FirstOrDefault(trader.m_items, delegate(Trader.TradeItem t) { return t != null && t.m_buyKey == def.LookFrom && t.m_icon; })
                ?? Enumerable.FirstOrDefault(trader.m_items, delegate(Trader.TradeItem t) { return t != null && t.m_incrementKey == "invrows" && t.m_icon; });
            if (look != null)
            {
                trade.m_icon = look.m_icon;
                // A null effect list becomes an empty one, so the trade never carries a null.
                trade.m_buyPlayerEffects = look.m_buyPlayerEffects ?? new EffectList();
                return;
            }
            // ObjectDB.instance can be absent, and GetItemPrefab may find nothing, so both lookups
            // are guarded instead of throwing.
            var fallback = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(FallbackIcon)?.GetComponent<ItemDrop>() : null;
            // Without a fallback prefab the trade ends up with no icon and an empty effect list.
            trade.m_icon = fallback ? fallback.m_itemData.GetIcon() : null;
            trade.m_buyPlayerEffects = new EffectList();
        }

        /// <summary>
        /// Every offer adds exactly one row; the first four copy their look from "invslot1", the
        /// last three from "invslot2".
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Pockets",
            Hidden = true,
            Offers = new[]
            {
            new TraderOfferDef { Trader = Trader, AddRows = 1, Price = 300, RequiredKey = "defeated_eikthyr", BuyKey = "km_pocket_eikthyr",     LookFrom = "invslot1", NameEn = "Stag-hide taska",
                DescEn = "A hefty belt taska of stag hide, stitched with sinew from Eikthyr's meadows. Room for a little more. One more row in your inventory – for this character, for good." },
            new TraderOfferDef { Trader = Trader, AddRows = 1, Price = 600, RequiredKey = "defeated_gdking", BuyKey = "km_pocket_elder", LookFrom = "invslot1", NameEn = "Birch-bark kont",
                DescEn = "A larger näverkont, woven tight with birch bark. Much roomier than the stag taska. One more row in your inventory – for this character, for good." },
            new TraderOfferDef { Trader = Trader, AddRows = 1, Price = 900, RequiredKey = "defeated_bonemass", BuyKey = "km_pocket_bonemass",     LookFrom = "invslot1", NameEn = "Swamp-leather scrip",
                DescEn = "Heavy, oiled swamp-leather, reinforced to haul the spoils of Bonemass without splitting open. One more row in your inventory – for this character, for good." },
            new TraderOfferDef { Trader = Trader, AddRows = 1, RequiredKey = "defeated_dragon", Price = 1400, BuyKey = "km_pocket_moder",     LookFrom = "invslot1", NameEn = "Frost-rimed byrsa",
                DescEn = "A great byrsa lined in wolf-pelt and stiffened with dragon scales. Carries like a pack meant for the mountains. One more row in your inventory – for this character, for good." },
            new TraderOfferDef { Trader = Trader, AddRows = 1, RequiredKey = "defeated_goblinking", Price = 2200, BuyKey = "km_pocket_yagluth",     LookFrom = "invslot2", NameEn = "Goblin-hide ränsel",
                DescEn = "A broad ränsel of goblin-hide, stitched in plains-leather and bound with iron. Noticeably larger than before. One more row in your inventory – for this character, for good." },
            new TraderOfferDef { Trader = Trader, AddRows = 1, RequiredKey = "defeated_queen", Price = 3500, BuyKey = "km_pocket_queen", LookFrom = "invslot2", NameEn = "Silken dvergr scrip",
                DescEn = "Crafted by secretive hands, this silk-lined dvergr scrip is absurdly roomy. Fit to haul an entire Mistlands haul. One more row in your inventory – for this character, for good." },
            new TraderOfferDef { Trader = Trader, AddRows = 1, RequiredKey = "defeated_fader", Price = 5500, BuyKey = "km_pocket_fader", LookFrom = "invslot2", NameEn = "Ashen great ränsel",
                DescEn = "A massive ashen ränsel of asksvin hide, cured in the heat of the Ashlands. The largest pack Haldor will ever part with. One more row in your inventory – for this character, for good." },
            },
            Talk = new[]
            {
                new TraderTalkDef { Trader = Trader, TextEn = "Felled one of the great ones? Then you have more to carry – I keep a bag for some of those occasions." },
            },
        };
    }
}
