/*
 * Lets recipes and build pieces be paid from chests near the player as well as from the inventory.
 * Postfixes on the requirement checks recount materials as inventory plus every accessible chest
 * in range, and the requirement row in the crafting panel shows that combined total. A
 * ConsumeResources prefix then takes the cost from the inventory first and the chests after it,
 * and skips the vanilla payment. Each check depends on NearbyContainers, which caches a chest scan
 * for half a second, and on CanAccess, which filters that list per chest. Everything stands down
 * when the config switch is off or when OtherChestCrafter finds another mod that already crafts
 * from chests.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elvatec.Content;

// Dratenia's Feast crafting: ingredients stored in nearby chests can be paid
// for crafting and building without being moved into the inventory first.
[HarmonyPatch]
internal static class NearbyCraftingPatches
{
    /// <summary>
    /// Holds the m_resources arrays of the "any one ingredient" recipes and is matched by array
    /// reference, which lets ConsumeResources, given only an array, tell which recipe it belongs
    /// to.
    /// </summary>
    private static HashSet<Piece.Requirement[]> AnyOneIngredientRecipes;
    /// <summary>
    /// Marks which ObjectDB the set above was built from, so it is rebuilt when ObjectDB.instance
    /// is replaced.
    /// </summary>
    private static ObjectDB cachedObjectDb;
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> radius;
    /// <summary>
    /// cachedPlayer, cachedPosition and cachedRadius record the state of the last chest scan, and
    /// nextScan is the time at which that scan expires.
    /// </summary>
    private static Player cachedPlayer;
    private static Vector3 cachedPosition;
    private static float cachedRadius;
    private static float nextScan;
    /// <summary>
    /// The scan result is reused across calls and returned to every caller. NoContainers stays
    /// empty and is returned when there is nothing to scan.
    /// </summary>
    private static readonly List<Container> Containers = new List<Container>();
    private static readonly List<Container> NoContainers = new List<Container>();

    /// <summary>
    /// Must run before any patch reads Active, because Active dereferences the enabled entry.
    /// </summary>
    public static void Init(ConfigFile config)
    {
        enabled = config.Bind(
            "Crafting", "AusKistenCraften", true,
            "Dratenia's Feast Crafting: true nutzt zugängliche Kisten im Radius; false lässt das Vanilla-Crafting unverändert. Craftet schon AzuCraftyBoxes oder BetrValheim (Craft from containers) aus Kisten, hält sich die Mod automatisch raus.");
        radius = config.Bind(
            "Crafting", "Kistenradius", 10f,
            new ConfigDescription(
                "Maximale Entfernung zu Kisten, deren Materialien verwendet werden. Änderungen gelten sofort.",
                new AcceptableValueRange<float>(1f, 50f)));
    }

    /// <summary>
    /// Reads OtherChestCrafter on every access, which stays cheap because that method answers from
    /// its five-second cache.
    /// </summary>
    internal static bool Active => enabled.Value && OtherChestCrafter() == null;
    /// <summary>
    /// Starts at -1 so the first call always performs a real check.
    /// </summary>
    private static float nextOtherCheck = -1f;
    private static string deferredTo;

    // Does another mod already craft from chests (AzuCraftyBoxes, BetrValheim's
    // "Craft from containers")? Then Dratenia's Feast stands back to avoid double
    // consumption. The check repeats every five seconds, so a runtime toggle in the
    // other mod's settings takes effect without a restart.
    internal static string OtherChestCrafter()
    {
        // Until the five seconds are up, the previous answer is returned unchanged.
        if (Time.time < nextOtherCheck)
            return deferredTo;
        nextOtherCheck = Time.time + 5f;
        string other = null;
        // Having AzuCraftyBoxes loaded is enough to defer, while BetrValheim only counts when its
        // "Craft from containers" setting is currently true.
        if (Chainloader.PluginInfos.ContainsKey("Azumatt.AzuCraftyBoxes"))
            other = "AzuCraftyBoxes";
        else if (Chainloader.PluginInfos.TryGetValue("dezzycode.valheim.betrvalheim", out BepInEx.PluginInfo info)
                 && info.Instance && info.Instance.Config.TryGetEntry("3 - Crafting", "Craft from containers", out ConfigEntry<bool> entry) && entry.Value)
            other = "BetrValheim (Craft from containers)";
        // Logs only when the deferring mod changes, not on every recheck.
        if (other != null && other != deferredTo)
            Jotunn.Logger.LogInfo("Kisten-Crafting: " + other + " craftet schon aus Kisten – Dratenia's Feast hält sich raus");
        deferredTo = other;
        return other;
    }

    /// <summary>
    /// Reads and writes the persisted config value directly.
    /// </summary>
    internal static bool EnabledForTest
    {
        get => enabled.Value;
        set => enabled.Value = value;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    [HarmonyPostfix]
    private static void IncludeNearbyRecipeMaterials(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
    {
        // Discovery checks keep the vanilla result, so known-recipe discovery still goes by the
        // inventory alone.
        if (discover || !Active || !piece)
            return;

        var nearby = NearbyContainers(__instance);
        if (nearby.Count == 0)
            return;

        var station = __instance.GetCurrentCraftingStation();
        // Replaces the vanilla result in both directions, because the combined count includes the
        // inventory anyway.
        __result = HasRequirements(__instance, nearby, piece.m_resources, station, qualityLevel, amount, piece.m_requireOnlyOneIngredient, true);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void EnforceNearbyRecipeMaterials(Player __instance, Recipe recipe, bool discover, int qualityLevel, int amount, ref bool __result)
    {
        // Priority.Last makes this postfix run after the others and have the last word. With the
        // no-cost cheat on, the vanilla answer stands.
        if (discover || !Active || __instance.NoCostCheat() || !recipe)
            return;

        var nearby = NearbyContainers(__instance);
        if (nearby.Count == 0)
            return;

        var station = __instance.GetCurrentCraftingStation();
        ItemDrop.ItemData.SharedData shared = recipe.m_item ? recipe.m_item.m_itemData.m_shared : null;
        // Rebuilds the vanilla conditions itself. The DLC test passes when the item has no DLC, or
        // when DLCMan reports it as installed, then the station requirement and the chest-aware
        // material count both have to hold.
        var dlcInstalled = shared == null || string.IsNullOrEmpty(shared.m_dlc)
            || (DLCMan.instance && DLCMan.instance.IsDLCInstalled(shared.m_dlc));
        __result = dlcInstalled
            && __instance.RequiredCraftingStation(recipe, qualityLevel, true)
            && HasRequirements(__instance, nearby, recipe.m_resources, station, qualityLevel, amount, recipe.m_requireOnlyOneIngredient, true);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement),
        typeof(Transform), typeof(Piece.Requirement), typeof(Player), typeof(bool), typeof(int), typeof(int))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void ShowNearbyIngredientTotals(Transform __0, Piece.Requirement __1, Player __2, int __4, int __5, bool __result)
    {
        // Harmony binds these positionally: __0 is the requirement's UI row, __1 the requirement,
        // __2 the player, __4 the level passed to GetAmount and __5 its multiplier. The method
        // acts only on rows the vanilla setup actually showed.
        if (!__result || !Active || !__0 || !(__1?.m_resItem) || !__2 || __2.NoCostCheat())
            return;

        var nearby = NearbyContainers(__2);
        if (nearby.Count == 0)
            return;

        var amountText = __0.Find("res_amount")?.GetComponent<TMP_Text>();
        if (!amountText)
            return;

        var item = __1.m_resItem.m_itemData;
        // Example: if GetAmount gives 5 and the multiplier is 2, the row needs 10, and with 7
        // available it reads "7/10" in red.
        var required = __1.GetAmount(__4) * __5;
        var available = CountAvailable(__2, nearby, item.m_shared.m_name, item.m_shared.m_maxQuality);
        amountText.text = available + "/" + required;
        amountText.color = available >= required ? Color.white : Color.red;
    }
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    [HarmonyPostfix]
    private static void IncludeNearbyBuildMaterials(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        // Can only turn a failed build check into a success, and only in CanBuild mode. Other
        // modes and successful checks are left alone.
        if (__result || !Active || mode != Player.RequirementMode.CanBuild)
            return;

        var nearby = NearbyContainers(__instance);
        if (nearby.Count == 0 || !CanBuildAtCurrentStation(__instance, piece))
            return;

        // With no station, AppliesAtStation drops upgrade-resource rows. With useQuality off,
        // items of every quality count.
        __result = HasRequirements(__instance, nearby, piece.m_resources, null, 1, 1, false, false);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources), typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int))]
    [HarmonyPrefix]
    private static bool ConsumeFromNearbyContainers(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        // Returning true lets the vanilla ConsumeResources run, which happens when the feature is
        // off or no chest is in range.
        if (!Active)
            return true;

        var nearby = NearbyContainers(__instance);
        if (nearby.Count == 0)
            return true;

        var inventory = __instance.GetInventory();
        var station = __instance.GetCurrentCraftingStation();

        // A recipe row with "any one of" ingredients must spend one ingredient
        // that is available in full, not the first one that has any amount.
        // Payment runs before the crafted item is awarded, so rejecting an
        // under-stocked ingredient does not delete ingredients.
        if (IsAnyOneIngredientRecipe(requirements))
        {
            // Picks the first row whose full amount times the multiplier can be covered, in array
            // order.
            var selected = requirements.FirstOrDefault(requirement =>
                requirement?.m_resItem
                && AppliesAtStation(requirement, station)
                && requirement.GetAmount(qualityLevel) > 0
                && CountAvailable(__instance, nearby, requirement.m_resItem.m_itemData.m_shared.m_name,
                    requirement.m_resItem.m_itemData.m_shared.m_maxQuality)
                    >= requirement.GetAmount(qualityLevel) * multiplier);
            // If no single ingredient is fully stocked, vanilla consumption handles the payment.
            if (selected is null)
                return true;
            // Replaces the row list with the chosen row only, so just that ingredient is paid.
            requirements = new[] { selected };
        }

        // If the combined stock falls short, this returns false before anything is removed, so
        // neither this code nor vanilla takes any items.
        if (!HasRequirements(__instance, nearby, requirements, station, qualityLevel, multiplier, false, true))
            return false;

        foreach (var requirement in requirements)
        {
            if (requirement?.m_resItem == null || !AppliesAtStation(requirement, station))
                continue;

            var required = requirement.GetAmount(qualityLevel) * multiplier;
            if (required <= 0)
                continue;

            // Takes from the inventory first. Example: 5 needed and 3 carried leaves 2 to come
            // from the chests, in scan order.
            required -= RemoveResources(
                inventory, requirement.m_resItem.m_itemData.m_shared.m_name, required, itemQuality);

            foreach (var container in nearby)
            {
                if (required <= 0)
                    break;
                if (!CanAccess(__instance, container))
                    continue;

                // Removal only goes ahead on a chest whose network object this client owns after
                // claiming it. A chest that still isn't owned is skipped.
                container.m_nview.ClaimOwnership();
                if (!container.m_nview.IsOwner())
                    continue;

                var containerInventory = container.GetInventory();
                var removed = containerInventory == null
                    ? 0
                    : RemoveResources(
                        containerInventory, requirement.m_resItem.m_itemData.m_shared.m_name, required, itemQuality);
                // Saves only chests that actually lost items, so their stored state is written
                // back.
                if (removed > 0)
                {
                    container.Save();
                    required -= removed;
                }
            }
        }

        // Always false once payment ran here, so the vanilla method never charges a second time.
        return false;
    }

    private static bool IsAnyOneIngredientRecipe(Piece.Requirement[] requirements)
    {
        var objectDb = ObjectDB.instance;
        if (!objectDb || requirements is null)
            return false;

        // When the ObjectDB is the same one, the cached set is reused; otherwise it is rebuilt
        // from all recipes flagged requireOnlyOneIngredient.
        if (ReferenceEquals(cachedObjectDb, objectDb))
            return AnyOneIngredientRecipes.Contains(requirements);

        cachedObjectDb = objectDb;
        AnyOneIngredientRecipes = new HashSet<Piece.Requirement[]>(objectDb.m_recipes
            .Where(recipe => recipe && recipe.m_requireOnlyOneIngredient)
            .Select(recipe => recipe.m_resources));
        return AnyOneIngredientRecipes.Contains(requirements);
    }
    private static bool CanBuildAtCurrentStation(Player player, Piece piece)
    {
        if (!piece)
            return false;

        // Never look through walls to craft at remote crafting stations.
        var zoneSystem = ZoneSystem.instance;
        // A piece that names a crafting station needs that station within build range of the
        // player, unless the NoWorkbench global key is set.
        if (piece.m_craftingStation
            && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position)
            && (!zoneSystem || !zoneSystem.GetGlobalKey(GlobalKeys.NoWorkbench)))
            return false;

        return string.IsNullOrEmpty(piece.m_dlc)
            || (DLCMan.instance && DLCMan.instance.IsDLCInstalled(piece.m_dlc));
    }

    /// <summary>
    /// Only rows with an item, a positive amount and a match at the station are counted. On that
    /// filtered list, anyOne succeeds if any single row can be covered alone, and an empty list is
    /// false with anyOne but true without it.
    /// </summary>
    private static bool HasRequirements(Player player, List<Container> nearby, Piece.Requirement[] requirements, CraftingStation station, int qualityLevel, int amount, bool anyOne, bool useQuality)
    {
        if (requirements is null)
            return false;

        var relevantRequirements = requirements
            .Where(requirement => requirement?.m_resItem && requirement.GetAmount(qualityLevel) > 0
                && AppliesAtStation(requirement, station))
            .ToList();

        if (anyOne)
        {
            return relevantRequirements.Any(requirement =>
            {
                var required = requirement.GetAmount(qualityLevel) * amount;
                var maxQuality = useQuality ? requirement.m_resItem.m_itemData.m_shared.m_maxQuality : -1;
                return CountAvailable(player, nearby, requirement.m_resItem.m_itemData.m_shared.m_name, maxQuality) >= required;
            });
        }

        // Rows for the same item are added together. Example: rows of 5 and 3 wood with amount 2
        // need 16 wood in total, counted up to the highest maxQuality among those rows.
        foreach (var group in relevantRequirements.GroupBy(requirement => requirement.m_resItem.m_itemData.m_shared.m_name))
        {
            var required = group.Sum(requirement => requirement.GetAmount(qualityLevel) * amount);
            var maxQuality = useQuality
                ? group.Max(requirement => requirement.m_resItem.m_itemData.m_shared.m_maxQuality)
                : -1;
            if (CountAvailable(player, nearby, group.Key, maxQuality) < required)
                return false;
        }
        return true;
    }

    /// <summary>
    /// With a station, the row's upgrade flag must equal the station's m_upgrader. Without a
    /// station, only rows that are not upgrade resources apply.
    /// </summary>
    private static bool AppliesAtStation(Piece.Requirement requirement, CraftingStation station)
    {
        // Stationless crafting and normal upgrades must not consume resources
        // earmarked for a different workbench, forge, or upgrade resource.
        return station ? station.m_upgrader == requirement.m_upgraderResource
            : !requirement.m_upgraderResource;
    }
    private static int CountAvailable(Player player, List<Container> nearby, string item, int maxQuality)
    {
        // The player's own inventory always counts, and chests count only if CanAccess accepts
        // them right now.
        var available = CountInventory(player.GetInventory(), item, maxQuality);
        foreach (var container in nearby)
        {
            if (!CanAccess(player, container))
                continue;
            var inventory = container.GetInventory();
            if (inventory is not null)
                available += CountInventory(inventory, item, maxQuality);
        }
        return available;
    }

    private static int CountInventory(Inventory inventory, string item, int maxQuality)
    {
        // A negative maxQuality counts every quality. Otherwise qualities 1 through maxQuality are
        // added up, so a maxQuality of 0 counts nothing.
        if (maxQuality < 0)
            return inventory.CountItems(item, -1, true);

        var available = 0;
        for (var quality = 1; quality <= maxQuality; quality++)
            available += inventory.CountItems(item, quality, true);
        return available;
    }

    // Removes up to amount; returns the amount actually removed.
    private static int RemoveResources(Inventory inventory, string item, int amount, int itemQuality)
    {
        // The result is the count before minus the count after, at itemQuality. Example: 3 present
        // and 5 asked for returns 3.
        var available = inventory.CountItems(item, itemQuality, true);
        inventory.RemoveItem(item, amount, itemQuality, true);
        return available - inventory.CountItems(item, itemQuality, true);
    }

    private static bool CanAccess(Player player, Container container)
    {
        // Compares squared distances against the live radius, so a chest from a stale scan that is
        // now out of range is rejected. The chest's own access check and a guard-stone check (when
        // the chest uses one) also have to pass.
        if (!container || !container.m_nview || !container.m_nview.IsValid()
            || (container.transform.position - player.transform.position).sqrMagnitude >
               radius.Value * radius.Value
            || !container.CheckAccess(player.GetPlayerID()))
            return false;

        if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
            return false;

        // Avoid taking an item out from beneath another player's open UI.
        return !container.IsInUse()
            || (InventoryGui.instance && InventoryGui.instance.m_currentContainer == container);
    }

    // Crafting normally calls these checks more than once per refreshed frame.
    // Reuse the FindObjectsByType(Container) result long enough to cover those
    // repeated checks without hiding chests placed a moment before.
    private static List<Container> NearbyContainers(Player player)
    {
        // Scans again when the player changed, the half-second cache expired, the player moved
        // more than 1 m, or the radius setting changed.
        if (!player || !Active)
            return NoContainers;

        var position = player.transform.position;
        if (!ReferenceEquals(cachedPlayer, player) || Time.time >= nextScan
            || (position - cachedPosition).sqrMagnitude > 1f
            || !Mathf.Approximately(cachedRadius, radius.Value))
        {
            cachedPlayer = player;
            cachedPosition = position;
            cachedRadius = radius.Value;
            nextScan = Time.time + 0.5f;
            Containers.Clear();
            var maxDistance = cachedRadius * cachedRadius;
            // Keeps every chest within the radius at scan time. Access is checked later, per call,
            // in CanAccess.
            foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (container && (container.transform.position - position).sqrMagnitude <= maxDistance)
                    Containers.Add(container);
            }
        }
        return Containers;
    }
}
