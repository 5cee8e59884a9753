/*
 * Adjusts the game's refining idols, named "Upgrader{tier}Weapon" or "Upgrader{tier}Armor" for
 * tiers 0 to 7, and sells all sixteen at a trader. Init binds a "Vanilla" config switch, Register
 * hooks Resolve to Jotunn's item registration once, and each Resolve rescans ObjectDB recipes.
 * Resolve records each idol requirement's crafted-item max quality in IdolTops, and keeps each
 * idol's first-seen upgrade chance. It sets the chance to 1 or back to the original, depending on
 * the mode. A Harmony postfix on Piece.Requirement.GetAmount then asks TryIdolCost to raise idol
 * counts above max quality when not in vanilla mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content
{
    internal static class Refining
    {
        public const string Station = "UpgradeStation";
        public const int IdolTiers = 8;
        /// <summary>
        /// A chance of 1 means every refining attempt succeeds.
        /// </summary>
        public const float Chance = 1f;
        public const int IdolsPerLevel = 2;
        public const int PricePerTier = 50;
        public const string Trader = "Haldor";

        private static ConfigEntry<bool> vanillaMode;
        // Einmalig anmelden.
        private static bool subscribed;

        /// <summary>
        /// Before Init binds the entry, this reports vanilla mode, even though the bound default is
        /// false.
        /// </summary>
        public static bool VanillaMode { get { return vanillaMode == null || vanillaMode.Value; } }
        /// <summary>
        /// The setter dereferences the config entry, so it throws if Init has not run.
        /// </summary>
        internal static bool VanillaModeForTest { get { return VanillaMode; } set { vanillaMode.Value = value; } }

        /// <summary>
        /// Returns the fallback for an idol Resolve has not yet seen.
        /// </summary>
        public static float OriginalChance(string idolId, float fallback)
        {
            float v;
            return OriginalUpgradeChances.TryGetValue(idolId, out v) ? v : fallback;
        }

        /// <summary>
        /// For example, tier 3 with armor gives "Upgrader3Armor".
        /// </summary>
        public static string IdolId(int tier, bool armor) { return string.Format("Upgrader{0}{1}", tier, armor ? "Armor" : "Weapon"); }
        /// <summary>
        /// Yields 16 ids: weapon then armor for each tier 0 to 7.
        /// </summary>
        public static IEnumerable<string> Idols { get { return Enumerable.SelectMany(Enumerable.Range(0, IdolTiers), delegate(int tier) { return new[] { IdolId(tier, false), IdolId(tier, true) }; }); } }
        /// <summary>
        /// Tier 0 costs 50 and tier 7 costs 400.
        /// </summary>
        public static int IdolPrice(int tier) { return PricePerTier * (tier + 1); }

        public static void Init(ConfigFile config)
        {
            vanillaMode = config.Bind("Forge of Potential", "Vanilla", false, "true = unveränderte Vanilla-Verfeinerung (Fehlschlag kann das Item zerstören); false = Kinger's Feast: jeder Versuch gelingt.");
            // Re-running Resolve on change switches chances between original and 1 without a
            // restart.
            vanillaMode.SettingChanged += delegate { Resolve(); };
        }

        /// <summary>
        /// The array index is the idol tier, so this order must match tiers 0 to 7.
        /// </summary>
        public static readonly LootTier[] IdolBiomes = new[] { LootTier.Meadows, LootTier.BlackForest, LootTier.Swamp, LootTier.Mountain, LootTier.Plains, LootTier.Mistlands, LootTier.Ashlands, LootTier.DeepNorth };
        public static string IdolFor(LootTier tier, System.Random rng)
        {
            var at = 0;
            // Keeps the last biome at or below the given tier, relying on the LootTier enum order;
            // a tier below Meadows stays at index 0.
            for (var i = 0; i < IdolBiomes.Length; i++)
                if (IdolBiomes[i] <= tier) at = i;
            // Armor and weapon idols are picked with equal odds.
            return IdolId(at, rng.NextDouble() < 0.5);
        }

        /// <summary>
        /// Maps each idol requirement to the max quality of the item its recipe crafts.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int> IdolTops = new Dictionary<Piece.Requirement, int>();
        /// <summary>
        /// Filled once per idol prefab name, so later Resolve runs don't overwrite the originals
        /// with 1.
        /// </summary>
        private static readonly Dictionary<string, float> OriginalUpgradeChances = new Dictionary<string, float>();

        public static Piece.Requirement IdolRequirementOf(Recipe recipe)
        {
            if (!recipe) return null;
            return Enumerable.FirstOrDefault(recipe.m_resources, delegate(Piece.Requirement r) { return r != null && r.m_upgraderResource; });
        }

        public static ItemDrop IdolOf(Recipe recipe) { var r = IdolRequirementOf(recipe); return r == null ? null : r.m_resItem; }

        /// <summary>
        /// step is the number of levels past max quality; with base 1, steps 1, 2, 3, 4 cost 1, 2,
        /// 4, 6.
        /// </summary>
        public static int IdolCost(int baseAmount, int step) { return step > 1 ? baseAmount * 2 * (step - 1) : baseAmount; }

        public static bool TryIdolCost(Piece.Requirement requirement, int level, out int amount)
        {
            int top;
            // Only steps of 2 or more are overridden, since step 1 already equals the base amount;
            // vanilla mode never overrides.
            if (!VanillaMode && requirement != null && IdolTops.TryGetValue(requirement, out top) && level - top > 1)
            {
                amount = IdolCost(requirement.m_amount, level - top);
                return true;
            }
            amount = 0;
            return false;
        }

        public static void Register()
        {
            if (subscribed) return;
            subscribed = true;
            Jotunn.Managers.ItemManager.OnItemsRegistered += Resolve;
        }

        public static void Resolve()
        {
            try
            {
                // Cleared first so requirement objects from an earlier ObjectDB don't keep
                // matching; with no ObjectDB the map stays empty and no cost is raised.
                IdolTops.Clear();
                var objectDb = ObjectDB.instance;
                if (!objectDb) return;
                var revert = new HashSet<string>();
                // Distinct prior chances, sorted, are kept only for the log line.
                var before = new SortedSet<float>();
                foreach (var recipe in objectDb.m_recipes)
                {
                    var requirement = IdolRequirementOf(recipe);
                    if (requirement == null || !requirement.m_resItem || !recipe.m_item) continue;
                    IdolTops[requirement] = recipe.m_item.m_itemData.m_shared.m_maxQuality;
                    var shared = requirement.m_resItem.m_itemData.m_shared;
                    var name = requirement.m_resItem.name;
                    if (!OriginalUpgradeChances.ContainsKey(name)) OriginalUpgradeChances[name] = shared.m_upgradeChance;
                    var target = VanillaMode ? OriginalUpgradeChances[name] : Chance;
                    // Approximate comparison avoids rewriting and counting idols whose chance
                    // already matches despite float noise.
                    if (!Mathf.Approximately(shared.m_upgradeChance, target))
                    {
                        before.Add(shared.m_upgradeChance);
                        revert.Add(name);
                        // This writes the prefab's shared item data, not a single item instance.
                        shared.m_upgradeChance = target;
                    }
                }
                Jotunn.Logger.LogInfo(VanillaMode
                    ? string.Format("Verfeinern: Vanilla-Modus; {0} Rezepte mit Idol, Chancen und Mengen unverändert", IdolTops.Count)
                    : string.Format("Verfeinern: Kinger's Feast-Modus; {0} Rezepte mit Idol, über der Höchststufe 1, 2, 4, 6 … Idole je Versuch", IdolTops.Count)
                        + (revert.Count > 0 ? string.Format("; {0} Idole von {1} auf ", revert.Count, string.Join("/", Enumerable.Select(before, delegate(float c) { return c.ToString("P0"); }))) + string.Format("{0:P0} Erfolg", Chance) : string.Empty));
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Verfeinern: Idole nicht angepasst: " + ex); }
        }

        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Refining",
            Hidden = true,
            Offers = Enumerable.SelectMany(Enumerable.Range(0, IdolTiers), delegate(int tier) { return Enumerable.Select(new[] { false, true }, delegate(bool armor) { return new TraderOfferDef { Trader = Trader, Item = IdolId(tier, armor), Price = IdolPrice(tier), Known = true }; }); }).ToArray(),
        };
    }

    // Die Staffel als Spielregel: jeder Requirement-Zugriff fragt Refining.TryIdolCost.
    [HarmonyPatch]
    static class RefiningPatches
    {
        /// <summary>
        /// Postfix on GetAmount: the game's amount stands unless TryIdolCost supplies a larger idol
        /// count.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        [HarmonyPostfix]
        static void MoreIdols(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            int amount;
            if (Refining.TryIdolCost(__instance, qualityLevel, out amount)) __result = amount;
        }
    }
}
