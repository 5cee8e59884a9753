using System.Linq;

namespace Elvatec.Content;

// Per-boss carry-weight belts, bought from Haldor: one belt per boss tier, each unlocked by that boss' key.
//
// Each belt clones Valheim's own BeltStrength and only changes its tint.
// The carry bonus comes from an SE_Stats buff applied while the belt is worn.
internal static class Belts
{
    /// <summary>
    /// Shared by every offer and the dialogue line, so all five belts and the talk sit with one
    /// trader.
    /// </summary>
    public const string Trader = "Haldor";

    // key, item, carry bonus, price, tint, display name (EN), description (EN).
    internal static readonly (string Key, string Id, float Carry, int Price, UnityEngine.Color Tint,
        string NameEn, string DescEn)[] Tiers =
    [
        ("defeated_bonemass", "KM_BeltBonemass",  250f, 1500, new UnityEngine.Color(0.55f, 0.70f, 0.40f),
            "Swamp-iron girdle",
            "Megingjord's big brother, forged of swamp iron and soaked in Bonemass' muck until it stopped smelling. Almost."),
        ("defeated_dragon",   "KM_BeltModer",     350f, 2000, new UnityEngine.Color(0.75f, 0.88f, 1.00f),
            "Drake-scale girdle",
            "Moder's scales, laced on frost-hardened leather. Cold to the touch, and it holds a mountain's worth of ore."),
        ("defeated_goblinking","KM_BeltYagluth",  450f, 2500, new UnityEngine.Color(0.85f, 0.55f, 0.30f),
            "Fuling-king's girdle",
            "The broad war-belt of a fuling chieftain, cut down to fit someone with a waist. Smells of smoke and old victories."),
        ("defeated_queen",    "KM_BeltQueen",     550f, 3000, new UnityEngine.Color(0.65f, 0.45f, 0.85f),
            "Seeker-silk girdle",
            "Dvergr work: silk spun from the Queen's brood, stitched with black metal thread. Light as mist, strong as a winch."),
        ("defeated_fader",    "KM_BeltFader",     650f, 3500, new UnityEngine.Color(0.90f, 0.35f, 0.25f),
            "Ashen girdle",
            "Tempered in the heat Fader left behind. Haldor swears it is the last belt he will ever sell – and the best."),
    ];

    /// <summary>
    /// Both the buff definition and the wearable's EquipBuff derive their name here, so they always
    /// match, e.g. "KM_BeltFader" becomes "KM_BeltFader_SE".
    /// </summary>
    private static string BuffId(string id) => id + "_SE";

    /// <summary>
    /// Static fields initialise in textual order, so Set must stay below Tiers; moved above it,
    /// Tiers would still be null here and Select would throw. Each tier yields one buff, one
    /// wearable and one offer. The description for 250 carry, formatted with "0", reads "+250 carry
    /// weight.".
    /// </summary>
    public static readonly ContentSet Set = new()
    {
        Name = "Belts",
        Buffs = Tiers.Select(t => Biomes.Make.Buff(BuffId(t.Id), t.NameEn,
            $"+{t.Carry:0} carry weight.", 0f, null, null,
            se => se.m_addMaxCarryWeight = t.Carry)).ToArray(),
        Wears = Tiers.Select(t => new WearDef
        {
            Id = t.Id, CloneFrom = "BeltStrength", Tint = t.Tint, NameEn = t.NameEn, EquipBuff = BuffId(t.Id),
            DescEn = t.DescEn + $" +{t.Carry:0} carry weight while worn. Takes the belt slot, like Megingjord.",
        }).ToArray(),
        Offers = Tiers.Select(t => new TraderOfferDef
            { Trader = Trader, Item = t.Id, Price = t.Price, RequiredKey = t.Key }).ToArray(),
        Talk = [new TraderTalkDef { Trader = Trader,
            TextEn = "Every great one you fell, the more you haul home. I keep a stronger belt for each of them." }],
    };
}
