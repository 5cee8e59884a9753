/*
 * Runs in-world checks of the secret recipe scrolls against a live player and the loaded ObjectDB,
 * ZNetScene and ZoneSystem, reporting each result through WorldTest.Ok or WorldTest.Fail. Run
 * snapshots the player's carried scrolls, learned scroll keys, known recipes, materials and
 * stations, and the Hildir global keys. It then wipes all scroll state with Reset and runs the
 * synchronous checks through Step and the coroutine checks through Guard, so a thrown exception
 * becomes a FAIL line instead of ending the run. The checks share the player and the static
 * SecretRecipes.ChanceOverride and EnabledOverride, so every check that sets an override also
 * clears it in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Biomes = Elvatec.Content.Biomes;

namespace Elvatec.Dev;

// Geheime Rezepte in der laufenden Welt: Truhen-Würfe, Boss-Drops, Verstecken, Lesen, Schnellleiste
// und Hildirs Vorrat. All das läuft auf einem echten Spielerobjekt mit echtem Inventar; am Ende steht
// Charakter, Schalter und Welt wieder genau so da, wie sie angefangen haben.
internal static class WorldTestSecrets
{
    /// <summary>
    /// Every reported message starts with this prefix, so this group's lines can be picked out of
    /// the WorldTest output.
    /// </summary>
    private const string Prefix = "Geheime Rezepte";
    /// <summary>
    /// Item whose recipe must be secret; CheckDiscovery and CheckReading both use it.
    /// </summary>
    private const string SecretItem = "KM_MeadBasePoetry";
    /// <summary>
    /// Item whose recipe must not be secret; CheckDiscovery uses it as the counter-check.
    /// </summary>
    private const string ControlItem = "KM_SkaldsMeadBase";
    /// <summary>
    /// World keys that gate Hildir's scroll stock. Run records which ones are set, and Restore sets
    /// or removes each key to match that record.
    /// </summary>
    private static readonly string[] HildirKeys = { "Hildir1", "Hildir2", "Hildir3" };

    public static IEnumerator Run(Player player)
    {
        // If any of these is missing, the run fails before anything is snapshotted or changed.
        if (player == null || ObjectDB.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null)
        {
            WorldTest.Fail($"{Prefix}: Spieler oder Welt fehlt");
            yield break;
        }

        // The snapshot is taken before Reset, including the scrolls carried and the scrolls
        // already read, so the character ends as it was before Run began.
        var carried = Scrolls(player.GetInventory()).Select(i => i.Clone()).ToList();
        // Scroll definitions whose unique key the player already holds, so reading them can be
        // restored afterwards.
        var learned = Biomes.Secrets.Scrolls.Where(s => player.HaveUniqueKey(s.UniqueKey)).ToList();
        var recipes = new HashSet<string>(player.m_knownRecipes);
        var materials = new HashSet<string>(player.m_knownMaterial);
        var stations = new Dictionary<string, int>(player.m_knownStations);
        // Reset strips learned keys and carried scrolls, so every check starts from an unread,
        // empty state.
        Reset(player);
        // Recorded before CheckHildir removes all three keys.
        var worldKeys = HildirKeys.Where(key => ZoneSystem.instance.GetGlobalKey(key)).ToList();
        try
        {
            // Each Step is isolated: an exception becomes one FAIL line, and the next step still
            // runs.
            Step("Daten", CheckData);
            Step("Boss-Drops", CheckBosses);
            Step("Truhen-Würfel", CheckRolls);
            Step("Entdecken", () => CheckDiscovery(player));
            Step("Lesen", () => CheckReading(player));
            // Guard wraps each coroutine check so an exception inside it is reported instead of
            // ending Run. When Run is driven as a Unity coroutine, the yielded routine runs to
            // completion before the next line.
            yield return Guard(CheckChests(player));
            yield return Guard(CheckHildir(player));
        }
        finally
        {
            // Restore runs first because it calls Reset, which would strip keys and scrolls again.
            // The learned keys and the carried clones must therefore be added back after it.
            Step("Aufräumen", () => Restore(player, recipes, materials, stations, worldKeys));
            Step("Rollen zurück", () =>
            {
                foreach (var scroll in learned)
                {
                    player.AddUniqueKey(scroll.UniqueKey);
                }
                foreach (var item in carried)
                {
                    // These are clones taken before Reset, so they are separate objects from the
                    // removed originals.
                    player.GetInventory().AddItem(item);
                }
            });
        }
    }

    // Ein Schritt, der stirbt, meldet FAIL statt WORLDTEST-END stehen zu lassen.
    private static void Step(string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // The exception is interpolated whole, so the message carries its type, text and stack
            // trace.
            WorldTest.Fail($"{Prefix} – Schritt '{name}' abgestürzt: {ex}");
        }
    }

    // Was in einer Corutine geschieht (Truhen spawnen, auf Hildir warten), fängt hier ab, weil
    // ein Compiler-Iterator keinen try/catch tragen darf, der um ein yield liegt.
    private static IEnumerator Guard(IEnumerator routine)
    {
        // Steps the inner routine by hand, so only MoveNext sits inside the try and each yield
        // stays outside it.
        while (true)
        {
            bool next;
            try
            {
                next = routine.MoveNext();
            }
            catch (Exception ex)
            {
                // An exception raised inside CheckChests or CheckHildir has already run their own
                // finally blocks while unwinding out of MoveNext, so spawned objects are gone
                // before this is reported.
                WorldTest.Fail($"{Prefix} – Ablauf abgestürzt: {ex}");
                yield break;
            }
            if (!next)
            {
                yield break;
            }
            // Passes each yielded value, such as null or WaitForSeconds, up unchanged so the outer
            // runner still honours the waits.
            yield return routine.Current;
        }
    }

    /// <summary>
    /// Returns every inventory entry that TryGetScroll recognises, or only those of one scroll when
    /// id is given. Each stack counts as one entry.
    /// </summary>
    private static List<ItemDrop.ItemData> Scrolls(Inventory inventory, string id = null) =>
        inventory.GetAllItems()
            .Where(i => SecretRecipes.TryGetScroll(i, out var scroll) && (id == null || scroll.Id == id))
            .ToList();

    /// <summary>
    /// Sums stack sizes, so two copies in one stack count as 2.
    /// </summary>
    private static int Count(Player player, string id) =>
        Scrolls(player.GetInventory(), id).Sum(i => i.m_stack);

    /// <summary>
    /// Returns the first matching stack after adding, which may be a stack that already existed. It
    /// returns null when the inventory holds none of that scroll afterwards, and callers treat that
    /// as having no room.
    /// </summary>
    private static ItemDrop.ItemData Give(Player player, string id, int amount)
    {
        player.GetInventory().AddItem(id, amount, 1, 0, 0L, string.Empty, false, false);
        return Scrolls(player.GetInventory(), id).FirstOrDefault();
    }

    // Alle Rollen vergessen und aus dem Inventar nehmen.
    private static void Reset(Player player)
    {
        foreach (var scroll in Biomes.Secrets.Scrolls)
        {
            SecretRecipes.Forget(player, scroll);
        }
        // Scrolls builds a new list, so removing items inside this loop does not change the
        // collection being enumerated.
        foreach (var item in Scrolls(player.GetInventory()))
        {
            player.GetInventory().RemoveItem(item);
        }
    }

    private static void Restore(Player player, HashSet<string> recipes,
        HashSet<string> materials, Dictionary<string, int> stations, List<string> worldKeys)
    {
        // Both overrides are cleared before the null check, so they are reset even without a
        // player.
        SecretRecipes.ChanceOverride = null;
        SecretRecipes.EnabledOverride = null;
        if (player == null)
        {
            return;
        }
        Reset(player);
        // Removes every purchase marker the player holds, so no scroll still counts as bought.
        foreach (var offer in Biomes.Secrets.Set.Offers.Where(o => !string.IsNullOrEmpty(o.BuyKey) &&
                     player.HaveUniqueKey(o.BuyKey)))
        {
            player.RemoveUniqueKey(offer.BuyKey);
        }
        // The known sets are cleared and refilled from the snapshot. This discards the stations
        // and materials CheckDiscovery added and the recipes learned by reading.
        player.m_knownRecipes.Clear();
        player.m_knownRecipes.UnionWith(recipes);
        player.m_knownMaterial.Clear();
        player.m_knownMaterial.UnionWith(materials);
        player.m_knownStations.Clear();
        foreach (var station in stations)
        {
            player.m_knownStations[station.Key] = station.Value;
        }
        if (ZoneSystem.instance == null)
        {
            return;
        }
        // Each Hildir key ends set exactly when it was set at the start, undoing CheckHildir's
        // changes.
        foreach (var key in HildirKeys)
        {
            if (worldKeys.Contains(key))
            {
                ZoneSystem.instance.SetGlobalKey(key);
            }
            else
            {
                ZoneSystem.instance.RemoveGlobalKey(key);
            }
        }
    }

    /// <summary>
    /// Checks each scroll definition against what is actually loaded. All problems for one scroll
    /// are collected and reported in a single line.
    /// </summary>
    private static void CheckData()
    {
        // Was die ObjectDB antwortet, nicht, was Jotunn sich ausgedacht hat.
        var recipesByItem = ObjectDB.instance.m_recipes
            .Where(r => r != null && r.m_item != null)
            .ToLookup(r => r.m_item.name);
        foreach (var scroll in Biomes.Secrets.Scrolls)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(scroll.Id);
            // A missing prefab or ItemDrop gives shared == null, which is reported, and the scroll
            // is skipped.
            var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            if (shared == null)
            {
                WorldTest.Fail($"{Prefix}: Rolle {scroll.Id} fehlt in der ObjectDB");
                continue;
            }
            var problems = new List<string>();
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.Misc)
                problems.Add($"Typ {shared.m_itemType} statt Misc");
            if (shared.m_value <= 0)
                problems.Add("kein Verkaufswert");
            if (string.IsNullOrEmpty(shared.m_subtitle))
                problems.Add("kein Untertitel");
            if (shared.m_icons.Length == 0)
                problems.Add("kein Icon");
            // Searches inactive children too. The scroll model must be a child named km_model.
            if (!prefab.GetComponentsInChildren<Transform>(true).Any(t => t.name == "km_model"))
                problems.Add("Modell 'scroll' fehlt (sieht aus wie die Vorlage)");
            if (ObjectDB.instance.GetItemPrefab(scroll.Product) == null)
                problems.Add($"Produkt {scroll.Product} fehlt");
            var name = Localization.instance.Localize(shared.m_name);
            // A localised name that begins with "[" is treated as an untranslated token.
            if (name.StartsWith("[", StringComparison.Ordinal))
                problems.Add("Name nicht übersetzt");
            if (scroll.Teaches.Length == 0)
                problems.Add("lehrt nichts");
            foreach (var item in scroll.Teaches)
            {
                // The lookup yields an empty sequence for an unknown item, so a missing recipe
                // shows up as count 0.
                var recipes = recipesByItem[item].ToList();
                // Requires exactly one recipe for the item, and that recipe must be enabled and
                // have a crafting station.
                if (recipes.Count != 1 || !recipes[0].m_enabled || recipes[0].m_craftingStation == null)
                {
                    problems.Add($"Rezept {item}: {recipes.Count} in der ObjectDB, aktiv oder Station fehlt");
                }
                else if (!SecretRecipes.TryGetKeys(recipes[0], out var keys) || !keys.Contains(scroll.UniqueKey))
                {
                    problems.Add($"Rezept {item} gilt nicht als geheim");
                }
            }
            if (problems.Count > 0)
            {
                WorldTest.Fail($"{Prefix}: Rolle {scroll.Id}: {string.Join("; ", problems)}");
                continue;
            }
            WorldTest.Ok($"{Prefix}: Rolle {scroll.Id} '{name}' ({Localization.instance.Localize(shared.m_subtitle)}, Wert {shared.m_value}) " +
                $"lehrt {string.Join(", ", scroll.Teaches)} · {SecretsCommand.Sources(scroll)}");
        }
    }

    // Jeder Boss gibt seine Rolle sicher, genau eine pro Spieler und unskaliert.
    private static void CheckBosses()
    {
        // Falls back to 0 players when there is no ZNet. The rolled count is then not compared.
        var players = ZNet.instance ? ZNet.instance.GetNrOfPlayers() : 0;
        foreach (var def in Biomes.Secrets.Set.Drops)
        {
            var prefab = ZNetScene.instance.GetPrefab(def.Creature);
            var drop = prefab ? prefab.GetComponent<CharacterDrop>() : null;
            // Matches drop entries by prefab name; exactly one entry for the scroll is required.
            var entries = drop ? drop.m_drops.Where(d => d.m_prefab && d.m_prefab.name == def.Item).ToList() : new List<CharacterDrop.Drop>();
            if (entries.Count != 1)
            {
                WorldTest.Fail($"{Prefix}: {def.Creature} hat {entries.Count} Einträge für {def.Item} (soll 1)");
                continue;
            }
            var entry = entries[0];
            var character = prefab.GetComponent<Character>();
            // Ein echter Wurf; er muss die Spielerzahl der Welt ergeben.
            var count = drop.GenerateDropList().Where(p => p.Key && p.Key.name == def.Item).Sum(p => p.Value);
            // With 3 players in the world, a one-per-player entry must roll exactly 3. The entry
            // must also be unscaled, have no level multiplier, and have a chance of at least 1.
            if (character && character.IsBoss() && entry.m_onePerPlayer && entry.m_dontScale &&
                !entry.m_levelMultiplier && entry.m_chance >= 1f && (players <= 0 || count == players))
            {
                WorldTest.Ok($"{Prefix}: Boss {def.Creature} gibt {def.Item} sicher, eine pro Spieler (gewürfelt {count} bei {players} Spielern)");
            }
            else
            {
                WorldTest.Fail($"{Prefix}: Boss {def.Creature} / {def.Item}: Boss {character && character.IsBoss()}, pro Spieler {entry.m_onePerPlayer}, " +
                    $"unskaliert {entry.m_dontScale}, Chance {entry.m_chance}, gewürfelt {count} bei {players} Spielern");
            }
        }
    }

    // Fünftausend Würfe je Truhe gegen die Wahrscheinlichkeit plus fünf Standardfehler, danach
    // sechstausend sichere Treffer gegen die Anteile der Töpfe: ein falsch gestellter Topf besteht
    // den ersten Test alleine, der zweite nicht.
    private static void CheckRolls()
    {
        // Rolls tests the hit rate; PoolRolls tests the pool shares with every roll forced to hit.
        const int Rolls = 5000;
        const int PoolRolls = 6000;
        var results = new List<string>();
        var problems = new List<string>();
        try
        {
            foreach (var def in Biomes.Secrets.ChestLoot)
            {
                var prefab = ZNetScene.instance.GetPrefab(def.Chest);
                // ReferenceEquals requires ChestRule to return this very definition object, not
                // just an equal one.
                if (!prefab || !prefab.GetComponentInChildren<Container>(true) || !ReferenceEquals(SecretRecipes.ChestRule(def.Chest), def))
                {
                    problems.Add($"{def.Chest}: Truhe fehlt oder Regel nicht eingetragen");
                    continue;
                }
                // The real chance applies for the hit-rate pass.
                SecretRecipes.ChanceOverride = null;
                var pools = new HashSet<string>(def.Pool.Select(p => p.Item));
                // Weltwürfel: echt, aber nur als Trefferquote.
                var hits = 0;
                var foreign = 0;
                for (var i = 0; i < Rolls; i++)
                {
                    if (SecretRecipes.Roll(def) is { } item)
                    {
                        hits++;
                        // A hit that is not in this chest's pool counts as foreign.
                        foreign += pools.Contains(item) ? 0 : 1;
                    }
                }
                var rate = hits / (float)Rolls;
                // For Chance 0.1: 5·sqrt(0.1·0.9/5000) ≈ 0.0212, so a rate between 7.88 % and
                // 12.12 % passes. For Chance 0.01 the term is ≈ 0.007, and the 0.015 floor applies
                // instead.
                var tolerance = Mathf.Max(0.015f, 5f * Mathf.Sqrt(def.Chance * (1f - def.Chance) / Rolls));
                // Sicher Treffer: jetzt wählt er nur noch aus den Töpfen aus.
                SecretRecipes.ChanceOverride = 1f;
                // ToDictionary throws on a duplicate pool item, and Step reports that as FAIL.
                // Items outside the pool are not counted here.
                var counts = def.Pool.ToDictionary(p => p.Item, _ => 0);
                for (var i = 0; i < PoolRolls; i++)
                {
                    if (SecretRecipes.Roll(def) is { } item && counts.ContainsKey(item))
                    {
                        counts[item]++;
                    }
                }
                var total = def.Pool.Sum(p => p.Weight);
                // A share may stray by 20 % of its expected value. With weights 3 and 1 the rare
                // item expects 25 % ± 5 %, so 1200 to 1800 hits out of 6000.
                var skewed = def.Pool.Where(p => Mathf.Abs(counts[p.Item] / (float)PoolRolls - p.Weight / (float)total) >
                    0.2f * p.Weight / total).Select(p => $"{p.Item} {counts[p.Item] / (float)PoolRolls:P0} statt {p.Weight / (float)total:P0}").ToList();
                var chest = def.Chest.Replace("TreasureChest_", string.Empty);
                // The sum check catches rolls that missed despite the forced chance, or that
                // landed outside the pool.
                if (foreign > 0 || Mathf.Abs(rate - def.Chance) > tolerance || skewed.Count > 0 || counts.Values.Sum() != PoolRolls)
                {
                    problems.Add($"{chest}: {rate:P1} statt {def.Chance:P1}, {foreign} fremde Rollen, {string.Join(", ", skewed)}");
                }
                // Each chest's rate is listed in results even when it also failed.
                results.Add($"{chest} {rate * 100f:0.0} % (soll {def.Chance * 100f:0.#} %)");
            }
        }
        finally
        {
            // Clears the forced chance even if a roll throws.
            SecretRecipes.ChanceOverride = null;
        }
        if (problems.Count > 0)
        {
            WorldTest.Fail($"{Prefix}: Truhen-Würfel: {string.Join(" | ", problems)}");
            return;
        }
        WorldTest.Ok($"{Prefix}: {results.Count} Truhen-Regeln, je {Rolls} Würfe: {string.Join(", ", results)}; Anteile in den Töpfen passen");
    }

    // Verstecken und Entdecken, mit einem normalen Rezept als Gegenprobe.
    private static void CheckDiscovery(Player player)
    {
        var recipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null).ToList();
        var entry = recipes.FirstOrDefault(r => r.m_item.name == SecretItem);
        var control = recipes.FirstOrDefault(r => r.m_item.name == ControlItem);
        // The counter-check recipe must exist and must not be secret; otherwise the comparison
        // means nothing.
        if (entry == null || control == null || SecretRecipes.TryGetKeys(control, out _))
        {
            WorldTest.Fail($"{Prefix}: Rezept KM_MeadBasePoetry oder Gegenprobe KM_SkaldsMeadBase fehlt (oder die Gegenprobe ist selbst geheim)");
            return;
        }
        var entryName = entry.m_item.m_itemData.m_shared.m_name;
        var controlName = control.m_item.m_itemData.m_shared.m_name;
        // Grants station level 10 and all materials for both recipes, so only the secret rule can
        // keep the first one hidden.
        foreach (var recipe in new[] { entry, control })
        {
            if (recipe.m_craftingStation != null)
            {
                player.m_knownStations[recipe.m_craftingStation.m_name] = 10;
            }
            foreach (var requirement in recipe.m_resources.Where(r => r.m_resItem != null))
            {
                player.m_knownMaterial.Add(requirement.m_resItem.m_itemData.m_shared.m_name);
            }
        }
        // Both names are removed so UpdateKnownRecipesList has to discover them again.
        player.m_knownRecipes.Remove(entryName);
        player.m_knownRecipes.Remove(controlName);
        // MayDiscover returns a nullable bool: false is expected for the secret recipe and null
        // for the ordinary one.
        var blocked = SecretRecipes.MayDiscover(player, entry);
        var free = SecretRecipes.MayDiscover(player, control);
        // The game's own requirement check, called this way, must also reject the secret recipe.
        var vanilla = player.HaveRequirements(entry, true, 0, 1);
        player.UpdateKnownRecipesList();
        var hidden = !player.IsRecipeKnown(entryName);
        var discovered = player.IsRecipeKnown(controlName);
        var menu = new List<Recipe>();
        // The secret recipe must not appear among the available recipes either.
        player.GetAvailableRecipes(ref menu);
        var listed = menu.Contains(entry);
        if (blocked == false && free == null && !vanilla && hidden && discovered && !listed)
        {
            WorldTest.Ok($"{Prefix}: KM_MeadBasePoetry bleibt trotz bekannter Station und Zutaten verborgen, KM_SkaldsMeadBase wird normal entdeckt");
        }
        else
        {
            WorldTest.Fail($"{Prefix}: Verstecken: Sperre {blocked}/{free}, Vanilla-Prüfung {vanilla}, {SecretItem} verborgen {hidden}, " +
                $"im Menü {listed}, {ControlItem} entdeckt {discovered}");
        }
        // Der Schalter gilt sofort, ohne Neustart.
        SecretRecipes.EnabledOverride = false;
        try
        {
            player.UpdateKnownRecipesList();
        }
        finally
        {
            SecretRecipes.EnabledOverride = null;
        }
        var found = player.IsRecipeKnown(entryName);
        // The recipe found with the switch off is forgotten again at once.
        player.m_knownRecipes.Remove(entryName);
        // Enabled must read true after clearing the override, so this check fails in a world where
        // the setting itself is off.
        if (found && SecretRecipes.Enabled)
        {
            WorldTest.Ok($"{Prefix}: mit GeheimeRezepte = false wird KM_MeadBasePoetry normal entdeckt");
        }
        else
        {
            WorldTest.Fail($"{Prefix}: Schalter aus: {SecretItem} entdeckt {found}, Schalter danach wieder an {SecretRecipes.Enabled}");
        }
    }

    // Was beim Benutzen geschieht: lernen, Schlüssel, genau eine Rolle, Tooltip, Sperre, und dass ein
    // vergessenes Rezept beim nächsten Einräumen wirklich wieder da ist.
    private static void CheckReading(Player player)
    {
        var inventory = player.GetInventory();
        // A null result would throw on .Id below, and Step reports that.
        var poetry = SecretRecipes.FindScroll("Poetry");
        var fugu = SecretRecipes.FindScroll("Fugu");
        // The known-recipe name checked with IsRecipeKnown to see whether SecretItem has been
        // learned.
        var marker = SecretRecipes.RecipeToken(SecretItem);

        // Two copies, so that reading one must leave exactly one behind.
        var copy = Give(player, poetry.Id, 2);
        if (copy == null)
        {
            WorldTest.Fail($"{Prefix}: kein Platz im Inventar für {poetry.Id}");
            return;
        }
        // The tooltip and sellability are taken before reading, for comparison after it.
        var unknown = ItemDrop.ItemData.GetTooltip(copy, 1, false, 0f, -1, false);
        var unreadSellable = Sellable(inventory, copy);
        player.UseItem(inventory, copy, true);
        var known = player.IsRecipeKnown(marker) && SecretRecipes.Knows(player, poetry);
        var key = player.HaveUniqueKey(poetry.UniqueKey);
        var left = Count(player, poetry.Id);
        // Fetched again because the first read may have changed or emptied the original stack.
        copy = Scrolls(inventory, poetry.Id).FirstOrDefault();
        var knownTip = copy != null ? ItemDrop.ItemData.GetTooltip(copy, 1, false, 0f, -1, false) : string.Empty;
        var sellable = copy != null && Sellable(inventory, copy);
        // Reading an already known scroll must not consume it, so after must still be 1.
        if (copy != null)
        {
            player.UseItem(inventory, copy, true);
        }
        var after = Count(player, poetry.Id);
        var readOnce = known && key && left == 1 && after == 1;
        var plain = FindRecipe(SecretItem);
        // After reading, the plain recipe must be explicitly allowed to be discovered.
        if (readOnce && SecretRecipes.MayDiscover(player, plain) == true)
        {
            WorldTest.Ok($"{Prefix}: Rolle gelesen → {SecretItem} bekannt, Rolle verbraucht; die zweite Rolle bleibt im Inventar");
        }
        else
        {
            WorldTest.Fail($"{Prefix}: Lesen: bekannt {known}, Schlüssel {key}, Rollen danach {left} (soll 1), nach zweitem Lesen {after} (soll 1)");
        }
        // The tooltip is checked for its unresolved $-tokens, not for translated text.
        if (unknown.Contains("$km_scroll_unknown") && knownTip.Contains("$km_scroll_known") && knownTip.Contains("$km_scroll_legendary"))
        {
            WorldTest.Ok($"{Prefix}: Tooltip zeigt vor dem Lesen 'noch unbekannt', danach 'schon bekannt'");
        }
        else
        {
            WorldTest.Fail($"{Prefix}: Tooltip: vorher '{Tail(unknown)}', nachher '{Tail(knownTip)}'");
        }
        if (!unreadSellable && sellable)
        {
            WorldTest.Ok($"{Prefix}: ungelesene Rolle ist vor dem Verkaufen-Knopf geschützt, die bekannte ist verkäuflich");
        }
        else
        {
            WorldTest.Fail($"{Prefix}: Verkaufen: ungelesene Rolle verkäuflich {unreadSellable}, bekannte verkäuflich {sellable}");
        }
        // Forgetting the recipe by hand must be undone by the next update, because the scroll key
        // is still held.
        player.m_knownRecipes.Remove(marker);
        player.UpdateKnownRecipesList();
        if (player.IsRecipeKnown(marker))
        {
            WorldTest.Ok($"{Prefix}: gelesene Rezepte kommen nach dem Vergessen von selbst zurück");
        }
        else
        {
            WorldTest.Fail($"{Prefix}: gelesenes Rezept KM_MeadBasePoetry kommt nach dem Vergessen nicht zurück");
        }

        // Schnellleiste: ohne Inventar benutzt, wie über die Taste.
        copy = Give(player, fugu.Id, 1);
        if (copy == null)
        {
            WorldTest.Fail($"{Prefix}: kein Platz im Inventar für {fugu.Id}");
            return;
        }
        // No hovered object and a null inventory imitate using the item from the hotbar key.
        player.m_hovering = null;
        player.UseItem(null, copy, false);
        var fuguKnown = SecretRecipes.Knows(player, fugu);
        var fuguLeft = Count(player, fugu.Id);
        // A single unread copy must be learned and consumed, leaving 0.
        if (fuguKnown && fuguLeft == 0)
        {
            WorldTest.Ok($"{Prefix}: Rolle per Schnellleisten-Taste gelesen → {string.Join(", ", fugu.Teaches)} bekannt, Rolle verbraucht");
        }
        else
        {
            WorldTest.Fail($"{Prefix}: Schnellleiste: {fugu.Id} gelernt {fuguKnown}, Rollen übrig {fuguLeft}");
        }
    }

    /// <summary>
    /// Sellable means the item is in the list GetValuableItems fills, matched by reference.
    /// </summary>
    private static bool Sellable(Inventory inventory, ItemDrop.ItemData item)
    {
        var list = new List<ItemDrop.ItemData>();
        inventory.GetValuableItems(list);
        return list.Contains(item);
    }

    /// <summary>
    /// Returns the first recipe for the item, or null when there is none.
    /// </summary>
    private static Recipe FindRecipe(string item) =>
        ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == item);

    /// <summary>
    /// Keeps at most the last 90 characters, marked with "…", with line breaks turned into spaces.
    /// A 200-character tooltip becomes "…" plus its final 90 characters.
    /// </summary>
    private static string Tail(string text) =>
        text.Length <= 90 ? text.Replace("\n", " ") : "…" + text.Substring(text.Length - 90).Replace("\n", " ");

    private static IEnumerator CheckChests(Player player)
    {
        var ahead = player.transform.forward;
        // Flattened so that looking up or down does not lift or sink the spot; the chests go 12 m
        // behind the player.
        ahead.y = 0f;
        ahead.Normalize();
        var spot = player.transform.position - ahead * 12f;
        GameObject crypt = null;
        GameObject starter = null;
        try
        {
            // The forced chance is active only while the chests are placed, so any roll made at
            // spawn always hits.
            SecretRecipes.ChanceOverride = 1f;
            crypt = WorldTest.Place("TreasureChest_forestcrypt", spot, Quaternion.identity);
            // The meadows chest goes 3 m to the side; Cross(up, ahead) is horizontal and
            // perpendicular to the facing direction.
            starter = WorldTest.Place("TreasureChest_meadows", spot + Vector3.Cross(Vector3.up, ahead) * 3f, Quaternion.identity);
            SecretRecipes.ChanceOverride = null;
            // One frame passes before the inventories are read.
            yield return null;
            if (crypt == null || starter == null)
            {
                // The finally below still destroys whichever chest was placed.
                yield break;
            }
            var cryptInventory = crypt.GetComponent<Container>().GetInventory();
            var rolled = Scrolls(cryptInventory);
            var rule = SecretRecipes.ChestRule("TreasureChest_forestcrypt");
            var pool = rule?.Pool.Select(p => p.Item).ToList() ?? new List<string>();
            var rolledIds = rolled.Select(i => SecretRecipes.TryGetScroll(i, out var scroll) ? scroll.Id : "?").ToList();
            var starterInventory = starter.GetComponent<Container>().GetInventory();
            var starterRolls = Scrolls(starterInventory).Count;
            // Passes only with one scroll stack of size 1 from the crypt pool, other loot beside
            // it, and no scroll in the meadows chest.
            if (rolled.Count == 1 && rolled[0].m_stack == 1 && pool.Contains(rolledIds[0]) &&
                cryptInventory.NrOfItems() > 1 && starterRolls == 0)
            {
                WorldTest.Ok($"{Prefix}: Grabkammer-Truhe enthält neben {cryptInventory.NrOfItems() - 1} Vanilla-Funden genau eine Rolle ({rolledIds[0]}), die Startertruhe keine");
            }
            else
            {
                WorldTest.Fail($"{Prefix}: Truhe: {rolled.Count} Rollen ({string.Join(", ", rolledIds)}) bei {cryptInventory.NrOfItems()} Items, Startertruhe {starterRolls} Rollen");
            }
        }
        finally
        {
            // Both chests are destroyed even when the check threw.
            SecretRecipes.ChanceOverride = null;
            foreach (var chest in new[] { crypt, starter })
            {
                if (chest && ZNetScene.instance)
                {
                    ZNetScene.instance.Destroy(chest);
                }
            }
        }
    }

    /// <summary>
    /// Lists the trader's scroll offers as "name price", sorted by ordinal name, so CheckHildir can
    /// compare exact strings.
    /// </summary>
    private static string Offers(Trader trader) =>
        string.Join(", ", trader.GetAvailableItems()
            .Where(t => t.m_prefab && SecretRecipes.TryGetScroll(t.m_prefab.m_itemData, out _))
            .OrderBy(t => t.m_prefab.name, StringComparer.Ordinal)
            .Select(t => $"{t.m_prefab.name} {t.m_price}"));

    // Hildir: ohne Schlüssel keine Rolle, mit Hildir1 nur Skadi, nach dem Kauf keine mehr, mit
    // Hildir1–3 alle drei.
    private static IEnumerator CheckHildir(Player player)
    {
        // Removes all Hildir keys and purchase markers, so the first offer list reflects a truly
        // locked state.
        var zones = ZoneSystem.instance;
        foreach (var key in HildirKeys)
        {
            zones.RemoveGlobalKey(key);
        }
        foreach (var offer in Biomes.Secrets.Set.Offers.Where(o => !string.IsNullOrEmpty(o.BuyKey) &&
                     player.HaveUniqueKey(o.BuyKey)))
        {
            player.RemoveUniqueKey(offer.BuyKey);
        }
        yield return new WaitForSeconds(0.5f);

        // Eine echte Hildir, dreißig Meter neben dem Spieler.
        var go = WorldTest.Place("Hildir", player.transform.position - player.transform.right * 30f, Quaternion.identity);
        if (go == null)
        {
            yield break;
        }
        try
        {
            yield return null;
            var hildir = go.GetComponent<Trader>();
            var locked = Offers(hildir);
            zones.SetGlobalKey("Hildir1");
            yield return new WaitForSeconds(0.5f);
            var first = Offers(hildir);
            // Marking Skadi as bought must remove it from the offers, leaving nothing while only
            // Hildir1 is set.
            player.AddUniqueKey("km_bought_scroll_skadi");
            var bought = Offers(hildir);
            player.RemoveUniqueKey("km_bought_scroll_skadi");
            zones.SetGlobalKey("Hildir2");
            zones.SetGlobalKey("Hildir3");
            yield return new WaitForSeconds(0.5f);
            var all = Offers(hildir);
            var story = hildir.m_randomTalk.Contains("$km_scroll_talk_hildir");
            // The expected lists are exact strings, with sorted names and prices.
            if (locked.Length == 0 && first == "KM_Scroll_Skadi 450" && bought.Length == 0 &&
                all == "KM_Scroll_Loki 650, KM_Scroll_Skadi 450, KM_Scroll_Sleipnir 850" && story)
            {
                WorldTest.Ok($"{Prefix}: Hildir verkauft ohne Schlüssel keine Rolle, mit Hildir1 nur Skadi (450), nach dem Kauf keine mehr, mit Hildir1–3 alle drei; ihr Hinweis-Satz ist da");
            }
            else
            {
                WorldTest.Fail($"{Prefix}: Hildir: ohne Schlüssel '{locked}', mit Hildir1 '{first}', nach Kauf '{bought}', mit allen '{all}', Hinweis-Satz {story}");
            }
        }
        finally
        {
            // Hildir is destroyed even if the check threw.
            if (go && ZNetScene.instance)
            {
                ZNetScene.instance.Destroy(go);
            }
        }
    }
}
