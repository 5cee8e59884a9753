/*
 * Builds a hidden content set of three trader offers, each adding one inventory row and each gated
 * by a boss key, plus two helpers. Rows reads the stored row count from the player's unique keys.
 * RefreshLook copies an existing trader item's icon and buy effects onto an offer's trade entry,
 * and falls back to a leather-scrap icon when no such item exists.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Elvatec.Content;

/// <summary>
///     Pocket kits: an inventory row, gained for good.
/// </summary>
internal static class Pockets
{
    public const string Trader = "Haldor";
    public const int BaseRows = 4;
    public const int MaxRows = 9;
    public const string FallbackIcon = "LeatherScraps";

    /// <summary>The stored row count; -1 when none is stored.</summary>
    public static int Rows(Player player)
    {
        // A null or destroyed player, a missing "invrows" key or a non-numeric value gives -1. A
        // stored "5" gives 5.
        return player && player.TryGetUniqueKeyValue("invrows", out var value) && int.TryParse(value, out var rows)
            ? rows
            : -1;
    }

    /// <summary>The row's bag sprite is the vanilla buy's – by its key, else by the row-increment buy's, else a leather scrap.</summary>
    public static void RefreshLook(Trader trader, TraderOfferDef def, Trader.TradeItem trade)
    {
        // The first search matches the offer's LookFrom buy key. Only if that fails does it take
        // any item that increments "invrows". Both searches skip null entries and entries without
        // an icon.
        var vanilla = trader.m_items.FirstOrDefault(t => t != null && t.m_buyKey == def.LookFrom && t.m_icon) ??
                      trader.m_items.FirstOrDefault(t =>
                          t != null && t.m_incrementKey == "invrows" && t.m_icon);
        if (vanilla != null)
        {
            trade.m_icon = vanilla.m_icon;
            // Null buy effects become an empty list, so the trade never holds null.
            trade.m_buyPlayerEffects = vanilla.m_buyPlayerEffects ?? new EffectList();
            return;
        }
        // Without an ObjectDB instance or the prefab, the icon ends up null and the trade shows
        // none.
        var icon = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(FallbackIcon)?.GetComponent<ItemDrop>() : null;
        trade.m_icon = icon ? icon.m_itemData.GetIcon() : null;
        trade.m_buyPlayerEffects = new EffectList();
    }

    /// <summary>
    /// Appended to every description, and its leading space separates it from the sentence before.
    /// </summary>
    private const string ForGood =
        " One more row in your inventory – for this character, for good.";

    public static readonly ContentSet Set = new()
    {
        Name = "Pockets", Hidden = true,
        Offers = new[]
        {
            new TraderOfferDef
            {
                Trader = Trader, AddRows = 1, Price = 250, RequiredKey = "defeated_eikthyr", BuyKey = "km_pocket_eikthyr",
                LookFrom = "invslot1", NameEn = "Stag-hide taska",
                DescEn = "A belt taska of stag hide, stitched with sinew from Eikthyr's meadows." + ForGood
            },
            new TraderOfferDef
            {
                Trader = Trader, AddRows = 1, Price = 500, RequiredKey = "defeated_gdking", BuyKey = "km_pocket_elder",
                LookFrom = "invslot1", NameEn = "Birch-bark kont",
                DescEn = "A näverkont, the old pack of the north: birch bark woven light and tough as the forest the Elder guarded." + ForGood
            },
            new TraderOfferDef
            {
                Trader = Trader, AddRows = 1, Price = 4000, RequiredKey = "defeated_fader",
                BuyKey = "km_pocket_fader", LookFrom = "invslot2", NameEn = "Ashen ränsel",
                DescEn = "A ränsel of asksvin hide, cured in the heat of the Ashlands where Fader fell." + ForGood
            }
        },
        Talk = new[] { new TraderTalkDef { Trader = Trader, TextEn = "Felled one of the great ones? Then you have more to carry – I keep a bag for some of those occasions." } }
    };
}
