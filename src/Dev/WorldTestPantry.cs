/*
 * Runs in-world checks of the pantry content and reports each as a WorldTest.Ok or WorldTest.Fail
 * line. The checks cover items, icons, recipes, tiers, animal feed, glass weapons, the bounty
 * trade, fire offerings, bone meal, disguises and drinks. Run is a coroutine. It wraps the
 * synchronous checks in Try so that an exception becomes a failure, and it yields the in-world
 * checks one after another. Most checks compare live ObjectDB and ZNetScene data with the tables
 * in Pantry, Rites, Seasoning and Glass. The in-world ones spawn objects near the player, hand
 * items to the shared inventory, act, measure, and then remove what they added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvatec.Content;
using Elvatec.Content.Biomes;
using UnityEngine;

namespace Elvatec.Dev
{
    /// <summary>
    /// Welt-Prüfung für die Vorratskammer: Würze, die neuen Items, ihre Icons, Rezepte,
    /// Stufen und Essenswerte, Futter, Glasschwert und Glaspfeil, Kopfgeld, Blót,
    /// Knochenmehl, Tarnung und Tränke, sowie das Icon-Blatt nach
    /// Elvatec_Dump/welt/pantry_icons.png zum Vergleich mit der Tabelle.
    /// </summary>
    internal static class WorldTestPantry
    {
        /// <summary>
        /// The seasoning check runs whenever "Würze" is wanted, and it can run on its own. Every
        /// later check needs "Vorratskammer" or "Pantry". Synchronous checks go through Try. The
        /// in-world checks are yielded as nested enumerators, so under Unity's coroutine runner
        /// each one finishes before the next starts.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            if (WorldTest.Wanted("Würze"))
                Try("Würze", () => CheckSeasoning(player));
            // yield break ends the whole coroutine here, so a request for "Würze" alone runs the
            // seasoning check and nothing more.
            if (!WorldTest.Wanted("Vorratskammer", "Pantry")) yield break;

            Try("Items", CheckItems);
            Try("Rezepte", () => CheckRecipes(player));
            Try("Stufen", CheckTiers);
            Try("Futter", CheckFeed);
            Try("Glas-Daten", CheckGlassData);
            // The yielded coroutine checks are not wrapped in Try, so an exception inside one of
            // them is not turned into a Fail line by this method.
            yield return CheckGlassSword(player);
            yield return CheckBounty(player);
            yield return CheckOffering(player);
            yield return CheckFertilizer(player);
            yield return CheckGrowthAcceleration(player);
            yield return CheckDisguise(player);
            Try("Tränke", () => CheckDrinks(player));
            yield return GlassPhotos(player);
        }

        /// <summary>
        /// Runs one synchronous check and turns any exception into a failure line with the check's
        /// name and the full exception text, so the checks after it still run.
        /// </summary>
        private static void Try(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { WorldTest.Fail($"Vorratskammer {what}: abgestürzt: {ex}"); }
        }

        /// <summary>
        /// Returns the shared item data of the prefab registered under id. It returns null when the
        /// prefab or its ItemDrop is absent, and callers read null as a missing item.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string id) =>
            ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;

        private static string Localized(string token) => Localization.instance.Localize(token);

        /// <summary>
        /// A token counts as translated only when its localized text is not blank and shows none of
        /// the marks of an unresolved token: a '[' or '$' anywhere, or a leading "km_" (compared
        /// ordinally, so case matters). For example, "[km_leek]" fails on the bracket.
        /// </summary>
        private static bool Translated(string token)
        {
            string text = Localized(token);
            return !string.IsNullOrWhiteSpace(text) && !text.Contains("[") &&
                !text.Contains("$") && !text.StartsWith("km_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds amount of id at quality 1, with variant 0, crafter id 0 and an empty crafter name.
        /// Callers test the returned item for null before using it.
        /// </summary>
        private static ItemDrop.ItemData Give(Player player, string id, int amount = 1) =>
            player.GetInventory().AddItem(id, amount, 1, 0, 0L, string.Empty, false, false);

        /// <summary>
        /// Looks up a status effect by the stable hash of its name, the same hash Has uses, so one
        /// id string serves both helpers.
        /// </summary>
        private static StatusEffect Effect(string id) =>
            ObjectDB.instance.GetStatusEffect(id.GetStableHashCode());

        private static bool Has(Player player, string effect) =>
            player.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        /// <summary>
        /// Destroys through ZNetScene rather than Object.Destroy. It does nothing for a null or
        /// destroyed object or when no ZNetScene exists, so cleanup code may pass objects that
        /// never spawned.
        /// </summary>
        private static void Remove(GameObject go)
        {
            if (go && ZNetScene.instance) ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Instantiates a registered prefab standing on the ground: the y coordinate is replaced by
        /// the terrain height at x/z plus 0.2 m. A missing prefab is reported as a failure and
        /// returns null, which every caller checks.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 position)
        {
            GameObject asset = ZNetScene.instance.GetPrefab(prefab);
            if (!asset)
            {
                WorldTest.Fail($"Vorratskammer: Prefab {prefab} fehlt");
                return null;
            }
            position.y = ZoneSystem.instance.GetGroundHeight(position) + 0.2f;
            return UnityEngine.Object.Instantiate(asset, position, Quaternion.identity);
        }

        /// <summary>
        /// Rebuilt on each access, so every use enumerates Pantry.Set.Items again and appends the
        /// two glass weapon ids. The food and buff loop in CheckItems walks only the pantry
        /// definitions, not this list.
        /// </summary>
        private static IEnumerable<string> NewItems => Pantry.Set.Items.Select(item => item.Id)
            .Concat(new[] { "KM_SwordGlass", "KM_ArrowGlass" });

        /// <summary>
        /// Gathers every mismatch into one list and reports at most the first 12 in a single Fail.
        /// The success line counts NewItems again. The icon sheet is written after the verdict
        /// either way.
        /// </summary>
        private static void CheckItems()
        {
            var problems = new System.Collections.Generic.List<string>();
            foreach (string id in NewItems)
            {
                ItemDrop.ItemData.SharedData shared = Shared(id);
                if (shared == null) { problems.Add($"{id}: fehlt"); continue; }
                // An item needs a non-empty icon array whose first sprite exists; icons after the
                // first are not checked.
                if (shared.m_icons == null || shared.m_icons.Length == 0 || !shared.m_icons[0])
                    problems.Add($"{id}: kein Icon");
                // Name and description must both resolve. The message shows the localized name, so
                // an unresolved token is visible in the report.
                if (!Translated(shared.m_name) || !Translated(shared.m_description))
                    problems.Add($"{id}: Name '{Localized(shared.m_name)}' oder Beschreibung nicht übersetzt");
            }
            // Second pass over the definitions only, because food values and buffs come from
            // ItemDef. Items whose prefab is missing were already reported above and are skipped
            // here.
            foreach (ItemDef def in Pantry.Set.Items)
            {
                ItemDrop.ItemData.SharedData shared = Shared(def.Id);
                if (shared == null) continue;
                // Only definitions with food stats are compared. All four values use
                // Mathf.Approximately, so float rounding in the prefab is not a mismatch. The
                // message prints health, stamina and eitr but not the burn time.
                if (def.Food is { } stats &&
                    (!Mathf.Approximately(shared.m_food, stats.Health) ||
                     !Mathf.Approximately(shared.m_foodStamina, stats.Stamina) ||
                     !Mathf.Approximately(shared.m_foodEitr, stats.Eitr) ||
                     !Mathf.Approximately(shared.m_foodBurnTime, stats.DurationSeconds)))
                    problems.Add($"{def.Id}: Essenswerte {shared.m_food}/{shared.m_foodStamina}/{shared.m_foodEitr}");
                // A definition that names a buff needs a consume effect on the item whose object
                // name is exactly that buff, and both the effect's name and its tooltip must be
                // translated.
                if (def.Buff != null &&
                    (!shared.m_consumeStatusEffect || shared.m_consumeStatusEffect.name != def.Buff ||
                     !Translated(shared.m_consumeStatusEffect.m_name) ||
                     !Translated(shared.m_consumeStatusEffect.m_tooltip)))
                    problems.Add($"{def.Id}: Buff {def.Buff}");
            }

            // Walks every LootTier value. Each tier needs a frith effect with an icon, a
            // translated name, the armor listed in Rites.FrithArmor and a 1200 s duration, which
            // is 20 minutes. A tier missing from FrithArmor makes the indexer throw, which Try
            // reports.
            foreach (LootTier tier in (LootTier[])Enum.GetValues(typeof(LootTier)))
            {
                var frith = Effect(Rites.FrithId(tier)) as SE_Stats;
                if (!frith || !frith.m_icon || !Translated(frith.m_name) ||
                    !Mathf.Approximately(frith.m_addArmor, Rites.FrithArmor[tier]) ||
                    !Mathf.Approximately(frith.m_ttl, 1200f))
                    problems.Add($"Frith {tier}");
            }

            // Lurkaka must be a consumable whose consume effect is the very object the Pukeberries
            // use. The != compares Unity object references, so an equal copy fails, and so does a
            // missing Pukeberries prefab.
            ItemDrop.ItemData.SharedData lurkaka = Shared("KM_Lurkaka");
            if (lurkaka == null || lurkaka.m_itemType != ItemDrop.ItemData.ItemType.Consumable ||
                !lurkaka.m_consumeStatusEffect ||
                lurkaka.m_consumeStatusEffect != Shared("Pukeberries")?.m_consumeStatusEffect)
                problems.Add("Lurkaka ohne den Effekt der Bukeperry");

            // The success line derives its figures from the tables. For example, five tiers with
            // armor from 2 to 10 read "5 Frith-Segen (+2 bis +10 Rüstung)".
            if (problems.Count == 0)
                WorldTest.Ok($"Vorratskammer: {NewItems.Count()} neue Items mit Icon, Name und Beschreibung, Essenswerte und Buffs wie in der Tabelle, " +
                             $"{Rites.FrithArmor.Count} Frith-Segen (+{Rites.FrithArmor.Values.Min()} bis +{Rites.FrithArmor.Values.Max()} Rüstung)");
            else
                WorldTest.Fail("Vorratskammer Items: " + string.Join("; ", problems.Take(12)));
            // Runs after a failure too, so the sheet shows whatever icons exist. An exception
            // while writing is caught by Try and reported under "Items".
            WriteIconSheet();
        }

        /// Die neuen Icons nebeneinander als ein PNG: 96er-Felder, zehn pro Zeile, auf
        /// einem warmen Grundton; dazu eine Liste, welches Feld welches Item zeigt.
        private static void WriteIconSheet()
        {
            // Ten 96 px cells per row, and rows is the ceiling of count / 10. For example, 23
            // items give (23 + 9) / 10 = 3 rows and a 960 × 288 texture.
            List<string> ids = NewItems.ToList();
            int rows = (ids.Count + 10 - 1) / 10;
            var sheet = new Texture2D(960, rows * 96, TextureFormat.RGBA32, false);
            var tone = new Color(0.22f, 0.2f, 0.18f, 1f);
            // Every pixel gets the background tone first, so the unused cells of the last row and
            // the cells of items without an icon keep that colour.
            sheet.SetPixels(Enumerable.Repeat(tone, sheet.width * sheet.height).ToArray());

            for (int i = 0; i < ids.Count; i++)
            {
                // Items with no prefab or no first icon are skipped. Their cell stays blank, but
                // they keep their place and their line in the text index.
                Sprite icon = Shared(ids[i])?.m_icons?.FirstOrDefault();
                if (!icon) continue;
                // The block written below is 96 × 96, so the array from DevTools.ReadSprite has to
                // hold 9216 colours for that SetPixels call.
                Color[] pixels = DevTools.ReadSprite(icon, 96);
                for (int p = 0; p < pixels.Length; p++)
                {
                    // Composites the icon over the tone by its own alpha and forces the result
                    // opaque. A pixel with alpha 0.5 lands halfway between tone and colour, and
                    // one with alpha 0 shows only the tone.
                    Color over = Color.Lerp(tone, pixels[p], pixels[p].a);
                    over.a = 1f;
                    pixels[p] = over;
                }
                // Texture rows count from the bottom in Unity, so the row index is flipped to put
                // item 0 at the top left. With 3 rows, item 12 goes to column 2 (x = 192) and y =
                // (3 - 1 - 1) × 96 = 96, the middle row.
                sheet.SetPixels((i % 10) * 96, (rows - 1 - i / 10) * 96, 96, 96, pixels);
            }
            sheet.Apply();

            // The dump folder lies under the BepInEx root. File.WriteAllBytes creates no folders,
            // so Elvatec_Dump/welt must already exist or the write throws and Try reports it.
            string dump = Path.Combine(BepInEx.Paths.BepInExRootPath, "Elvatec_Dump", "welt");
            File.WriteAllBytes(Path.Combine(dump, "pantry_icons.png"), sheet.EncodeToPNG());
            // The index counts from 1 while placement counts from 0, so item 12 is listed as
            // "Zeile 2, Spalte 3", the cell chosen above.
            File.WriteAllLines(Path.Combine(dump, "pantry_icons.txt"),
                ids.Select((id, i) => $"Zeile {i / 10 + 1}, Spalte {i % 10 + 1}: {id}"));
            // The texture is a runtime Unity object, so it is destroyed explicitly once its PNG
            // and index are written.
            UnityEngine.Object.Destroy(sheet);
        }

        /// <summary>
        /// Checks recipes against Pantry in groups: one per crafted definition, the extra recipes
        /// for existing items, the herb sight recipe, oven conversions, kiln fuels and bone meal
        /// from trophies. Problems are gathered and the first 10 reported. Success also needs Wood
        /// to remain the first kiln input.
        /// </summary>
        private static void CheckRecipes(Player player)
        {
            var problems = new System.Collections.Generic.List<string>();
            // Recipes without an object or a result are dropped once here, so the lookups below
            // may read r.m_item freely.
            var recipes = ObjectDB.instance.m_recipes.Where(r => r && r.m_item).ToList();
            foreach (ItemDef def in Pantry.Set.Items.Where(d => d.Station != null))
            {
                // A definition's own recipe is the first one producing its id whose name is not an
                // extra recipe name, so an extra recipe for the same result is never taken for it.
                Recipe recipe = recipes.FirstOrDefault(r =>
                    r.m_item.name == def.Id && Pantry.ExtraRecipes.All(x => x.Name != r.name));
                // A missing recipe and wrong settings share one message, which shows the found
                // values or "fehlt".
                if (!recipe || recipe.m_requireOnlyOneIngredient != def.AnyOne ||
                    recipe.m_amount != def.Amount || recipe.m_minStationLevel != def.StationLevel)
                    problems.Add($"{def.Id}: Rezept " +
                        (recipe ? $"eine-genügt {recipe.m_requireOnlyOneIngredient}, Menge {recipe.m_amount}, Stufe {recipe.m_minStationLevel}" : "fehlt"));
            }

            foreach (ExtraRecipe extra in Pantry.ExtraRecipes)
            {
                Recipe recipe = recipes.FirstOrDefault(r => r.name == extra.Name);
                // A recipe without a station compares as "-", so an extra recipe meant to need no
                // station has to list "-" as its station.
                string station = recipe && recipe.m_craftingStation ? recipe.m_craftingStation.name : "-";
                // Every resource must resolve, and none may keep a name starting with JVLmock. The
                // counts must match, and each wanted (item, amount) pair must appear. With
                // distinct wanted items this means the resources match exactly; two pairs where
                // one amount differs fail.
                if (!recipe || recipe.m_item.name != extra.Result || recipe.m_amount != extra.Amount ||
                    station != extra.Station || recipe.m_minStationLevel != extra.StationLevel ||
                    recipe.m_requireOnlyOneIngredient != extra.AnyOne ||
                    recipe.m_resources.Length != extra.Ingredients.Length ||
                    recipe.m_resources.Any(r => !r.m_resItem || r.m_resItem.name.StartsWith("JVLmock", StringComparison.Ordinal)) ||
                    !extra.Ingredients.All(i => recipe.m_resources.Any(r =>
                        r.m_resItem && r.m_resItem.name == i.Item1 && r.m_amount == i.Item2)))
                    problems.Add($"{extra.Name}: " + (recipe ? $"{recipe.m_item.name} ×{recipe.m_amount} an {station}, {recipe.m_resources.Length} Zutaten" : "fehlt"));
            }

            // Das Kräutersicht-Rezept am Kessel der Stufe 5.
            Recipe sightRecipe = recipes.FirstOrDefault(r =>
                r.m_item && r.m_item.name == "KM_HerbSight");
            // The herb sight recipe is pinned by hand: cauldron level 5, one item made, and
            // exactly these four resources with these amounts.
            var wantedSight = new[] { ("KM_GlowMoss", 4), ("MushroomMagecap", 2), ("RoyalJelly", 2), ("Sap", 2) };
            if (!sightRecipe || !sightRecipe.m_craftingStation ||
                sightRecipe.m_craftingStation.name != "piece_cauldron" || sightRecipe.m_amount != 1 ||
                sightRecipe.m_minStationLevel != 5 || sightRecipe.m_resources.Length != wantedSight.Length ||
                wantedSight.Any(i => !sightRecipe.m_resources.Any(r =>
                    r.m_resItem && r.m_resItem.name == i.Item1 && r.m_amount == i.Item2)))
                problems.Add("Herb-sight drops: Mistlands-Kesselrezept oder Zutaten falsch");

            // Every extra cooking conversion must exist in both the clay oven and the base oven. A
            // missing oven prefab or CookingStation component reports every conversion for that
            // oven.
            foreach (ExtraCook cook in Pantry.ExtraCooks)
                foreach (string stationName in new[] { "KM_piece_ClayOven", "piece_oven" })
                {
                    CookingStation station = ZNetScene.instance.GetPrefab(stationName)?.GetComponent<CookingStation>();
                    // Conversions with a null input or output are passed over rather than breaking
                    // the search.
                    if (station && station.m_conversion.Any(c =>
                            c.m_from && c.m_to && c.m_from.name == cook.From && c.m_to.name == cook.To))
                        continue;
                    problems.Add($"{cook.From} → {cook.To} fehlt in {stationName}");
                }
            // The charcoal kiln must turn each listed fuel into Coal. A missing kiln or Smelter
            // component reports every fuel.
            Smelter kiln = ZNetScene.instance.GetPrefab("charcoal_kiln")?.GetComponent<Smelter>();
            foreach (string fuel in Pantry.KilnFuel)
                if (!kiln || !kiln.m_conversion.Any(c =>
                        c.m_from && c.m_to && c.m_from.name == fuel && c.m_to.name == "Coal"))
                    problems.Add($"Meiler: {fuel} → Coal fehlt");
            // Checked on its own: the first kiln conversion must still take Wood. The flag enters
            // the verdict and the failure message but not the problem list.
            bool firstKilnFuel = kiln && kiln.m_conversion.Count > 0 &&
                kiln.m_conversion[0].m_from && kiln.m_conversion[0].m_from.name == "Wood";

            // Knochenmehl aus Trophäen: eine einzige Neck-Trophäe genügt für drei Knochenmehl.
            Recipe boneMeal = recipes.FirstOrDefault(r => r.name == "Recipe_KM_BoneMeal_Trophies");
            string boneMealNote = "nicht geprüft";
            if (boneMeal)
            {
                // Clears boar and neck trophies so the first requirement query sees an inventory
                // without either. Neither kind is given back afterwards.
                WorldTest.RemoveAll(player, "TrophyBoar");
                WorldTest.RemoveAll(player, "TrophyNeck");
                // Queried once before and once after a single neck trophy is added: the recipe
                // must be unmet first and met then.
                bool withoutTrophy = player.HaveRequirementItems(boneMeal, false, 1, 1);
                Give(player, "TrophyNeck", 1);
                bool withTrophy = player.HaveRequirementItems(boneMeal, false, 1, 1);
                // GetAmount returns the yield at quality 1. Through its out parameters it also
                // gives how many of which single ingredient it takes, and the check expects 3 bone
                // meal for 1 TrophyNeck.
                int made = boneMeal.GetAmount(1, out int need, out ItemDrop.ItemData single, 1);
                boneMealNote = $"ohne Trophäe {withoutTrophy}, mit einer Neck-Trophäe {withTrophy}: {made} Knochenmehl für {need} × {single?.m_dropPrefab?.name}";
                if (withoutTrophy || !withTrophy || made != 3 || need != 1 ||
                    single?.m_dropPrefab == null || single.m_dropPrefab.name != "TrophyNeck")
                    problems.Add("Knochenmehl aus Trophäen: " + boneMealNote);
                // Removes only the neck trophy handed out above; the boar trophies removed before
                // stay gone.
                WorldTest.RemoveAll(player, "TrophyNeck");
            }
            else
                problems.Add("Rezept Recipe_KM_BoneMeal_Trophies fehlt");

            // Success needs an empty problem list and Wood first in the kiln. The "eine Zutat
            // genügt" count covers every definition with AnyOne set, including any without a
            // station.
            if (problems.Count == 0 && firstKilnFuel)
                WorldTest.Ok($"Vorratskammer: {Pantry.Set.Items.Count(d => d.Station != null)} Rezepte (davon " +
                             $"{Pantry.Set.Items.Count(d => d.AnyOne)} mit 'eine Zutat genügt'), {Pantry.ExtraRecipes.Length} " +
                             $"weitere Rezepte für vorhandene Items, {Pantry.ExtraCooks.Length} Ofen-Umwandlung, " +
                             $"{Pantry.KilnFuel.Length} neue Meiler-Zutaten (Holz bleibt vorn) – {boneMealNote}");
            else
                WorldTest.Fail("Vorratskammer Rezepte: Holz zuerst im Meiler " + firstKilnFuel +
                    "; " + string.Join("; ", problems.Take(10)));
        }

        /// Station und Zutaten bestimmen, ab welchem Biom ein Rezept erreichbar ist:
        /// die späteste Stufe gewinnt, bei 'eine Zutat genügt' die früheste.
        private static LootTier Later(LootTier a, LootTier b) => a > b ? a : b;

        /// <summary>
        /// Looks up an ingredient's tier in order: the pantry's own table, the extra ingredient
        /// table, then Loot.TierOf. Null means unknown, and Combine collects such ids for the
        /// report.
        /// </summary>
        private static LootTier? IngredientTier(string id)
        {
            if (Pantry.Tiers.TryGetValue(id, out LootTier pantryTier)) return pantryTier;
            if (Pantry.IngredientTiers.TryGetValue(id, out LootTier ing)) return ing;
            return Loot.TierOf(id);
        }

        /// <summary>
        /// Maps a station and level to the earliest tier where it is available. Cauldron levels
        /// below 2 give BlackForest. From level 2 the enum value is 4 + level - 2, capped at 9, so
        /// level 2 gives value 4 and level 5 gives value 7.
        /// </summary>
        private static LootTier StationTier(string station, int level)
        {
            if (Make.IsCauldron(station))
                return level < 2 ? LootTier.BlackForest
                    : (LootTier)Mathf.Min(4 + level - 2, 9);
            if (station == "piece_MeadCauldron" || station == "KM_piece_Smokehouse")
                return LootTier.BlackForest;
            if (station == "piece_preptable" || station == "piece_cookingstation_iron")
                return LootTier.Swamp;
            // piece_oven gives Plains, and any station not named in this method, such as the
            // workbench, falls to Meadows.
            return station == "piece_oven" ? LootTier.Plains : LootTier.Meadows;
        }

        /// <summary>
        /// Merges ingredient tiers. Normally it takes the latest, since every ingredient is needed;
        /// with anyOne it takes the earliest, since one is enough. Meadows plus Swamp gives Swamp,
        /// or Meadows with anyOne. Unknown ids go into unknown and are ignored, and with no known
        /// id the result is null.
        /// </summary>
        private static LootTier? Combine(IEnumerable<string> items, bool anyOne,
            System.Collections.Generic.List<string> unknown)
        {
            var tiers = new System.Collections.Generic.List<LootTier>();
            foreach (string id in items)
            {
                LootTier? tier = IngredientTier(id);
                if (tier == null) unknown.Add(id); else tiers.Add(tier.Value);
            }
            // Min and Max use the enum's numeric order, which Later and the tier checks also rely
            // on.
            return tiers.Count == 0 ? (LootTier?)null : anyOne ? tiers.Min() : tiers.Max();
        }

        /// Jedes neue Item und Rezept der Vorratskammer nennt eine Stufe, und sie stimmt
        /// mit der Stufe überein, auf der Station und Zutaten frühestens da sind.
        private static void CheckTiers()
        {
            // problems, unknown and byTier are shared by the local Pinned function and by all
            // three loops below.
            var problems = new System.Collections.Generic.List<string>();
            var unknown = new System.Collections.Generic.List<string>();
            // Sorted by tier, so the success line lists the counts in enum order.
            var byTier = new System.Collections.Generic.SortedDictionary<LootTier, int>();
            // Records one item or extra recipe. It must have a tier in Pantry.Tiers, that tier is
            // counted, and it must equal the derived tier. A name without a tier is reported and
            // not counted.
            void Pinned(string id, LootTier derived)
            {
                if (!Pantry.Tiers.TryGetValue(id, out LootTier tier))
                {
                    problems.Add($"{id}: keine Stufe genannt");
                    return;
                }
                byTier[tier] = byTier.TryGetValue(tier, out int count) ? count + 1 : 1;
                if (tier != derived)
                    problems.Add($"{id}: als {tier} geführt, herstellbar ab {derived}");
            }

            // Each definition starts at Meadows and is raised by every way it can be made:
            // crafting, cooking and fermenting. When several apply, the latest tier wins, not the
            // earliest.
            foreach (ItemDef def in Pantry.Set.Items)
            {
                LootTier derived = LootTier.Meadows;
                if (def.Station != null)
                {
                    // The station tier uses StationLevel and the ingredient tier honours AnyOne.
                    // When no ingredient is known, the fallback adds nothing beyond Meadows.
                    derived = Later(derived, StationTier(def.Station, def.StationLevel));
                    derived = Later(derived, Combine(
                        def.Ingredients.Select(i => i.Item1), def.AnyOne, unknown) ?? LootTier.Meadows);
                }
                if (def.CookFrom != null)
                {
                    // Cooking counts as level 1 of def.CookStation, raised further by the raw
                    // input's tier.
                    derived = Later(derived, StationTier(def.CookStation, 1));
                    derived = Later(derived, Combine(new[] { def.CookFrom }, false, unknown) ?? LootTier.Meadows);
                }
                if (def.FermentFrom != null)
                {
                    // Fermenting counts as BlackForest at the least, raised further by the input's
                    // own tier.
                    derived = Later(derived, LootTier.BlackForest);
                    derived = Later(derived, Combine(new[] { def.FermentFrom }, false, unknown) ?? LootTier.Meadows);
                }
                Pinned(def.Id, derived);

                // Die Kisten-Stufe aus Loot.TierOf stimmt mit der genannten Stufe überein.
                LootTier? chest = Loot.TierOf(def.Id);
                // A definition without a pinned tier compares against null. In that case
                // Loot.TierOf must also return null, or a second problem is added for the same id.
                LootTier? asked = Pantry.Tiers.TryGetValue(def.Id, out LootTier chosen) ? (LootTier?)chosen : null;
                if (chest != asked)
                    problems.Add($"{def.Id}: Loot.TierOf sagt " + (chest?.ToString() ?? "unbekannt"));
            }
            // Extra recipes are derived from station and ingredient tiers alone and pinned under
            // the recipe name, not the result id.
            foreach (ExtraRecipe extra in Pantry.ExtraRecipes)
            {
                LootTier derived = Later(StationTier(extra.Station, extra.StationLevel),
                    Combine(extra.Ingredients.Select(i => i.Item1), extra.AnyOne, unknown) ?? LootTier.Meadows);
                Pinned(extra.Name, derived);
            }
            // Glasschwert und Glaspfeil: die Zutaten stehen ab Mountain bereit.
            LootTier? sword = Combine(new[] { "Crystal", "WolfFang", "KM_SnowHarePelt", "Guck" }, false, unknown);
            // A null result, when none of the four is known, becomes default(LootTier). Otherwise
            // the latest of the four tiers must be exactly Mountain, neither earlier nor later.
            if (sword.GetValueOrDefault() != LootTier.Mountain)
                problems.Add($"Glas: ab {sword}");
            // Kopfgeld und Frith folgen dem Biom der Trophäe, jede höhere Stufe zahlt
            // mindestens so viel und bringt mindestens so viel Rüstung.
            var underpaid = Rites.Hunts.Where(h => Rites.BountyOf(h.Trophy) < Rites.BountyByTier[h.Tier])
                .Select(h => h.Trophy).ToList();
            // Both tables are sorted by tier and compared by index, which requires BountyByTier
            // and FrithArmor to hold the same tiers. Bounties 10, 20, 20 pass, since equal
            // neighbours are allowed, while 10, 30, 20 fail.
            var steps = Rites.BountyByTier.OrderBy(p => p.Key).Select(p => p.Value).ToList();
            var armor = Rites.FrithArmor.OrderBy(p => p.Key).Select(p => p.Value).ToList();
            // Enumerable.Range(1, Count - 1) yields the indices 1 to Count - 1, so each entry is
            // compared with its predecessor and a single tier passes trivially.
            bool monotone = Enumerable.Range(1, steps.Count - 1).All(i =>
                steps[i] >= steps[i - 1] && armor[i] >= armor[i - 1]);
            // A hunt counts as underpaid when its trophy's bounty is below the base rate of its
            // own tier; paying above that rate is allowed.
            if (underpaid.Count > 0 || !monotone)
                problems.Add($"Kopfgeld/Frith: steigt mit dem Biom {monotone}, unter Biom-Preis {string.Join(", ", underpaid)}");
            // Any unknown ingredient fails the check even with no other problem. Unknown ids are
            // listed once each.
            if (problems.Count == 0 && unknown.Count == 0)
                WorldTest.Ok("Vorratskammer Stufen: jedes neue Item und Rezept steht auf der Stufe, auf der " +
                    "Station und Zutaten frühestens da sind (" + string.Join(", ", byTier.Select(p => $"{p.Key} {p.Value}")) +
                    "); Glas ab Mountain; Kopfgeld und Frith steigen mit dem Biom");
            else
                WorldTest.Fail("Vorratskammer Stufen: " + string.Join("; ", problems.Take(12)) +
                    (unknown.Count > 0 ? "; Stufe unbekannt: " + string.Join(", ", unknown.Distinct()) : string.Empty));
        }

        /// Würze: jede Mischung kommt aus der Handmühle; eine Prise im Gepäck würzt das
        /// nächste Essen, das dann langsamer verbrennt, und der Vermerk wird gespeichert.
        private static void CheckSeasoning(Player player)
        {
            var problems = new System.Collections.Generic.List<string>();
            // Each spice needs a quern recipe that makes at least 3, a translated Material item
            // and a positive slow-down share.
            foreach ((string id, float slower) in Seasoning.Spices)
            {
                // Only the first recipe producing the spice is examined.
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item && r.m_item.name == id);
                ItemDrop.ItemData.SharedData shared = Shared(id);
                if (!recipe || !recipe.m_craftingStation || recipe.m_craftingStation.name != "KM_piece_Quern" ||
                    recipe.m_amount < 3 || shared == null || !Translated(shared.m_name) ||
                    shared.m_itemType != ItemDrop.ItemData.ItemType.Material || slower <= 0f)
                    problems.Add($"{id}: Rezept {(bool)recipe}, Station {(recipe && recipe.m_craftingStation ? recipe.m_craftingStation.name : "-")}, " +
                        $"Menge {(recipe ? recipe.m_amount : 0)}, Typ {shared?.m_itemType}");
            }

            // The player's active foods and the km_seasoned entry are saved here and put back in
            // finally, so the test meals replace nothing for good. An entry that was absent is
            // restored as absent.
            Inventory inventory = player.GetInventory();
            List<Player.Food> foods = player.m_foods.ToList();
            string seasoned = player.m_customData.TryGetValue("km_seasoned", out string saved) ? saved : null;
            try
            {
                // Starts from a known state: no spices, none of the test foods, no active foods
                // and no seasoning record.
                foreach (var spice in Seasoning.Spices)
                    WorldTest.RemoveAll(player, spice.Item1);
                WorldTest.RemoveAll(player, "CookedMeat");
                WorldTest.RemoveAll(player, "Raspberry");
                player.m_foods.Clear();
                player.m_customData.Remove("km_seasoned");

                // The meat is eaten with no spice in the inventory, so it must not receive a mark.
                ItemDrop.ItemData meat = inventory.AddItem("CookedMeat", 1, 1, 0, 0L, string.Empty, false, false);
                bool ateMeat = meat != null && player.EatFood(meat);
                bool meatMarked = Seasoning.Marks(player).ContainsKey("CookedMeat");
                // Two pinches go in before the berry. Eating consumes one, so exactly 1 must
                // remain, and the berry's mark must equal the leek spice's share within 0.001.
                inventory.AddItem("KM_LeekSeasoning", 2, 1, 0, 0L, string.Empty, false, false);
                ItemDrop.ItemData berry = inventory.AddItem("Raspberry", 1, 1, 0, 0L, string.Empty, false, false);
                bool ateBerry = berry != null && player.EatFood(berry);
                int pinches = WorldTest.Count(player, "KM_LeekSeasoning");
                Seasoning.Marks(player).TryGetValue("Raspberry", out float share);

                // Food entries are matched by m_name against the item ids.
                Player.Food meatFood = player.m_foods.FirstOrDefault(f => f.m_name == "CookedMeat");
                Player.Food berryFood = player.m_foods.FirstOrDefault(f => f.m_name == "Raspberry");
                float meatBurnt = 0f;
                float berryBurnt = 0f;
                // If either entry is missing, both burn amounts stay 0 and the check fails on the
                // meatBurnt < 8 test.
                if (meatFood != null && berryFood != null)
                {
                    float meatTime = meatFood.m_time;
                    float berryTime = berryFood.m_time;
                    // One tick is 1 / m_foodRate seconds, so a rate of 2 gives 0.5 s ticks. The
                    // 0.01 floor keeps a zero rate from dividing by zero and turns it into a 100 s
                    // tick.
                    float tick = 1f / Mathf.Max(0.01f, Game.m_foodRate);
                    for (int i = 0; i < 14; i++)
                        player.UpdateFood(tick, false);
                    // Burnt amounts are the drop in each entry's m_time over the same 14 ticks.
                    meatBurnt = meatTime - meatFood.m_time;
                    berryBurnt = berryTime - berryFood.m_time;
                }
                // The seasoned berry should burn at (1 - share) of the meat's pace. With share
                // 0.25 and 12 units of meat time gone, the berry should lose 9, a ratio of 0.75,
                // and ±0.02 is allowed.
                float wanted = 1f - Seasoning.SlowerOf("KM_LeekSeasoning");
                float ratio = meatBurnt > 0f ? berryBurnt / meatBurnt : 0f;
                // Persistence is read from the custom data string, which must carry a "Raspberry="
                // entry.
                bool stored = player.m_customData.TryGetValue("km_seasoned", out string text) && text.Contains("Raspberry=");

                // With the spice gone, calling OnEaten for the berry again must clear its mark.
                WorldTest.RemoveAll(player, "KM_LeekSeasoning");
                Seasoning.OnEaten(player, "Raspberry");
                bool unseasoned = !Seasoning.Marks(player).ContainsKey("Raspberry");

                // The meat must have burnt at least 8 time units in the 14 ticks, so the ratio
                // rests on a measurable amount.
                if (!ateMeat || meatMarked || !ateBerry || pinches != 1 ||
                    Mathf.Abs(share - Seasoning.SlowerOf("KM_LeekSeasoning")) > 0.001f || meatBurnt < 8f ||
                    Mathf.Abs(ratio - wanted) > 0.02f || !stored || !unseasoned)
                    problems.Add($"Essen: ungewürzt gegessen {ateMeat} (markiert {meatMarked}), gewürzt gegessen {ateBerry}, Prisen übrig {pinches} " +
                        $"(soll 1), Anteil {share}, in 14 Takten verbrannt {meatBurnt:0.00} / {berryBurnt:0.00} (Verhältnis {ratio:0.000}, " +
                        $"soll {wanted:0.000}), gespeichert {stored}, ohne Würze wieder ungewürzt {unseasoned}");
            }
            finally
            {
                // This cleanup runs even when a step above throws, and Try then reports the
                // exception.
                WorldTest.RemoveAll(player, "CookedMeat");
                WorldTest.RemoveAll(player, "Raspberry");
                WorldTest.RemoveAll(player, "KM_LeekSeasoning");
                player.m_foods.Clear();
                // The saved list holds the original Food objects, which are put back in their
                // earlier order.
                player.m_foods.AddRange(foods);
                if (seasoned != null)
                    player.m_customData["km_seasoned"] = seasoned;
                else
                    player.m_customData.Remove("km_seasoned");
                player.UpdateFood(0f, true);
            }

            // The success line prints the shares as whole percentages, for the leek spice and for
            // the king's spice.
            if (problems.Count == 0)
                WorldTest.Ok($"Würze: {Seasoning.Spices.Length} Mischungen aus der Handmühle; eine Prise im Gepäck würzt das nächste Essen, das dann " +
                    $"{Seasoning.SlowerOf("KM_LeekSeasoning"):P0} langsamer verbrennt (Königswürze {Seasoning.SlowerOf("KM_KingsSeasoning"):P0}); " +
                    "ungewürztes verbrennt normal, der Vermerk übersteht das Speichern");
            else
                WorldTest.Fail("Würze: " + string.Join("; ", problems));
        }

        /// Das Futter der neuen Tiere: Tryffelsvin und Tjäder fressen die genannten Items.
        private static void CheckFeed()
        {
            var problems = new System.Collections.Generic.List<string>();
            // Each animal lists foods that must appear among its MonsterAI consume items. Extra
            // foods the animal also eats are allowed.
            var wanted = new[]
            {
                ("KM_TruffleHog", new[] { "KM_Goosefoot", "KM_Burdock" }),
                ("KM_Capercaillie", new[] { "FirConeFrost", "KM_Goosefoot", "KM_Rosehips",
                    "KM_BogBilberries", "KM_HempSeeds", "KM_MustardSeeds", "GlowWorm" })
            };
            foreach (var (animal, foods) in wanted)
            {
                // A missing prefab or MonsterAI gives an empty list, so every listed food is
                // reported for that animal.
                MonsterAI ai = ZNetScene.instance.GetPrefab(animal)?.GetComponent<MonsterAI>();
                // Null consume entries are skipped before the prefab names are compared.
                var eats = ai ? ai.m_consumeItems.Where(i => i).Select(i => i.name).ToList() : new System.Collections.Generic.List<string>();
                problems.AddRange(foods.Where(f => !eats.Contains(f)).Select(f => $"{animal} frisst {f} nicht"));
            }
            if (problems.Count == 0)
                WorldTest.Ok("Vorratskammer Futter: Tryffelsvin frisst auch Goosefoot und Burdock root, der " +
                    "Tjäder auch Timberwood cone, Goosefoot, Rosehips, Bog bilberries, Hemp seeds, Mustard " +
                    "seeds und Luminous larva");
            else
                WorldTest.Fail("Vorratskammer Futter: " + string.Join("; ", problems));
        }

        /// Die Werte von Glasschwert und Glaspfeil im Vergleich mit den Schwertern und
        /// Pfeilen des Spiels.
        private static void CheckGlassData()
        {
            // The glass pair is measured against base items. The silver sword sets the damage,
            // durability and block bounds, the black metal sword appears only in the message, and
            // the obsidian and needle arrows bound the pierce.
            ItemDrop.ItemData.SharedData sword = Shared("KM_SwordGlass");
            ItemDrop.ItemData.SharedData silver = Shared("SwordSilver");
            ItemDrop.ItemData.SharedData black = Shared("SwordBlackmetal");
            ItemDrop.ItemData.SharedData arrow = Shared("KM_ArrowGlass");
            ItemDrop.ItemData.SharedData obsidian = Shared("ArrowObsidian");
            ItemDrop.ItemData.SharedData needle = Shared("ArrowNeedle");
            // One missing item skips every check below, the blade check included, with a single
            // failure.
            if (sword == null || silver == null || black == null || arrow == null || obsidian == null || needle == null)
            {
                WorldTest.Fail("Glas: Schwert, Pfeil oder Vergleichs-Items fehlen");
                return;
            }

            // Das Schwert übertrifft ein voll aufgewertetes Silberschwert deutlich, hält
            // aber nur 30 Schläge und lässt sich weder aufwerten noch reparieren.
            float maxSilver = silver.m_damages.m_slash + silver.m_damagesPerLevel.m_slash * (silver.m_maxQuality - 1);
            // Damage of every type except slash; it must be 0, so the sword deals pure slash.
            float offClass = sword.m_damages.GetTotalDamage() - sword.m_damages.m_slash;
            // Recipe lookups here skip null recipes and null results.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == "KM_SwordGlass");
            // A missing recipe or station reads as "-". Because station == "forge" is tested
            // before recipe is dereferenced below, a missing recipe fails the check without an
            // exception.
            string station = recipe && recipe.m_craftingStation ? recipe.m_craftingStation.name : "-";
            // Lists "amount name" per resource, with "?" for an unresolved item, for both
            // messages.
            string cost = recipe ? string.Join(", ", recipe.m_resources.Select(r =>
                $"{r.m_amount} {(r.m_resItem ? r.m_resItem.name : "?")}")) : "-";
            Recipe arrowRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == "KM_ArrowGlass");
            // Slash must be exactly 125 and beat the fully upgraded silver sword by 30 % and the
            // base one by 60 %. Fully upgraded means base plus per-level slash × (max quality -
            // 1): base 50, 5 per level and quality 4 give 65, so 125 clears 84.5 and 80.
            // Durability must equal Glass.SwordDurability and be at most a fifth of silver's.
            if (Mathf.Approximately(sword.m_damages.m_slash, 125f) && Mathf.Approximately(offClass, 0f) &&
                sword.m_damages.m_slash >= maxSilver * 1.3f && sword.m_damages.m_slash >= silver.m_damages.m_slash * 1.6f &&
                Mathf.Approximately(sword.m_maxDurability, Glass.SwordDurability) && sword.m_maxDurability <= silver.m_maxDurability * 0.2f &&
                sword.m_maxQuality == 1 && sword.m_useDurability && !sword.m_canBeReparied && sword.m_destroyBroken &&
                Mathf.Approximately(sword.m_useDurabilityDrain, 1f) && Mathf.Approximately(sword.m_blockPower, Glass.SwordBlock) &&
                sword.m_skillType == Skills.SkillType.Swords && station == "forge" &&
                recipe.m_minStationLevel == Glass.SwordForgeLevel && recipe.m_resources.Length == 3 &&
                recipe.m_resources.All(r => r.m_resItem && !r.m_resItem.name.StartsWith("JVLmock", StringComparison.Ordinal)))
                WorldTest.Ok($"Glasschwert: {sword.m_damages.m_slash:0} Hieb (Silberschwert {silver.m_damages.m_slash:0}, voll aufgewertet {maxSilver:0}; " +
                    $"Schwarzmetall {black.m_damages.m_slash:0}), Haltbarkeit {sword.m_maxDurability:0} statt {silver.m_maxDurability:0}, " +
                    $"Block {sword.m_blockPower:0} statt {silver.m_blockPower:0}, nicht aufwertbar, nicht reparierbar, zerstört beim Bruch; " +
                    $"Schmiede {recipe.m_minStationLevel}: {cost}");
            else
                WorldTest.Fail($"Glasschwert: Hieb {sword.m_damages.m_slash} (Silber {silver.m_damages.m_slash}/{maxSilver}), anderer Schaden {offClass}, " +
                    $"Haltbarkeit {sword.m_maxDurability}, Qualität {sword.m_maxQuality}, reparierbar {sword.m_canBeReparied}, " +
                    $"zerstört beim Bruch {sword.m_destroyBroken}, Block {sword.m_blockPower}, Rezept {station} {recipe?.m_minStationLevel}: {cost}");

            // The arrow must pierce exactly Glass.ArrowPierce, strictly between the obsidian and
            // needle arrows. Its total damage must equal that pierce, so it has no other type. Its
            // recipe must make Glass.ArrowAmount at the workbench level from four resolved
            // resources.
            if (Mathf.Approximately(arrow.m_damages.m_pierce, Glass.ArrowPierce) && arrow.m_damages.m_pierce > obsidian.m_damages.m_pierce &&
                arrow.m_damages.m_pierce < needle.m_damages.m_pierce && Mathf.Approximately(arrow.m_damages.GetTotalDamage(), Glass.ArrowPierce) &&
                arrow.m_itemType == ItemDrop.ItemData.ItemType.Ammo && arrowRecipe && arrowRecipe.m_amount == Glass.ArrowAmount &&
                arrowRecipe.m_craftingStation && arrowRecipe.m_craftingStation.name == "piece_workbench" &&
                arrowRecipe.m_minStationLevel == Glass.ArrowWorkbenchLevel && arrowRecipe.m_resources.Length == 4 &&
                arrowRecipe.m_resources.All(r => r.m_resItem && !r.m_resItem.name.StartsWith("JVLmock", StringComparison.Ordinal)))
                WorldTest.Ok($"Glaspfeil: {arrow.m_damages.m_pierce:0} Durchschlag (Obsidian {obsidian.m_damages.m_pierce:0}, Nadel {needle.m_damages.m_pierce:0}), " +
                    $"{arrowRecipe.m_amount} Stück an Werkbank {arrowRecipe.m_minStationLevel}: " + string.Join(", ", arrowRecipe.m_resources.Select(r =>
                    $"{r.m_amount} {r.m_resItem.name}")));
            else
                WorldTest.Fail($"Glaspfeil: Durchschlag {arrow.m_damages.m_pierce} (Obsidian {obsidian.m_damages.m_pierce}, Nadel {needle.m_damages.m_pierce}), " +
                    $"Typ {arrow.m_itemType}, Rezept {(arrowRecipe ? $"×{arrowRecipe.m_amount}, {arrowRecipe.m_resources.Length} Zutaten" : "fehlt")}");

            // Die Klinge ist ein eigenes Teil-Mesh mit dem Material der Kristallwand;
            // das Heft behält sein festes Material.
            string bladeProblem = BladeProblem(ObjectDB.instance.GetItemPrefab("KM_SwordGlass"));
            // The reference is the crystal wall prefab's first non-null material whose name starts
            // with crystal_window and does not contain "lod". The search covers the shared
            // materials of all its mesh renderers, inactive ones included.
            GameObject wall = ZNetScene.instance.GetPrefab("crystal_wall_1x1");
            Material prototype = wall
                ? wall.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials)
                    .FirstOrDefault(m => m && m.name.StartsWith("crystal_window", StringComparison.Ordinal) && !m.name.Contains("lod"))
                : null;
            // The blade counts as the wall's material when the shader and the _BumpMap texture are
            // the same objects. Colour and render queue may differ and are only printed.
            Material blade = Glass.BladeMaterial;
            // BladeProblem here checks the item prefab; CheckGlassSword runs it again on the
            // instance in the player's hand.
            if (bladeProblem == null && blade && prototype &&
                blade.shader == prototype.shader && blade.GetTexture("_BumpMap") == prototype.GetTexture("_BumpMap"))
                WorldTest.Ok($"Glasschwert Klinge: {Glass.BladeTriangles} Dreiecke als eigenes Teil-Mesh mit dem Material der Kristallwand " +
                    $"({prototype.name}, Shader {blade.shader.name}, Deckkraft {blade.color.a:0.00}, Kristallwand {prototype.color.a:0.00}, " +
                    $"Render-Queue {blade.renderQueue}); das Heft behält sein festes Material");
            else
                WorldTest.Fail($"Glasschwert Klinge: {bladeProblem ?? "Material stammt nicht von der Kristallwand"} " +
                    $"(Klingen-Dreiecke {Glass.BladeTriangles})");
        }

        /// Klinge dünn transparent, Heft fest, Aufteilung passend: null = alles gut.
        private static string BladeProblem(GameObject root)
        {
            // The renderer with the highest vertex count among those with a mesh is taken as the
            // sword, so smaller meshes are ignored. A null root or no mesh at all gives "kein
            // Mesh".
            MeshRenderer mr = root
                ? root.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(r => r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh)
                    .OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount).FirstOrDefault()
                : null;
            if (!mr) return "kein Mesh";
            Mesh mesh = mr.GetComponent<MeshFilter>().sharedMesh;
            Material[] materials = mr.sharedMaterials;
            // Exactly two submeshes and two non-null materials are required. Index 0 is the hilt
            // and index 1 is the blade.
            if (mesh.subMeshCount != 2 || materials.Length != 2 || !materials[0] || !materials[1])
                return $"{mesh.subMeshCount} Teil-Meshes, {materials.Length} Materialien";
            Material blade = materials[1];
            Material hilt = materials[0];
            // The blade must be at most 45 % opaque, render at queue 3000 or later (Unity's
            // transparent range) and carry the RenderType tag "Transparent".
            if (blade.color.a > 0.45f || blade.renderQueue < 3000 ||
                blade.GetTag("RenderType", false, string.Empty) != "Transparent")
                return $"Klinge nicht durchsichtig: Deckkraft {blade.color.a:0.00}, Queue {blade.renderQueue}, {blade.GetTag("RenderType", false, "-")}";
            // The hilt must render before the transparent range and must be a different material
            // from the blade.
            if (hilt.renderQueue >= 3000 || hilt == blade)
                return $"Heft nicht fest: Queue {hilt.renderQueue}";
            // GetTriangles returns three indices per triangle, so 12 blade indices make 4
            // triangles. The split passes with at least 4 blade and 20 hilt triangles, and null
            // stands for success.
            int bladeTriangles = mesh.GetTriangles(1).Length / 3;
            int hiltTriangles = mesh.GetTriangles(0).Length / 3;
            return bladeTriangles >= 4 && hiltTriangles >= 20 ? null
                : $"Aufteilung {hiltTriangles} Heft / {bladeTriangles} Klinge";
        }

        /// Glasschwert angelegt und zuschlagend: ein Schlag über den Angriffs-Code des
        /// Spiels gegen eine Holzwand kostet einen Punkt Haltbarkeit, reparieren lässt es
        /// sich nicht, und bei Haltbarkeit 0 verschwindet es in Kristall-Scherben.
        private static IEnumerator CheckGlassSword(Player player)
        {
            Vector3 forward = player.transform.forward;
            Vector3 spot = player.transform.position + forward * 1.3f;
            Inventory inventory = player.GetInventory();
            // Both hands are emptied first, so the glass sword becomes the right-hand item.
            player.UnequipItem(player.GetRightItem(), false);
            player.UnequipItem(player.GetLeftItem(), false);
            // Glass swords left from an earlier run are removed, so the count after the break sees
            // only this one.
            WorldTest.RemoveAll(player, "KM_SwordGlass");
            ItemDrop.ItemData sword = Give(player, "KM_SwordGlass", 1);
            if (sword == null) { WorldTest.Fail("Glasschwert: nicht ins Inventar bekommen"); yield break; }
            // Fresh durability is read before equipping; the verdict requires it to equal
            // Glass.SwordDurability.
            float fresh = sword.m_durability;

            player.EquipItem(sword, false);
            // One second lets the visual equipment create the in-hand instance that BladeProblem
            // examines.
            yield return new WaitForSeconds(1.0f);
            GameObject inHand = player.m_visEquipment ? player.m_visEquipment.m_rightItemInstance : null;
            string handProblem = BladeProblem(inHand);

            // forward is flattened and normalised, so the walls stand upright 1.2 m ahead and the
            // look direction set below is level.
            forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            spot = player.transform.position + forward * 1.2f;
            GameObject wallPrefab = ZNetScene.instance.GetPrefab("woodwall");
            // Two wood walls are stacked in front of the player, one raised 0.8 m and one 2.6 m
            // above the ground point, both facing along forward.
            GameObject wall = UnityEngine.Object.Instantiate(wallPrefab, spot + Vector3.up * 0.8f, Quaternion.LookRotation(forward));
            GameObject wallAbove = UnityEngine.Object.Instantiate(wallPrefab, spot + Vector3.up * 2.6f, Quaternion.LookRotation(forward));
            foreach (GameObject piece in new[] { wall, wallAbove })
            {
                WearNTear wnt = piece.GetComponent<WearNTear>();
                if (wnt) wnt.m_noSupportWear = false;
            }
            yield return new WaitForSeconds(0.4f);

            // Angriffe starten und zuschlagen, bis die Haltbarkeit sinkt.
            bool started = false;
            int swings = 0;
            // Up to three attempts, stopping as soon as durability leaves its fresh value, so a
            // swing that lands the first time is not repeated.
            for (int attempt = 0; attempt < 3 && Mathf.Approximately(sword.m_durability, fresh); attempt++)
            {
                // Each attempt refills stamina and points look pitch, look direction and eye along
                // forward, so the attack can start and faces the wall.
                player.AddStamina(200f);
                player.m_lookPitch = 0f;
                player.SetLookDir(forward, 0f);
                if (player.m_eye) player.m_eye.rotation = Quaternion.LookRotation(forward);
                if (player.StartAttack(null, false) && player.m_currentAttack != null)
                {
                    started = true;
                    swings++;
                    Attack current = player.m_currentAttack;
                    // The hit is triggered at once instead of waiting for the animation. The
                    // attack is then stopped and m_currentAttack cleared before the next attempt.
                    current.OnAttackTrigger();
                    current.Stop();
                    player.m_currentAttack = null;
                }
                // 0.7 s between attempts, so each one ends before the next begins.
                yield return new WaitForSeconds(0.7f);
            }
            // Must be exactly one below fresh, since one hit should cost one point.
            float afterHit = sword.m_durability;

            // The walls go before the repair and break steps, which need no target.
            Remove(wall);
            Remove(wallAbove);

            // Nicht reparierbar, auch ohne Kosten und Station.
            player.m_noPlacementCost = true;
            // The verdict needs this to be false, while the worn iron sword below must be
            // repairable under the same flag. That shows repair is possible at all in this state.
            bool canRepair = InventoryGui.instance && InventoryGui.instance.CanRepair(sword);
            // Gegenprobe: ein abgenutztes Eisenschwert lässt sich reparieren.
            ItemDrop.ItemData ironSword = Give(player, "SwordIron", 1);
            bool ironWorn = false;
            if (ironSword != null)
            {
                // The iron sword is worn down to 10 durability so it has something to repair. It
                // is queried and removed again before the flag is reset.
                ironSword.m_durability = 10f;
                ironWorn = InventoryGui.instance && InventoryGui.instance.CanRepair(ironSword);
                inventory.RemoveItem(ironSword);
            }
            player.m_noPlacementCost = false;

            // Crystal destruction effects already in the scene are counted first, so only those
            // caused by this break are measured.
            int shardsBefore = UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None)
                .Count(t => t && t.name.StartsWith("fx_crystal_destruction", StringComparison.Ordinal));
            // Durability is set to 0 directly, and the 0.6 s wait gives the break handling time to
            // unequip, remove the item and play the effect.
            sword.m_durability = 0f;
            yield return new WaitForSeconds(0.6f);
            // Both must hold: no glass sword left by count, and the exact item object gone from
            // the inventory.
            bool consumed = WorldTest.Count(player, "KM_SwordGlass") == 0 && !inventory.ContainsItem(sword);
            bool unequipped = player.GetRightItem() != sword;
            int shards = UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None)
                .Count(t => t && t.name.StartsWith("fx_crystal_destruction", StringComparison.Ordinal)) - shardsBefore;

            // Exactly one new shard effect is required, so a break that plays it twice fails as
            // well as one that plays none.
            if (handProblem == null && started && Mathf.Approximately(fresh, Glass.SwordDurability) && Mathf.Approximately(fresh - afterHit, 1f) &&
                !canRepair && ironWorn && consumed && unequipped && shards == 1)
                WorldTest.Ok($"Glasschwert in der Hand: Klinge durchsichtig, ein Schlag gegen eine Holzwand kostet 1 von {fresh:0} Haltbarkeit " +
                    $"({swings} Schlag über den Angriffs-Code des Spiels); nicht reparierbar, auch ohne Kosten " +
                    $"und Station (ein abgenutztes Eisenschwert schon); bei Haltbarkeit 0 abgelegt, aus dem Inventar verschwunden, Kristall-Scherben am Spieler");
            else
                WorldTest.Fail($"Glasschwert in der Hand: Klinge {handProblem ?? "gut"}, Schlag gestartet {started} ({swings} Schläge), " +
                    $"Haltbarkeit {fresh} → {afterHit}, reparierbar {canRepair} (Eisenschwert {ironWorn}), nach dem Bruch weg {consumed}, " +
                    $"abgelegt {unequipped}, Scherben-Effekte {shards}");

            // Removes any glass sword still present when the break did not consume it.
            WorldTest.RemoveAll(player, "KM_SwordGlass");
            yield return new WaitForSeconds(0.2f);
        }

        /// Kopfgeld: Haldor nimmt Trophäen gegen Gold nach dem Biom der Trophäe, Boss-
        /// Trophäen nicht; Hildir zahlt kein Kopfgeld, kauft aber Red jute.
        private static IEnumerator CheckBounty(Player player)
        {
            // Die Händler stehen 30 und 36 m rechts vom Spieler.
            GameObject haldor = Spawn("Haldor", player.transform.position + player.transform.right * 30f);
            GameObject hildir = Spawn("Hildir", player.transform.position + player.transform.right * 36f);
            // Two frames let both trader objects finish starting before their Trader components
            // are used.
            yield return null;
            yield return null;
            // Spawn gives null for a missing prefab, and both traders are removed on the way out
            // whichever one is missing.
            var toHaldor = haldor ? haldor.GetComponent<Trader>() : null;
            var toHildir = hildir ? hildir.GetComponent<Trader>() : null;
            if (!toHaldor || !toHildir)
            {
                WorldTest.Fail("Kopfgeld: Haldor oder Hildir fehlt");
                Remove(haldor);
                Remove(hildir);
                yield break;
            }
            Inventory inventory = player.GetInventory();
            // Coins are cleared too, so every coin count below starts from 0.
            foreach (string id in new[] { "TrophyBoar", "TrophyWolf", "TrophyEikthyr", "JuteRed", "Coins" })
                WorldTest.RemoveAll(player, id);

            // Three boar trophies in one stack are offered once. Haldor must take the whole stack,
            // pay 3 × BountyOf("TrophyBoar") and leave none.
            ItemDrop.ItemData tusks = Give(player, "TrophyBoar", 3);
            bool first = tusks != null && toHaldor.UseItem(player, tusks);
            int paid = WorldTest.Count(player, "Coins");
            int leftover = WorldTest.Count(player, "TrophyBoar");
            // The same, now empty item object is offered again. No further coins may arrive, and
            // its return value is only printed.
            bool asked = tusks != null && toHaldor.UseItem(player, tusks);
            int extra = WorldTest.Count(player, "Coins") - paid;

            ItemDrop.ItemData wolf = Give(player, "TrophyWolf", 1);
            if (wolf != null) toHaldor.UseItem(player, wolf);
            // The wolf's pay is the coin total minus the boar pay and the second offer's coins.
            // For example, 30 coins after 15 and 0 give 15.
            int wolfPaid = WorldTest.Count(player, "Coins") - paid - extra;

            ItemDrop.ItemData boss = Give(player, "TrophyEikthyr", 1);
            if (boss != null) toHaldor.UseItem(player, boss);
            // A boss trophy must stay in the inventory, and its bounty must be 0.
            bool bossKept = WorldTest.Count(player, "TrophyEikthyr") == 1;

            // Coins are counted again here, so Hildir's effects are measured on their own.
            int goldBefore = WorldTest.Count(player, "Coins");
            ItemDrop.ItemData wrong = Give(player, "TrophyBoar", 1);
            if (wrong != null) toHildir.UseItem(player, wrong);
            // Hildir must refuse the boar trophy: it stays, and the coins do not change.
            bool refused = WorldTest.Count(player, "TrophyBoar") == 1 && WorldTest.Count(player, "Coins") == goldBefore;

            ItemDrop.ItemData bundle = Give(player, "JuteRed", 3);
            if (bundle != null) toHildir.UseItem(player, bundle);
            // Three red jute must sell in full for 36 coins, 12 each, leaving none.
            int juteCoins = WorldTest.Count(player, "Coins") - goldBefore;
            int juteLeft = WorldTest.Count(player, "JuteRed");
            int boarBounty = Rites.BountyOf("TrophyBoar");

            // The boar bounty must equal the Meadows rate, and the wolf pay the Mountain rate,
            // with the wolf paying more than the boar.
            if (first && leftover == 0 && paid == 3 * boarBounty &&
                boarBounty == Rites.BountyByTier[LootTier.Meadows] &&
                extra == 0 && wolfPaid == Rites.BountyByTier[LootTier.Mountain] && wolfPaid > boarBounty &&
                bossKept && Rites.BountyOf("TrophyEikthyr") == 0 && refused && juteCoins == 36 && juteLeft == 0)
                WorldTest.Ok($"Kopfgeld: Haldor nimmt 3 Wildschwein-Trophäen für {paid} Gold ({boarBounty} pro Stück), der leere Stapel bringt nichts mehr " +
                    $"(angenommen {asked}, +{extra}); Wolf {wolfPaid} Gold; die Eikthyr-Trophäe behält man; Hildir zahlt kein Kopfgeld, " +
                    $"kauft aber 3 Red jute für {juteCoins} Gold; {Rites.Hunts.Length} Trophäen in der Liste");
            else
                WorldTest.Fail($"Kopfgeld: angenommen {first}, Trophäen übrig {leftover}, Gold {paid} (soll {3 * boarBounty}), zweiter Versuch +{extra}, " +
                    $"Wolf {wolfPaid}, Boss-Trophäe behalten {bossKept}, bei Hildir behalten {refused}, Jute {juteCoins} Gold/{juteLeft} übrig");

            // Cleanup clears the same five ids, coins included, then removes both traders.
            foreach (string id in new[] { "TrophyBoar", "TrophyWolf", "TrophyEikthyr", "JuteRed", "Coins" })
                WorldTest.RemoveAll(player, id);
            Remove(haldor);
            Remove(hildir);
            yield return null;
        }

        /// Die Frith-Effekte des Spielers, in Tierstufen-Reihenfolge.
        private static List<string> Friths(Player player) =>
            ((LootTier[])Enum.GetValues(typeof(LootTier))).Select(Rites.FrithId)
                .Where(id => Has(player, id)).ToList();

        /// Blót: am brennenden Lagerfeuer wird eine Trophäe zum Frith-Segen ihres Bioms;
        /// kaltes Feuer und Fackel nehmen nichts, eine kleinere Gabe ersetzt keinen
        /// größeren Segen, und es gibt immer nur einen Segen.
        private static IEnumerator CheckOffering(Player player)
        {
            // Fixes the time of day at 0.45 with a clear environment through EnvMan's debug
            // fields. They are not reset here, and GlassPhotos later sets the same values.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            EnvMan.instance.m_debugEnv = "Clear";
            Vector3 spot = player.transform.position + player.transform.forward * 3f;
            // Clears 3 m around the spot 3 m ahead, then places the fire pit there and a torch 2 m
            // to its right.
            WorldTest.Clear(spot, 3f);
            GameObject pit = WorldTest.Place("fire_pit", spot, Quaternion.identity);
            GameObject torchObject = WorldTest.Place("piece_groundtorch_wood", spot + player.transform.right * 2f, Quaternion.identity);
            yield return new WaitForSeconds(0.5f);
            var fire = pit ? pit.GetComponent<Fireplace>() : null;
            var torch = torchObject ? torchObject.GetComponent<Fireplace>() : null;
            if (!fire || !torch)
            {
                WorldTest.Fail("Blót: Lagerfeuer oder Fackel fehlt");
                Remove(pit);
                Remove(torchObject);
                yield break;
            }
            foreach (string id in new[] { "TrophyDeer", "TrophyWolf", "TrophyBoar", "Amber" })
                WorldTest.RemoveAll(player, id);
            // Removes any frith the player already has before recording body armor, so each armor
            // gain below is measured from a base without a blessing.
            foreach (string id in Friths(player))
                player.GetSEMan().RemoveStatusEffect(id.GetStableHashCode(), true);
            float armor = player.GetBodyArmor();

            // Fuel is written straight to the ZDO; 0 makes the fire pit cold for the first
            // offering.
            fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
            ItemDrop.ItemData deer = Give(player, "TrophyDeer", 2);
            // Its return value is only printed. The verdict rests on both deer trophies staying
            // and no frith appearing.
            bool coldUsed = deer != null && fire.UseItem(player, deer);
            bool coldKept = WorldTest.Count(player, "TrophyDeer") == 2 && Friths(player).Count == 0;

            torch.m_nview.GetZDO().Set(ZDOVars.s_fuel, 3f);
            // IsHearth must reject the torch and accept the fire pit, and the torch must take
            // nothing even with fuel 3.
            bool torchKept = !Rites.IsHearth(torch) && Rites.IsHearth(fire);
            if (deer != null) torch.UseItem(player, deer);
            torchKept &= WorldTest.Count(player, "TrophyDeer") == 2 && Friths(player).Count == 0;

            // With fuel 5 and one frame to react, the pit must report burning before the deer is
            // offered.
            fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 5f);
            yield return null;
            bool lit = fire.IsBurning();
            // One of the two deer trophies must be consumed, giving the Meadows frith and exactly
            // its armor bonus.
            bool used = deer != null && fire.UseItem(player, deer);
            int deerLeft = WorldTest.Count(player, "TrophyDeer");
            List<string> friths = Friths(player);
            float armored = player.GetBodyArmor() - armor;

            ItemDrop.ItemData wolf = Give(player, "TrophyWolf", 1);
            // A wolf trophy is the greater gift: the Meadows frith must be replaced by the
            // Mountain one, still a single frith, and armor must now exceed the base by the
            // Mountain value.
            if (wolf != null) fire.UseItem(player, wolf);
            List<string> frithsAfterWolf = Friths(player);
            float armoredWolf = player.GetBodyArmor() - armor;

            ItemDrop.ItemData boar = Give(player, "TrophyBoar", 1);
            if (boar != null) fire.UseItem(player, boar);
            // A boar trophy after the wolf is a smaller gift: it must stay in the inventory, and
            // the frith list must not change.
            bool boarKept = WorldTest.Count(player, "TrophyBoar") == 1 &&
                Friths(player).SequenceEqual(frithsAfterWolf);
            // The friths are cleared so the amber offering starts without a blessing.
            foreach (string id in frithsAfterWolf)
                player.GetSEMan().RemoveStatusEffect(id.GetStableHashCode(), true);

            // Four amber must be refused whole. After three more are added, the stack is looked up
            // by prefab name and offered, and it must leave 7 - 5 = 2 amber and the Meadows frith.
            ItemDrop.ItemData amber = Give(player, "Amber", 4);
            if (amber != null) fire.UseItem(player, amber);
            bool notEnough = WorldTest.Count(player, "Amber") == 4 && Friths(player).Count == 0;
            Give(player, "Amber", 3);
            amber = player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "Amber");
            if (amber != null) fire.UseItem(player, amber);
            int ambers = WorldTest.Count(player, "Amber");
            List<string> frithsAfterAmber = Friths(player);

            string meadows = Rites.FrithId(LootTier.Meadows);
            string mountain = Rites.FrithId(LootTier.Mountain);
            // All stages must pass together. The message shows the Meadows effect's duration in
            // minutes, so a 1200 s ttl prints as 20.
            if (coldKept && torchKept && lit && used && deerLeft == 1 && friths.Count == 1 &&
                friths[0] == meadows && Mathf.Approximately(armored, Rites.FrithArmor[LootTier.Meadows]) &&
                frithsAfterWolf.Count == 1 && frithsAfterWolf[0] == mountain && Mathf.Approximately(armoredWolf, Rites.FrithArmor[LootTier.Mountain]) &&
                boarKept && notEnough && ambers == 2 && frithsAfterAmber.Count == 1 && frithsAfterAmber[0] == meadows)
                WorldTest.Ok($"Blót: kaltes Feuer (angenommen {coldUsed}) und Fackel nehmen nichts; am brennenden Lagerfeuer wird 1 Hirsch-Trophäe zu " +
                    $"'{Localized(Effect(meadows).m_name)}' (+{armored:0} Rüstung, {Effect(meadows).m_ttl / 60f:0} min), eine Wolf-Trophäe ersetzt ihn " +
                    $"durch '{Localized(Effect(mountain).m_name)}' (+{armoredWolf:0}), die kleinere Gabe danach bleibt im Inventar; " +
                    $"4 Amber reichen nicht, von 7 gehen genau 5 ins Feuer – immer nur ein Segen");
            else
                WorldTest.Fail($"Blót: kalt behalten {coldKept}, Fackel behalten {torchKept}, brennt {lit}, geopfert {used}, Hirsch übrig {deerLeft}, " +
                    $"Segen {string.Join("+", friths)} (+{armored}) → {string.Join("+", frithsAfterWolf)} (+{armoredWolf}), kleinere Gabe behalten {boarKept}, " +
                    $"4 Amber behalten {notEnough}, Amber übrig {ambers}, zuletzt {string.Join("+", frithsAfterAmber)}");

            // Cleanup removes any remaining frith, the four item ids and both fire objects.
            foreach (string id in Friths(player))
                player.GetSEMan().RemoveStatusEffect(id.GetStableHashCode(), true);
            foreach (string id in new[] { "TrophyDeer", "TrophyWolf", "TrophyBoar", "Amber" })
                WorldTest.RemoveAll(player, id);
            Remove(pit);
            Remove(torchObject);
            yield return null;
        }

        /// Knochenmehl: ein abgeernteter, gepflanzter Beerenstrauch trägt für drei
        /// Knochenmehl sofort wieder; ein tragender Strauch, derselbe Strauch direkt
        /// danach und ein wilder Strauch nehmen nichts, ein Wildapfelbaum schon.
        private static IEnumerator CheckFertilizer(Player player)
        {
            // Spawns three plants 5 m behind the player: the bush that gets marked as planted, a
            // second bush 3 m to its right and a crab apple tree 4 m to its left.
            Vector3 origin = player.transform.position - player.transform.forward * 5f;
            GameObject planted = Spawn("KM_HazelBush", origin);
            GameObject wild = Spawn("KM_HazelBush", origin + player.transform.right * 3f);
            GameObject tree = Spawn("KM_CrabAppleTree", origin - player.transform.right * 4f);
            yield return new WaitForSeconds(0.5f);
            var bush = planted ? planted.GetComponent<Pickable>() : null;
            var wildBush = wild ? wild.GetComponent<Pickable>() : null;
            var apple = tree ? tree.GetComponent<Pickable>() : null;
            if (!bush || !wildBush || !apple)
            {
                WorldTest.Fail("Knochenmehl: Haselstrauch oder Wildapfelbaum fehlt");
                Remove(planted);
                Remove(wild);
                Remove(tree);
                yield break;
            }
            // Nur der erste Strauch gilt als gepflanzt.
            Loot.MarkPlanted(planted);
            WorldTest.RemoveAll(player, "KM_BoneMeal");
            // Ten bone meal; the ripe, unpicked bush must take none of it.
            ItemDrop.ItemData meal = Give(player, "KM_BoneMeal", 10);
            bool ripeUsed = meal != null && bush.UseItem(player, meal);
            bool ripeKept = WorldTest.Count(player, "KM_BoneMeal") == 10;

            // SetPicked(true) empties the bush, and a frame passes before its state is read.
            bush.SetPicked(true);                              // gepflückt
            yield return null;
            bool picked = bush.m_picked;
            // Feeding the picked, planted bush must make it bear again, in both the component and
            // the ZDO picked flag, and leave 10 - 3 = 7 meal.
            bool used = meal != null && bush.UseItem(player, meal);
            yield return null;
            bool regrown = !bush.m_picked && !bush.m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
            int afterFirst = WorldTest.Count(player, "KM_BoneMeal");

            // Picking the same bush again and feeding it right away must change nothing: it stays
            // picked and the count stays at 7.
            bush.SetPicked(true);                              // derselbe Strauch noch einmal
            yield return null;
            // The bone meal stack is looked up again by prefab name before it is reused.
            meal = player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "KM_BoneMeal");
            if (meal != null) bush.UseItem(player, meal);
            yield return null;
            bool rests = bush.m_picked && WorldTest.Count(player, "KM_BoneMeal") == afterFirst;

            // The unmarked bush and the tree are picked together. The wild bush must refuse the
            // meal and stay picked.
            wildBush.SetPicked(true);                          // der wilde Strauch
            apple.SetPicked(true);
            yield return null;
            if (meal != null) wildBush.UseItem(player, meal);
            yield return null;
            bool wildRefused = wildBush.m_picked && WorldTest.Count(player, "KM_BoneMeal") == afterFirst;
            // The tree must accept the meal and bear again, using Rites.FertilizerCost meal.
            if (meal != null) apple.UseItem(player, meal);     // der Wildapfelbaum
            yield return null;
            bool appleFed = !apple.m_picked;
            int left = WorldTest.Count(player, "KM_BoneMeal");

            // Rites.Fertile must hold for the marked bush and not for the wild one, in line with
            // the refusal seen above.
            if (ripeUsed && ripeKept && picked && used && regrown && afterFirst == 7 &&
                rests && wildRefused && appleFed && left == afterFirst - Rites.FertilizerCost &&
                Rites.Fertile(bush) && !Rites.Fertile(wildBush))
                WorldTest.Ok($"Knochenmehl: ein tragender Strauch nimmt nichts; ein abgeernteter, gepflanzter Haselstrauch trägt für {Rites.FertilizerCost} Knochenmehl " +
                    $"sofort wieder (auch im ZDO), direkt danach ruht der Boden (nichts verbraucht, kein zweiter Ertrag); ein wilder Strauch nimmt nichts, ein Wildapfelbaum schon");
            else
                WorldTest.Fail($"Knochenmehl: tragend behalten {ripeKept}, gepflückt {picked}, benutzt {used}, trägt wieder {regrown}, " +
                    $"Mehl {afterFirst}, ruht {rests}, wild abgelehnt {wildRefused}, Baum trägt {appleFed}, Mehl danach {left}");

            WorldTest.RemoveAll(player, "KM_BoneMeal");
            Remove(planted);
            Remove(wild);
            Remove(tree);
            yield return null;
        }

        /// <summary>
        /// Spawns a hazel sapling (Plant) and a young crab apple tree (OrchardTree) 7 m behind the
        /// player and resets both plant times to now. It gives each one meal through
        /// Rites.TryAccelerateGrowth, and each meal must add at least 24 % of the full grow time
        /// and be used up. Once the tree's growth bonus equals Orchard.MatureSeconds, the call must
        /// return false and keep its meal.
        /// </summary>
        private static IEnumerator CheckGrowthAcceleration(Player player)
        {
            Vector3 origin = player.transform.position - player.transform.forward * 7f;
            GameObject sapling = Spawn("KM_HazelBush_Sapling", origin);
            GameObject fruitTree = Spawn("KM_CrabAppleTree", origin + player.transform.right * 4f);
            yield return new WaitForSeconds(0.5f);
            var growing = sapling ? sapling.GetComponent<Plant>() : null;
            var orchard = fruitTree ? fruitTree.GetComponent<OrchardTree>() : null;
            ZNetView growingView = growing ? growing.m_nview : null;
            ZNetView orchardView = fruitTree ? fruitTree.GetComponent<ZNetView>() : null;
            // Both plants need their component and a valid network view, since the ZDO values
            // below are written directly.
            if (!growing || growingView == null || !growingView.IsValid() || !orchard ||
                orchardView == null || !orchardView.IsValid())
            {
                WorldTest.Fail("Knochenmehl-Wachstum: Hasel-Setzling oder junger Obstbaum fehlt");
                Remove(sapling);
                Remove(fruitTree);
                yield break;
            }
            DateTime now = ZNet.instance.GetTime();
            float saplingNeeded = growing.GetGrowTime();
            // Ownership is claimed before writing. Plant times become now, never below 1 tick, and
            // the growth bonus key becomes 0, so the measured progress starts from zero.
            growingView.ClaimOwnership();
            growingView.GetZDO().Set(ZDOVars.s_plantTime, Math.Max(1L, now.Ticks));
            growingView.GetZDO().Set(Rites.GrowthBonusKey, 0f);
            const float fruitNeeded = Orchard.MatureSeconds;
            orchardView.ClaimOwnership();
            orchardView.GetZDO().Set(Orchard.PlantedKey, Math.Max(1L, now.Ticks));
            orchardView.GetZDO().Set(Rites.GrowthBonusKey, 0f);
            // Apply is called after each direct ZDO change to the tree.
            orchard.Apply();

            // Sapling progress is measured in seconds since planting, tree progress as the
            // fraction from Orchard.Growth.
            double before = growing.TimeSincePlanted();
            float fruitBefore = Orchard.Growth(orchardView.GetZDO());
            WorldTest.RemoveAll(player, "KM_BoneMeal");
            ItemDrop.ItemData firstMeal = Give(player, "KM_BoneMeal", 1);
            bool accelerates = firstMeal != null && Rites.TryAccelerateGrowth(sapling, player, firstMeal);
            double after = growing.TimeSincePlanted();
            int firstLeft = WorldTest.Count(player, "KM_BoneMeal");
            ItemDrop.ItemData fruitMeal = Give(player, "KM_BoneMeal", 1);
            bool treeGrowth = fruitMeal != null && Rites.TryAccelerateGrowth(fruitTree, player, fruitMeal);
            float fruitAfter = Orchard.Growth(orchardView.GetZDO());
            int secondLeft = WorldTest.Count(player, "KM_BoneMeal");
            // Setting the bonus to the full maturing time makes the tree count as grown for the
            // last probe.
            orchardView.GetZDO().Set(Rites.GrowthBonusKey, fruitNeeded);
            orchard.Apply();
            ItemDrop.ItemData maturePortion = Give(player, "KM_BoneMeal", 1);
            bool blockedWhenGrown = maturePortion != null && Rites.TryAccelerateGrowth(fruitTree, player, maturePortion);
            bool maturePortionLeft = WorldTest.Count(player, "KM_BoneMeal") == 1;

            // The thresholds are 24 %, slightly under the 25 % in the message. With a 3000 s grow
            // time the sapling must gain at least 720 s, and the tree's growth fraction must rise
            // by at least 0.24.
            bool saplingProgressed =
                after - before >= saplingNeeded * 0.24f;
            bool growthProgressed = fruitAfter - fruitBefore >= 0.24f;
            if (accelerates && saplingProgressed && firstLeft == 0 && treeGrowth &&
                growthProgressed && secondLeft == 0 && !blockedWhenGrown && maturePortionLeft)
                WorldTest.Ok("Knochenmehl-Wachstum: je 1 Mehl fügt einem Hasel-Setzling und Obstbaum etwa 25 % der gesamten Reifezeit hinzu; ein ausgewachsener Obstbaum verbraucht nichts");
            else
                WorldTest.Fail($"Knochenmehl-Wachstum: Setzling {accelerates}, Fortschritt {before:0.0}→{after:0.0}/{saplingNeeded:0.0}s, " +
                    $"Mehl übrig {firstLeft}; Obstbaum {treeGrowth}, Fortschritt {fruitBefore:P0}→{fruitAfter:P0}, Mehl übrig {secondLeft}; " +
                    $"ausgewachsen korrekt durchgelassen {!blockedWhenGrown}, Mehl behalten {maturePortionLeft}");

            WorldTest.RemoveAll(player, "KM_BoneMeal");
            Remove(sapling);
            Remove(fruitTree);
            yield return null;
        }

        /// <summary>
        /// Builds a one-point slash hit from the player at the target's centre, marked as a player
        /// hit. The disguise checks use it to test which hits end a disguise.
        /// </summary>
        private static HitData Scratch(Player player, Character target)
        {
            var hit = new HitData
            {
                m_point = target.GetCenterPoint(), m_dir = Vector3.forward,
                m_hitType = HitData.HitType.PlayerHit
            };
            hit.m_damage.m_slash = 1f;
            hit.SetAttacker(player);
            return hit;
        }

        /// Aaspaste: Draugr und Skelett halten den Spieler nicht mehr für einen Feind,
        /// lebende Kreaturen schon; als Boss oder auf Spielerjagd sehen sie durch, und
        /// jeder Treffer beendet die Tarnung. Skogsfrid mead täuscht nur den Wald, bis
        /// ein Wesen des Waldes getroffen wird.
        private static IEnumerator CheckDisguise(Player player)
        {
            // Spawns five creatures 12 m ahead along the player's right, at -6, -3, 0, 3 and 6 m,
            // in the order draugr, skeleton, greydwarf, greydwarf elite, boar.
            Vector3 origin = player.transform.position + player.transform.forward * 12f;
            Vector3 right = player.transform.right;
            var beasts = new[] { "Draugr", "Skeleton", "Greydwarf", "Greydwarf_Elite", "Boar" }
                .Select((name, i) => Spawn(name, origin + right * (i * 3f - 6f))).ToList();
            yield return null;
            yield return null;
            // Any missing creature ends the check. beasts may hold nulls, which Remove ignores.
            var creatures = beasts.Select(o => o ? o.GetComponent<Character>() : null).ToList();
            if (creatures.Any(c => !c))
            {
                WorldTest.Fail("Tarnung: Kreaturen fehlen");
                beasts.ForEach(Remove);
                yield break;
            }
            Character draugr = creatures[0], skeleton = creatures[1], greydwarf = creatures[2], brute = creatures[3], boar = creatures[4];
            // Asks whether the creature treats the player as an enemy; every disguise test below
            // reads hostility from the creature's side.
            bool Feindlich(Character creature) => BaseAI.IsEnemy(creature, player);

            Inventory inventory = player.GetInventory();
            SEMan semans = player.GetSEMan();
            // Both disguise effects are removed first, so the before state shows real hostility.
            semans.RemoveStatusEffect("KM_SE_Carrion".GetStableHashCode(), true);
            semans.RemoveStatusEffect("KM_SE_Skogsfrid".GetStableHashCode(), true);

            bool before = Feindlich(draugr) && Feindlich(skeleton) && Feindlich(greydwarf);
            ItemDrop.ItemData paste = Give(player, "KM_CarrionPaste", 1);
            bool applied = paste != null && player.ConsumeItem(inventory, paste, false);
            bool hidden = !Feindlich(draugr) && !Feindlich(skeleton);
            bool seen = Feindlich(greydwarf) && Feindlich(brute);
            // The reverse direction must stay hostile, so the player can still treat a draugr as
            // an enemy while hidden from it.
            bool playerSees = BaseAI.IsEnemy(player, draugr);
            bool tagged = Has(player, "KM_SE_Carrion") && Rites.Disguised(player, true);
            // The duration must be 2 minutes, read as the effect's ttl / 60. A missing effect
            // reads as 0.
            float duration = Effect("KM_SE_Carrion") ? Effect("KM_SE_Carrion").m_ttl / 60f : 0f;

            // The boss flag and hunt-player mode are switched on one at a time and restored at
            // once, and afterwards the undead must be fooled again.
            draugr.m_boss = true;
            bool seenByBoss = Feindlich(draugr);
            draugr.m_boss = false;
            BaseAI skeletonAI = skeleton.GetBaseAI();
            skeletonAI.SetHuntPlayer(true);
            bool seenByHunt = Feindlich(skeleton);
            skeletonAI.SetHuntPlayer(false);
            bool back = !Feindlich(draugr) && !Feindlich(skeleton);

            // Hitting the boar, which the paste does not fool, must still end the carrion disguise
            // and make both undead hostile again.
            boar.Damage(Scratch(player, boar));                 // irgendein Treffer
            bool brokenByStranger = !Has(player, "KM_SE_Carrion") && !Rites.Disguised(player, true) &&
                Feindlich(draugr) && Feindlich(skeleton);

            if (before && applied && hidden && seen && playerSees && tagged && Mathf.Approximately(duration, 2f) &&
                seenByBoss && seenByHunt && back && brokenByStranger)
                WorldTest.Ok($"Aaspaste: Draugr und Skelett sehen {duration:0} min lang keinen Feind, der Greydwarf schon; der Spieler kann sie weiter treffen; " +
                    "als Boss oder auf Spielerjagd (Überfall) lassen sie sich nicht täuschen; ein Treffer gegen irgendeine Kreatur beendet es sofort");
            else
                WorldTest.Fail($"Aaspaste: vorher feindlich {before}, aufgetragen {applied}, Tote getäuscht {hidden}, Lebende feindlich {seen}, " +
                    $"Spieler kann treffen {playerSees}, aktiv {tagged} ({duration} min), Boss sieht {seenByBoss}, Überfall sieht {seenByHunt}, " +
                    $"danach wieder getäuscht {back}, nach dem Treffer beendet {brokenByStranger}");

            // Skogsfrid mead: nur die Wesen des Waldes sind getäuscht.
            ItemDrop.ItemData cup = Give(player, "KM_MeadSkogsfrid", 1);
            // The mead must fool only the greydwarf; the elite greydwarf and the draugr stay
            // hostile.
            bool drunk = cup != null && player.ConsumeItem(inventory, cup, false);
            bool forestOnly = !Feindlich(greydwarf);
            bool othersHostile = Feindlich(brute) && Feindlich(draugr);
            // A hit on the boar must leave the mead active, while a hit on the elite greydwarf
            // must end it and turn the greydwarf hostile.
            boar.Damage(Scratch(player, boar));
            bool shieldHeld = Has(player, "KM_SE_Skogsfrid") && !Feindlich(greydwarf);
            brute.Damage(Scratch(player, brute));
            bool shieldBroke = !Has(player, "KM_SE_Skogsfrid") && !Rites.Disguised(player, false) && Feindlich(greydwarf);
            if (drunk && forestOnly && othersHostile && shieldHeld && shieldBroke)
                WorldTest.Ok("Skogsfrid mead: der Greydwarf sieht keinen Feind, Brute und Draugr schon; " +
                    "ein Treffer gegen ein Wildschwein ändert nichts, einer gegen den Brute bricht den Waldfrieden");
            else
                WorldTest.Fail($"Skogsfrid mead: getrunken {drunk}, Greydwarf getäuscht {forestOnly}, Brute und Draugr feindlich {othersHostile}, " +
                    $"nach Wildschwein-Treffer noch aktiv {shieldHeld}, nach Brute-Treffer gebrochen {shieldBroke}");

            // Cleanup removes both effects, both items and the five creatures.
            semans.RemoveStatusEffect("KM_SE_Carrion".GetStableHashCode(), true);
            semans.RemoveStatusEffect("KM_SE_Skogsfrid".GetStableHashCode(), true);
            WorldTest.RemoveAll(player, "KM_CarrionPaste");
            WorldTest.RemoveAll(player, "KM_MeadSkogsfrid");
            beasts.ForEach(Remove);
            yield return new WaitForSeconds(0.3f);
        }

        /// Die Tränke: das Gegengift beendet ein laufendes Gift und macht eine Weile
        /// immun, Forager's tea hält 'Cold' ab, aber nicht 'Freezing', Svagdricka spart
        /// Ausdauer am Hammer, die starken Mets übertreffen die kleine Stufe ihrer
        /// Familie, und Lurkaka wirkt wie eine Bukeperry.
        private static void CheckDrinks(Player player)
        {
            Inventory inventory = player.GetInventory();
            SEMan semans = player.GetSEMan();
            var problems = new System.Collections.Generic.List<string>();
            // The antidote effect is removed first, so the immunity reading starts fresh.
            semans.RemoveStatusEffect("KM_SE_Antidote".GetStableHashCode(), true);

            // Adds poison with 10 damage. The cast gives null if the effect is not SE_Poison, and
            // then no damage is added.
            var poison = semans.AddStatusEffect(SEMan.s_statusEffectPoison, true, 0, 0f, -1) as SE_Poison;
            if (poison) poison.AddDamage(10f);
            bool poisoned = semans.HaveStatusEffect(SEMan.s_statusEffectPoison);
            ItemDrop.ItemData potion = Give(player, "KM_Antidote", 1);
            bool drank = potion != null && player.ConsumeItem(inventory, potion, false);
            bool cured = !semans.HaveStatusEffect(SEMan.s_statusEffectPoison);
            // Immunity is read from the player's damage modifiers while the antidote runs and
            // again after it is removed, where it must be gone. The antidote's ttl must be 15 s.
            bool immune = player.GetDamageModifiers(null).GetModifier(HitData.DamageType.Poison) == HitData.DamageModifier.Immune;
            float timer = Effect("KM_SE_Antidote") ? Effect("KM_SE_Antidote").m_ttl : 0f;
            semans.RemoveStatusEffect("KM_SE_Antidote".GetStableHashCode(), true);
            bool normal = !(player.GetDamageModifiers(null).GetModifier(HitData.DamageType.Poison) == HitData.DamageModifier.Immune);
            if (!poisoned || !drank || !cured || !immune || !normal || !Mathf.Approximately(timer, 15f))
                problems.Add($"Gegengift: vergiftet {poisoned}, getrunken {drank}, geheilt {cured}, immun {immune} ({timer} s), danach normal {normal}");

            int cold = "Cold".GetStableHashCode();
            int freezing = "Freezing".GetStableHashCode();
            semans.RemoveStatusEffect(cold, true);
            semans.RemoveStatusEffect(freezing, true);
            // The tea's effect is added before Cold and Freezing, so Cold must be blocked on
            // arrival while Freezing still lands.
            semans.AddStatusEffect(Effect("KM_SE_ForagerWarmth"), true, 0, 0f, -1);
            semans.AddStatusEffect(cold, true, 0, 0f, -1);
            semans.AddStatusEffect(freezing, true, 0, 0f, -1);
            bool coldHeld = !semans.HaveStatusEffect(cold);
            bool freezingFelt = semans.HaveStatusEffect(freezing);
            semans.RemoveStatusEffect("KM_SE_ForagerWarmth".GetStableHashCode(), true);
            semans.RemoveStatusEffect(freezing, true);
            semans.RemoveStatusEffect(cold, true);
            if (!coldHeld || !freezingFelt)
                problems.Add($"Forager's tea: Cold geblockt {coldHeld}, Freezing kommt an {freezingFelt}");

            // The hammer's stamina use is measured from a base of 10 without and with Svagdricka.
            // For example, 7.5 with it gives 1 - 7.5 / 10 = 25 %, and ±1 point is allowed.
            float plain = 10f;
            semans.ModifyHomeItemStaminaUsage(10f, ref plain, true);
            semans.AddStatusEffect(Effect("KM_SE_Svagdricka"), true, 0, 0f, -1);
            float reduced = 10f;
            semans.ModifyHomeItemStaminaUsage(10f, ref reduced, true);
            semans.RemoveStatusEffect("KM_SE_Svagdricka".GetStableHashCode(), true);
            float saved = plain > 0f ? 1f - reduced / plain : 0f;
            if (Mathf.Abs(saved - 0.25f) > 0.01f) problems.Add($"Svagdricka: Hammer spart {saved:P0}");

            // Die starken Mets und die kleine Stufe ihrer Familie.
            var ulfhednar = Effect("KM_SE_MeadUlfhednar") as SE_Stats;
            var timberman = Effect("KM_SE_MeadTimberman") as SE_Stats;
            var delver = Effect("KM_SE_MeadDelver") as SE_Stats;
            var wolfpack = Effect("KM_SE_MeadWolfpack") as SE_Stats;
            var woodsman = Effect("KM_SE_MeadWoodsman") as SE_Stats;
            var dvergr = Effect("KM_SE_MeadDvergr") as SE_Stats;
            // Each strong mead must share a category with its lesser one. Ulfhednar must drain
            // less run stamina than Wolfpack, and Timberman and Delver must raise their skill more
            // than Woodsman and Dvergr.
            if (!ulfhednar || !timberman || !delver || !wolfpack || !woodsman || !dvergr ||
                ulfhednar.m_category != wolfpack.m_category || ulfhednar.m_runStaminaDrainModifier >= wolfpack.m_runStaminaDrainModifier ||
                timberman.m_category != woodsman.m_category || timberman.m_skillLevelModifier <= woodsman.m_skillLevelModifier ||
                delver.m_category != dvergr.m_category || delver.m_skillLevelModifier <= dvergr.m_skillLevelModifier)
                problems.Add("starke Mets: Familie oder Stärke passt nicht zur kleinen Stufe");

            // Lurkaka passes when eating it gives the player the Pukeberries consume effect, found
            // by its name hash. That effect is removed right after.
            var pukeberry = Shared("Pukeberries")?.m_consumeStatusEffect;
            ItemDrop.ItemData lurkaka = Give(player, "KM_Lurkaka", 1);
            bool ate = lurkaka != null && player.ConsumeItem(inventory, lurkaka, false);
            bool sameEffect = pukeberry && semans.HaveStatusEffect(pukeberry.NameHash());
            if (pukeberry) semans.RemoveStatusEffect(pukeberry.NameHash(), true);
            if (!ate || !sameEffect)
                problems.Add($"Lurkaka: gegessen {ate}, Effekt {sameEffect}");

            // The success line reads the three strong meads. An empty problem list implies all six
            // effects were found, so none of them is null here.
            if (problems.Count == 0)
                WorldTest.Ok($"Vorratskammer Tränke: Shaman's antidote beendet Gift und macht {timer:0} s immun; Forager's tea hält 'Cold' ab, 'Freezing' nicht; " +
                    $"Svagdricka spart {saved:P0} Ausdauer am Hammer; Ulfheðnar/Timberman's/Delver's mead sind die starke Stufe ihrer Familie " +
                    $"(Laufen {ulfhednar.m_runStaminaDrainModifier:P0}, Holzfällen +{timberman.m_skillLevelModifier:0}, Spitzhacken +{delver.m_skillLevelModifier:0}); " +
                    "Lurkaka wirkt wie eine Bukeperry");
            else
                WorldTest.Fail("Vorratskammer Tränke: " + string.Join("; ", problems));

            // Only the two items given out here are removed; the status effects were removed along
            // the way.
            WorldTest.RemoveAll(player, "KM_Antidote");
            WorldTest.RemoveAll(player, "KM_Lurkaka");
        }

        /// <summary>
        /// Takes photos of the glass weapons. Three show the sword in hand from the side, close up
        /// and from the front. Two show the glass sword, an iron sword and a glass arrow laid on
        /// stone floors away from the player, and the sword and all props are removed afterwards.
        /// </summary>
        private static IEnumerator GlassPhotos(Player player)
        {
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            EnvMan.instance.m_debugEnv = "Clear";
            Inventory inventory = player.GetInventory();
            Vector3 face = player.transform.forward;
            Vector3 right = player.transform.right;

            // Das Glasschwert in der Hand, aus drei Blickwinkeln.
            player.UnequipItem(player.GetRightItem(), false);
            player.UnequipItem(player.GetLeftItem(), false);
            ItemDrop.ItemData sword = Give(player, "KM_SwordGlass", 1);
            if (sword == null) { WorldTest.Fail("Glas-Fotos: Schwert nicht ins Inventar bekommen"); yield break; }
            player.EquipItem(sword, false);
            // 1.5 s lets the equipped sword appear in hand before the first photo.
            yield return new WaitForSeconds(1.5f);
            // The close-up aims at the right hand when the visual equipment has one, and at the
            // character's centre otherwise.
            Vector3 spot = player.m_visEquipment && player.m_visEquipment.m_rightHand
                ? player.m_visEquipment.m_rightHand.position
                : player.GetCenterPoint();
            // Each camera position and target is set relative to the player's position, facing and
            // right side, at the height given by the Vector3.up offsets.
            WorldTest.Photo("glas_schwert_hand", player.transform.position + right * 1.9f + face * 0.7f + Vector3.up * 1.25f,
                player.transform.position + right * 0.3f + Vector3.up * 1.05f, 45f);
            WorldTest.Photo("glas_schwert_hand_nah", spot + right * 0.9f + face * 0.5f + Vector3.up * 0.15f,
                spot + face * 0.35f + Vector3.up * 0.05f, 40f);
            WorldTest.Photo("glas_schwert_hand_vorn", player.transform.position + face * 2.2f + right * 0.6f + Vector3.up * 1.3f,
                player.transform.position + Vector3.up * 1.1f, 40f);
            player.UnequipItem(sword, false);
            inventory.RemoveItem(sword);
            yield return new WaitForSeconds(0.3f);

            // Glasschwert, Eisenschwert und Glaspfeil auf Steinplatten.
            Vector3 stage = player.transform.position - right * 24f - face * 16f;
            // The stage sits on the ground and is cleared 4 m around before two 2 × 2 stone floors
            // are placed 1 m to either side.
            stage.y = ZoneSystem.instance.GetGroundHeight(stage);
            WorldTest.Clear(stage, 4f);
            var props = new System.Collections.Generic.List<GameObject>();
            foreach (var (prefab, step) in new[] { ("stone_floor_2x2", -1f), ("stone_floor_2x2", 1f) })
            {
                GameObject floor = WorldTest.Place(prefab, stage + right * step, Quaternion.LookRotation(face));
                if (floor)
                {
                    // Each floor is moved to 0.05 m above the stage height, keeping its x and z.
                    floor.transform.position = new Vector3(floor.transform.position.x, stage.y + 0.05f, floor.transform.position.z);
                    props.Add(floor);
                }
            }
            yield return new WaitForSeconds(0.5f);
            // The three items are spawned 0.8 m above the stage at -0.8, 0 and 0.8 m along right,
            // facing away from the player. The 2.5 s wait below comes before the photos.
            foreach (var (id, offset) in new[] { ("KM_SwordGlass", -0.8f), ("SwordIron", 0f), ("KM_ArrowGlass", 0.8f) })
            {
                GameObject asset = ZNetScene.instance.GetPrefab(id);
                GameObject spawned = asset ? UnityEngine.Object.Instantiate(asset, stage + right * offset + Vector3.up * 0.8f,
                    Quaternion.LookRotation(face, Vector3.up)) : null;
                if (spawned) props.Add(spawned);
            }
            yield return new WaitForSeconds(2.5f);
            WorldTest.Photo("glas_schwert_boden", stage + Vector3.up * 2.2f - face * 0.3f, stage + Vector3.up * 0.1f, 50f);
            WorldTest.Photo("glas_schwert_boden_schraeg", stage + Vector3.up * 0.9f - face * 1.8f - right * 0.4f,
                stage + right * -0.4f + Vector3.up * 0.15f, 45f);
            foreach (GameObject prop in props)
                Remove(prop);
            yield return new WaitForSeconds(0.2f);
            // The success line names the five photos and the icon sheet that CheckItems writes.
            WorldTest.Ok("Glas: 5 Fotos (glas_schwert_hand, _hand_nah, _hand_vorn, _boden, _boden_schraeg) und das Icon-Blatt pantry_icons.png");
        }
    }
}
