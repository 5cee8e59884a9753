/*
 * Runs an in-game coroutine test of crafting from a nearby chest. It picks three recipes from
 * ObjectDB, moves the player's matching items aside, and places a crafting station if one is
 * needed plus a wooden chest. It then runs four checks in order: vanilla versus nearby mode for a
 * normal recipe, a shortage by one unit, a cost split between player and chest, and an
 * alternative-ingredient recipe. Each check reports through WorldTest.Ok or WorldTest.Fail. The
 * finally block restores the toggle, the current station and the stashed items, and destroys the
 * placed objects.
 */
using System.Collections;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
/// <summary>Prüft nahe Behälter und gemeinsame Zutaten mit einem echten Truhen-Item.</summary>
internal static class WorldTestNearbyCrafting
{
    /// <summary>
    /// Each yielded wait of 0.6 seconds follows a chest change and Save, so the next requirement
    /// check sees the updated chest.
    /// </summary>
    public static IEnumerator Run(Player player)
    {
        Inventory playerInventory = player.GetInventory();
        // Keeps enabled recipes with at least one requirement, where every requirement has an
        // item, is not an upgrade resource, and needs more than zero at quality 1.
        var recipes = ObjectDB.instance.m_recipes.Where(recipe =>
            recipe && recipe.m_enabled && recipe.m_resources.Length > 0 &&
            recipe.m_resources.All(requirement => requirement?.m_resItem && !requirement.m_upgraderResource &&
                                                  requirement.GetAmount(1) > 0)).ToList();
        // The normal recipe has the fewest distinct ingredient prefabs, ties broken by name, which
        // keeps the chest setup small.
        var regular = recipes.Where(recipe => !recipe.m_requireOnlyOneIngredient)
            .OrderBy(recipe => recipe.m_resources.Select(requirement => requirement.m_resItem.name).Distinct().Count())
            .ThenBy(recipe => recipe.name).FirstOrDefault();
        // The alternative-ingredient recipe has the fewest requirement entries.
        var alternatives = recipes.Where(recipe => recipe.m_requireOnlyOneIngredient)
            .OrderBy(recipe => recipe.m_resources.Length).ThenBy(recipe => recipe.name).FirstOrDefault();
        // The shortage recipe must share the normal recipe's station, so the one placed station
        // serves both. It also needs an ingredient whose summed amount exceeds 1. For example, 3
        // wood can be stocked as 2 and still leave some in the chest.
        var shortage = recipes.Where(recipe => !recipe.m_requireOnlyOneIngredient &&
                                               recipe.m_craftingStation == regular?.m_craftingStation)
            .OrderBy(recipe => recipe.m_resources.Length).ThenBy(recipe => recipe.name)
            .FirstOrDefault(recipe => recipe.m_resources
                .GroupBy(requirement => requirement.m_resItem.m_itemData.m_shared.m_name)
                .Any(group => group.Sum(requirement => requirement.GetAmount(1)) > 1));
        // If any recipe is missing, the test fails and stops before any inventory is touched.
        if (!regular || !alternatives || !shortage)
        {
            WorldTest.Fail("Kisten-Crafting: Testrezepte fehlen (normales Rezept " + (bool)regular + ", " +
                "Alternativrezept " + (bool)alternatives + ", Rezept mit mehrfacher Zutat " + (bool)shortage + ")");
            yield break;
        }
        // Every ingredient prefab of the three recipes is taken out of the player's inventory, so
        // only the chest can supply them. The stash is put back in finally.
        var itemNames = regular.m_resources.Concat(alternatives.m_resources).Concat(shortage.m_resources)
            .Select(requirement => requirement.m_resItem.name).Distinct().ToList();
        var stash = playerInventory.GetAllItems().Where(item => item.m_dropPrefab &&
            itemNames.Contains(item.m_dropPrefab.name)).ToList();
        foreach (ItemDrop.ItemData item in stash) playerInventory.RemoveItem(item);

        // These values are captured for the finally block. The placed objects and splitStack stay
        // null until they are created.
        bool originalEnabled = NearbyCraftingPatches.EnabledForTest;
        CraftingStation originalStation = player.m_currentStation;
        GameObject chestObject = null, stationObject = null;
        CraftingStation testStation = null;
        ItemDrop.ItemData splitStack = null;
        try
        {
            // A station is only placed when the normal recipe needs one. It goes three units to
            // the player's right.
            if (regular.m_craftingStation)
            {
                stationObject = WorldTest.Place(regular.m_craftingStation.gameObject.name,
                    player.transform.position + player.transform.right * 3, Quaternion.identity);
                testStation = stationObject ? stationObject.GetComponent<CraftingStation>() : null;
                if (!testStation)
                {
                    WorldTest.Fail("Kisten-Crafting: Werkstation " + regular.m_craftingStation.gameObject.name +
                                   " ließ sich nicht aufstellen");
                    yield break;
                }
                yield return new WaitForSeconds(0.6f);
            }

            // The chest must have an inventory and a valid network view, because the test calls
            // Save on it after every change.
            chestObject = WorldTest.Place("piece_chest_wood", player.transform.position + player.transform.forward *
                0.5f, Quaternion.identity);
            Container chest = chestObject ? chestObject.GetComponent<Container>() : null;
            Inventory chestInventory = chest ? chest.GetInventory() : null;
            if (!chest || chestInventory == null || !chest.m_nview || !chest.m_nview.IsValid())
            {
                WorldTest.Fail("Kisten-Crafting: Testtruhe ließ sich nicht mit gültigem Inventar aufstellen");
                yield break;
            }
            // The chest gets the full quality-1 amounts of the normal recipe.
            AddRequirements(chestInventory, regular.m_resources);
            chest.Save();
            yield return new WaitForSeconds(0.6f);

            // With the toggle off, HaveRequirements should fail because the player holds none of
            // the ingredients. With it on, the chest should satisfy it. The station is set again
            // before each check so every check uses the same station.
            NearbyCraftingPatches.EnabledForTest = false;
            player.m_currentStation = testStation ? testStation : originalStation;
            bool vanillaDenied = !player.HaveRequirements(regular, false, 1);
            NearbyCraftingPatches.EnabledForTest = true;
            player.m_currentStation = testStation ? testStation : originalStation;
            bool nearbyAllowed = player.HaveRequirements(regular, false, 1);
            // Resources are consumed only when the check passes. Success needs vanilla to deny,
            // nearby mode to allow, and the chest to hold none of any requirement afterwards.
            if (nearbyAllowed) player.ConsumeResources(regular.m_resources, 1);
            if (nearbyAllowed && vanillaDenied && regular.m_resources.All(requirement =>
                    chestInventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) == 0))
            {
                WorldTest.Ok("Kisten-Crafting: Vanilla-Modus bleibt ohne Spielerzutaten; Kinger's Feast erkennt " +
                             "und verbraucht alle Zutaten für " + regular.name + " aus der nahen Truhe");
            }
            else WorldTest.Fail("Kisten-Crafting: Vanilla ohne Truhenzugriff " + vanillaDenied + ", normales Rezept " +
                                regular.name + ", erkannt " + nearbyAllowed + ", Station " + (player.m_currentStation?.m_name ?? "keine") +
                                ", Zutaten nach Verbrauch nicht vollständig entnommen");

            // For the shortage check, the first ingredient group with a summed amount above 1 is
            // stocked one short. For example, 3 becomes 2, while the other ingredients are stocked
            // in full.
            chestInventory.RemoveAll();
            var shortageRequirement = shortage.m_resources
                .GroupBy(requirement => requirement.m_resItem.m_itemData.m_shared.m_name)
                .First(group => group.Sum(requirement => requirement.GetAmount(1)) > 1);
            ItemDrop shortageItem = shortageRequirement.First().m_resItem;
            int shortageAmount = shortageRequirement.Sum(requirement => requirement.GetAmount(1));
            WorldTest.RemoveAll(player, shortageItem.name);
            AddRequirements(chestInventory, shortage.m_resources, shortageRequirement.Key);
            chest.Save();
            yield return new WaitForSeconds(0.6f);
            player.m_currentStation = testStation ? testStation : originalStation;
            // This check is expected to reject the recipe.
            bool shortageRejected = !player.HaveRequirements(shortage, false, 1);
            // This string is built only for the failure message. It lists the player's count and
            // each container within 25 m with its count of the item.
            string shortageWhere = "Spieler " + WorldTest.Count(player, shortageItem.name) + ", Truhen: " +
                string.Join(", ", Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .Where(c => c && Vector3.Distance(c.transform.position, player.transform.position) < 25f)
                    .Select(c => c.name.Replace("(Clone)", string.Empty) + " " + (c.GetInventory()?.CountItems(shortageItem.m_itemData.m_shared.m_name) ?? 0) +
                                 " @ " + Vector3.Distance(c.transform.position, player.transform.position).ToString("0") + " m"));
            // One more unit brings the chest to the full amount, so the recipe should now be
            // accepted.
            chestInventory.AddItem(shortageItem.gameObject, 1);
            chest.Save();
            yield return new WaitForSeconds(0.6f);
            player.m_currentStation = testStation ? testStation : originalStation;
            bool shortageAccepted = player.HaveRequirements(shortage, false, 1);
            if (shortageRejected && shortageAccepted)
            {
                WorldTest.Ok("Kisten-Crafting: " + shortage.name + " blockiert " + shortageRequirement.Key +
                             " bei " + (shortageAmount - 1) + "/" + shortageAmount + " und erlaubt Crafting bei voller Menge");
            }
            else WorldTest.Fail("Kisten-Crafting: " + shortage.name + " – unvollständige Menge abgelehnt " +
                                shortageRejected + ", volle Menge erkannt " + shortageAccepted + " (" + shortageAmount +
                                "× " + shortageRequirement.Key + "); bei der Fehlmenge: " + shortageWhere);
            // One unit moves from chest to player, so the cost is split. With 3 needed, that is 2
            // in the chest and 1 on the player. splitStack is kept so finally can remove it.
            chestInventory.RemoveItem(shortageItem.m_itemData.m_shared.m_name, 1);
            splitStack = playerInventory.AddItem(shortageItem.name, 1, 1, 0, 0, string.Empty);
            chest.Save();
            yield return new WaitForSeconds(0.6f);
            player.m_currentStation = testStation ? testStation : originalStation;
            bool splitAccepted = splitStack != null && player.HaveRequirements(shortage, false, 1);
            // The before and after counts add up both inventories. The test passes only if the
            // combined drop equals shortageAmount.
            int splitBefore = chestInventory.CountItems(shortageRequirement.Key) + playerInventory.CountItems(shortageRequirement.Key);
            if (splitAccepted) player.ConsumeResources(shortage.m_resources, 1);
            int splitAfter = chestInventory.CountItems(shortageRequirement.Key) + playerInventory.CountItems(shortageRequirement.Key);
            if (splitAccepted && splitBefore - splitAfter == shortageAmount)
            {
                WorldTest.Ok("Kisten-Crafting: " + shortageRequirement.Key + " aus Spielerinventar und Truhe " +
                             "gemeinsam geprüft und verbraucht");
            }
            else WorldTest.Fail("Kisten-Crafting: geteilte Zutaten (" + shortageRequirement.Key + ") – verfügbar " +
                                splitAccepted + ", vorher " + splitBefore + ", nachher " + splitAfter +
                                ", Verbrauch erwartet " + shortageAmount);

            // The chest gets every alternative ingredient in full. The counts are recorded per
            // shared name before consumption.
            chestInventory.RemoveAll();
            AddRequirements(chestInventory, alternatives.m_resources);
            chest.Save();
            var alternativesByItem = alternatives.m_resources.GroupBy(requirement => requirement.m_resItem.m_itemData.m_shared.m_name).ToList();
            var before = alternativesByItem.ToDictionary(group => group.Key, group => chestInventory.CountItems(group.Key));
            yield return new WaitForSeconds(0.6f);
            player.m_currentStation = testStation ? testStation : originalStation;
            // Here HaveRequirementItems is used instead of HaveRequirements, and ConsumeResources
            // is called with an extra argument of 1.
            bool nearbyAlternative = player.HaveRequirementItems(alternatives, false, 1);
            if (nearbyAlternative) player.ConsumeResources(alternatives.m_resources, 1, 1);
            var changed = alternativesByItem
                .Select(group => (group.Key, Before: before[group.Key], After: chestInventory.CountItems(group.Key)))
                .Where(item => item.Before != item.After).ToList();
            // The test passes only if exactly one ingredient count changed, and it fell by that
            // ingredient's first requirement amount at quality 1.
            if (nearbyAlternative && changed.Count == 1 && changed[0].Before - changed[0].After ==
                alternativesByItem.First(group => group.Key == changed[0].Key).First().GetAmount(1))
            {
                WorldTest.Ok("Kisten-Crafting: Alternativrezept " + alternatives.name +
                             " verbraucht genau eine verfügbare Zutat");
            }
            else WorldTest.Fail("Kisten-Crafting: Alternativrezept " + alternatives.name + ", erkannt " +
                                nearbyAlternative + ", veränderte Zutaten [" + string.Join(", ",
                                    changed.Select(item => item.Key + ": " + item.Before + "→" + item.After)) + "]");
        }
        finally
        {
            // These steps also run after an early yield break inside the try. The split stack is
            // removed before the stash is re-added.
            NearbyCraftingPatches.EnabledForTest = originalEnabled;
            player.m_currentStation = originalStation;
            if (splitStack != null) playerInventory.RemoveItem(splitStack);
            foreach (ItemDrop.ItemData item in stash) playerInventory.AddItem(item);
            if (chestObject && ZNetScene.instance) ZNetScene.instance.Destroy(chestObject);
            if (stationObject && ZNetScene.instance) ZNetScene.instance.Destroy(stationObject);
        }
    }

    /// <summary>
    /// Stocks an inventory with the summed quality-1 amount per prefab name. It subtracts one for
    /// the group matching itemToShort by prefab name or shared name. For example, entries of 2 and
    /// 1 for the same prefab make 3, or 2 when shorted.
    /// </summary>
    private static void AddRequirements(Inventory inventory, System.Collections.Generic.IEnumerable<Piece.Requirement> requirements,
        string itemToShort = null)
    {
        foreach (var group in requirements.GroupBy(requirement => requirement.m_resItem.name))
        {
            int amount = group.Sum(requirement => requirement.GetAmount(1));
            if (group.Key == itemToShort || group.First().m_resItem.m_itemData.m_shared.m_name == itemToShort) amount--;
            // A shorted single-unit requirement drops to zero, and then nothing is added for it.
            if (amount > 0) inventory.AddItem(group.First().m_resItem.gameObject, amount);
        }
    }
}

}
