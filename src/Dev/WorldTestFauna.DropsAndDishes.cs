using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Elvatec.Content;

namespace Elvatec.Dev
{
    internal static partial class WorldTestFauna
    {
        //  The animals' loot over Rolls generated lists each: a sure drop comes with every list, a
        // chance drop near its chance; the hog keeps the boar's loot besides its own.
        private static void CheckDrops()
        {
            var problems = new List<string>();
            var summary = new List<string>();
            foreach (string creature in Fauna.Set.Drops.Select(d => d.Creature).Distinct())
            {
                GameObject prefab = Prefab(creature);
                if (!prefab || !prefab.GetComponent<CharacterDrop>())
                {
                    problems.Add(creature + ": keine Beute-Liste");
                    continue;
                }
                Dictionary<string, (int rolled, int total)> rolled = Roll(prefab);
                foreach (DropDef def in Fauna.Set.Drops.Where(d => d.Creature == creature))
                {
                    // With 3000 lists a chance may miss by four points at most; 0.5 has a spread
                    // of about one point there.
                    bool right = def.Chance >= 1f
                        ? AlwaysDropped(rolled, def.Item)
                        : Mathf.Abs(DropRate(rolled, def.Item) - def.Chance) < 0.04f;
                    if (!right)
                        problems.Add($"{creature} → {def.Item}: {DropRate(rolled, def.Item) * 100f:0.#} % (soll {def.Chance * 100f:0.#} %)");
                }
                summary.Add($"{creature}: {Rates(rolled)}");
            }
            List<string> boar = DropNames(Prefab("Boar"));
            List<string> lost = boar.Except(DropNames(Prefab(Fauna.Hog))).ToList();
            if (boar.Count == 0 || lost.Count > 0)
                problems.Add("Tryffelsvin ohne die Beute des Ebers: " + string.Join(", ", lost));
            Report("Beute", problems, string.Join(" | ", summary) + "; das Tryffelsvin behält die Beute des Ebers");
        }

        //  The dishes of the animals: each an item with its food values, an icon and a name, made
        // by its recipe at its station, or roasted from its raw part.
        private static void CheckDishes()
        {
            var problems = new List<string>();
            List<ItemDef> dishes = Fauna.Set.Items.Where(d => d.Food != null && (d.Station != null || d.CookFrom != null)).ToList();
            // If several recipes exist for one item, the first one in ObjectDB counts.
            Dictionary<string, Recipe> recipes = ObjectDB.instance.m_recipes.Where(r => r && r.m_item)
                .GroupBy(r => r.m_item.name).ToDictionary(g => g.Key, g => g.First());
            foreach (ItemDef def in dishes)
            {
                ItemDrop.ItemData.SharedData shared = Prefab(def.Id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (shared == null)
                {
                    problems.Add(def.Id + ": Item fehlt");
                    continue;
                }
                if (!Mathf.Approximately(shared.m_food, def.Food.Health) || !Mathf.Approximately(shared.m_foodStamina, def.Food.Stamina)
                    || shared.m_icons.Length == 0 || !shared.m_icons[0] || Localized(shared.m_name).StartsWith("[", StringComparison.Ordinal))
                    problems.Add($"{def.Id}: Essen {shared.m_food:0}/{shared.m_foodStamina:0} (soll {def.Food.Health:0}/{def.Food.Stamina:0}), "
                        + $"Icon {shared.m_icons.Length}, Name '{Localized(shared.m_name)}'");
                if (def.Station != null)
                {
                    // Every ingredient must be in the recipe with its amount.
                    if (!recipes.TryGetValue(def.Id, out Recipe recipe) || Name(recipe.m_craftingStation) != def.Station
                        || def.Ingredients.Any(i => !recipe.m_resources.Any(r => r.m_resItem && r.m_resItem.name == i.Item && r.m_amount == i.Amount)))
                        problems.Add($"{def.Id}: kein Rezept an {def.Station} aus {string.Join(", ", def.Ingredients.Select(i => $"{i.Amount} {i.Item}"))}");
                }
                else
                {
                    CookingStation station = Prefab(def.CookStation)?.GetComponent<CookingStation>();
                    if (!station || !station.m_conversion.Any(c => c.m_from && c.m_to && c.m_from.name == def.CookFrom && c.m_to.name == def.Id))
                        problems.Add($"{def.Id}: nicht aus {def.CookFrom} an {def.CookStation} zu braten");
                }
            }
            Report("Gerichte", problems, $"{dishes.Count} Gerichte mit Essenswerten, Icon und Namen, jedes nach Rezept an seiner Station "
                + "oder aus dem rohen Stück gebraten: " + string.Join(", ", dishes.Select(d => d.NameEn)));
        }
    }
}
