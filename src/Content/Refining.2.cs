using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;

namespace Elvatec.Content;

internal static class Refining
{
    public const string Station = "UpgradeStation";
    public const int IdolTiers = 8;
    public const float Chance = 1f;
    public const int IdolsPerLevel = 2;
    public const string Trader = "Haldor";

    private static ConfigEntry<bool> vanillaMode;
    private static bool subscribed;
    /// <summary>true: keep each refining recipe exactly as Iron Gate wrote it. false (default): Kinger's Feast – certain, with more idols past the recipe's top quality.</summary>
    public static bool VanillaMode => vanillaMode == null || vanillaMode.Value;

    /// <summary>Test seam for switching between the original and adapted chances.</summary>
    internal static bool VanillaModeForTest { get => VanillaMode; set => vanillaMode.Value = value; }

    /// <summary>Every refining idol's own pre-pack success chance, keyed by prefab name – captured before any adaptation overwrites them, so the vanilla setting restores the author's numbers rather than its own.</summary>
    private static readonly Dictionary<string, float> OriginalUpgradeChances = new();
    /// <summary>
    /// Falls back to the caller's value when Resolve has not yet seen that idol.
    /// </summary>
    public static float OriginalChance(string idolId, float fallback) =>
        OriginalUpgradeChances.TryGetValue(idolId, out var vanilla) ? vanilla : fallback;

    /// <summary>
    /// Tier 0 weapon gives "Upgrader0Weapon"; tiers run 0 to IdolTiers - 1.
    /// </summary>
    public static string IdolId(int tier, bool armor) => $"Upgrader{tier}{(armor ? "Armor" : "Weapon")}";

    /// <summary>Idol prefabs by tier, weapon before armor.</summary>
    public static IEnumerable<string> Idols =>
        Enumerable.Range(0, IdolTiers).SelectMany(tier => new[] { IdolId(tier, false), IdolId(tier, true) });

    public const int PricePerTier = 50;

    /// <summary>
    /// Tier 0 costs 50, tier 7 costs 400.
    /// </summary>
    public static int IdolPrice(int tier) => PricePerTier * (tier + 1);

    /// <summary>
    /// Indexed by idol tier, so its length must equal IdolTiers.
    /// </summary>
    public static readonly LootTier[] IdolBiomes =
    {
        LootTier.Meadows, LootTier.BlackForest, LootTier.Swamp, LootTier.Mountain,
        LootTier.Plains, LootTier.Mistlands, LootTier.Ashlands, LootTier.DeepNorth
    };

    public static readonly ContentSet Set = new()
    {
        Name = "Refining",
        Hidden = true,
        Offers = Enumerable.Range(0, IdolTiers).SelectMany(tier =>
            new[] { false, true }.Select(armor => new TraderOfferDef
            {
                Trader = "Haldor", Item = IdolId(tier, armor),
                Price = IdolPrice(tier), Known = true
            })).ToArray()
    };

    /// <summary>Binds the vanilla switch; a change re-applies the chances.</summary>
    public static void Init(ConfigFile config)
    {
        // Defaults to false, so always-succeeding refining is what applies without a setting.
        vanillaMode = config.Bind("Forge of Potential", "Vanilla", false,
            "true = unveränderte Vanilla-Verfeinerung (Fehlschlag kann das Item zerstören); false = Kinger's Feast: jeder Versuch gelingt.");
        // Re-running Resolve restores the captured chances or forces certainty straight away, with
        // no restart.
        vanillaMode.SettingChanged += (_, _) => Resolve();
    }

    // Each idol requirement's recipe top quality – what the author's recipes can reach.
    private static readonly Dictionary<Piece.Requirement, int> IdolTops = new();

    /// <summary>Past the top quality the idol amount grows: twice the base per step beyond the first.</summary>
    public static int IdolCost(int baseAmount, int step) => step > 1 ? baseAmount * 2 * (step - 1) : baseAmount;

    /// <summary>Kinger's Feast only: the idols a level past the recipe's top quality costs.</summary>
    public static bool TryIdolCost(Piece.Requirement requirement, int level, out int amount)
    {
        // Only from the second level past the top does the amount change; the first level past the
        // top keeps the recipe's own amount. With top 3 and base 1, level 4 costs 1, level 5 costs
        // 2, level 6 costs 4.
        if (!VanillaMode && requirement != null && IdolTops.TryGetValue(requirement, out var top) && level - top > 1)
        {
            amount = IdolCost(requirement.m_amount, level - top);
            return true;
        }
        amount = 0;
        return false;
    }

    /// <summary>Applies the chances once items are registered; subscribes only once.</summary>
    public static void Register()
    {
        if (subscribed) return;
        subscribed = true;
        ItemManager.OnItemsRegistered += Resolve;
    }

    /// <summary>Records each idol requirement's top quality and sets the idol's upgrade chance for the current mode.</summary>
    public static void Resolve()
    {
        try
        {
            // Tops are rebuilt on each run because recipe requirement objects can be replaced when
            // ObjectDB reloads.
            IdolTops.Clear();
        var db = ObjectDB.instance;
        if (!db) return;
        var chancesSet = new HashSet<string>();
        var observed = new SortedSet<float>();
        foreach (var recipe in db.m_recipes)
        {
            var requirement = IdolRequirementOf(recipe);
            if (requirement == null || !requirement.m_resItem || !recipe.m_item) continue;
            IdolTops[requirement] = recipe.m_item.m_itemData.m_shared.m_maxQuality;
            var shared = requirement.m_resItem.m_itemData.m_shared;
            var name = requirement.m_resItem.name;
            // A chance is captured only the first time, before this method overwrites it, so
            // switching back to vanilla restores the pre-pack value and not 1.
            if (!OriginalUpgradeChances.ContainsKey(name)) OriginalUpgradeChances[name] = shared.m_upgradeChance;
            var original = OriginalUpgradeChances[name];
            var chance = VanillaMode ? original : Chance;
            // Only idols whose chance actually changes are counted in the log summary.
            if (!UnityEngine.Mathf.Approximately(shared.m_upgradeChance, chance))
            {
                observed.Add(shared.m_upgradeChance);
                chancesSet.Add(name);
                shared.m_upgradeChance = chance;
            }
        }
        Jotunn.Logger.LogInfo(
            VanillaMode
                     ? $"Verfeinern: Vanilla-Modus; {IdolTops.Count} Rezepte mit Idol, Chancen und Mengen unverändert"
                     : $"Verfeinern: Kinger's Feast-Modus; {IdolTops.Count} Rezepte mit Idol, über der Höchststufe 1, 2, 4, 6 … Idole je Versuch"
                 + (chancesSet.Count > 0
                     ? $"; {chancesSet.Count} Idole von {string.Join("/", observed.Select(c => c.ToString("P0")))} auf {Chance:P0} Erfolg"
                     : ""));
        }
        catch (Exception ex)
        {
            // A failure is logged but not rethrown, so item registration carries on and chances
            // stay as they were.
            Jotunn.Logger.LogWarning($"Verfeinern: Idole nicht angepasst: {ex}");
        }
    }

    /// <summary>The highest tier whose biome the loot tier reaches, weapon or armor by a coin toss.</summary>
    public static string IdolFor(LootTier tier, Random rng)
    {
        var index = 0;
        for (var i = 0; i < IdolBiomes.Length; i++)
            if (IdolBiomes[i] <= tier) index = i;
        // True, meaning armor, with a probability of one half.
        return IdolId(index, rng.NextDouble() < 0.5);
    }

    /// <summary>The recipe's first resource flagged as upgrader resource.</summary>
    public static Piece.Requirement IdolRequirementOf(Recipe recipe) =>
        recipe ? recipe.m_resources.FirstOrDefault(r => r is { m_upgraderResource: true }) : null;

    public static ItemDrop IdolOf(Recipe recipe) => IdolRequirementOf(recipe)?.m_resItem;
}

[HarmonyLib.HarmonyPatch]
internal static class RefiningPatches
{
    /// <summary>Kinger's Feast replaces the idol amount for levels past the recipe's top quality.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    [HarmonyLib.HarmonyPostfix]
    private static void MoreIdols(Piece.Requirement __instance, int qualityLevel, ref int __result)
    {
        // Outside Kinger's Feast, or at or below top + 1, the game's own amount is kept.
        if (Refining.TryIdolCost(__instance, qualityLevel, out var need)) __result = need;
    }
}
