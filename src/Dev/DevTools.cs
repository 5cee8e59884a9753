/*
 * Writes a set of diagnostic files about the loaded game and the mod's own content into
 * BepInEx/Elvatec_Dump, once per session, from the main menu. Init binds two config switches. If
 * dumping is off, it sets MenuDone at once. Otherwise it hooks Jotunn's OnItemsRegisteredFejd
 * event, which starts the Run coroutine a single time. Run waits two seconds, creates the output
 * folders and then calls each writer through Step, so that a failing writer is logged and the
 * later ones still run. The writers read ObjectDB, PrefabManager, PieceManager, ItemManager and
 * the ContentLoader lists. The icon writers share WriteSheets and ReadSprite, which copy sprites
 * into PNG sheets. When every step has run, MenuDone becomes true and the game may quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    /// <summary>
    /// Entwicklungswerkzeuge. Nur für Entwickler gedacht, für Spielende ist alles hier aus.
    ///
    /// Ist "DumpBeimStart" gesetzt, wird 2 Sekunden nach dem Aufbau der ObjectDB im Hauptmenü ein Dump nach
    /// BepInEx/Elvatec_Dump geschrieben, danach optional das Spiel beendet:
    ///   selfcheck.txt     unsere Inhalte gegen das geladene Spiel: Verweise, Items, Rezepte, Pflanzen, Setzlinge, Bäume,
    ///                     Buffs, Festmahle
    ///   foods.csv         alle Items mit Essenswerten (Vanilla + Mod)
    ///   recipes.csv       Essens-, Kessel-, Festmahl- und Met-Rezepte
    ///   stations.txt      Bauteile von Hammer, Kultivator und Festmahltafel mit Stationen und Umwandlungen
    ///   probes.txt        je Vorlage: ItemDrop-Werte, Pickable, DropTables, EffectLists, Händler, Drops,
    ///                     Hierarchie mit Materialien und Shader-Eigenschaften
    ///   icons/            Icon-Blätter mit Beschriftung je Seite (mod_items, mod_tools, mod_world, survey_items,
    ///                     survey_world, mod_zoom)
    ///   assetnames.txt    alle Prefab-Namen aus der Asset-Zuordnung
    ///   Inhalte.md        Inhaltsbericht
    ///   effects.txt       Status-Effekte der Items mit ihren von den Standardwerten abweichenden Feldern
    ///   mod_icon.png      unser Icon: Mütze, Met, Brot und Wildapfel nebeneinander
    /// </summary>
    internal static class DevTools
    {
        /// <summary>
        /// Bound in Init and read only there; when false, no event handler is registered and no
        /// dump runs in this session.
        /// </summary>
        private static ConfigEntry<bool> dumpOnStart;
        /// <summary>
        /// Read only at the end of Run, after every step, so a quit never cuts a dump short.
        /// </summary>
        private static ConfigEntry<bool> quitAfterDump;
        /// <summary>
        /// Set the first time the items-registered event fires. The handler stays subscribed, so
        /// later raises of the event find this true and start no second coroutine.
        /// </summary>
        private static bool started;

        /// <summary>Gesetzt, sobald der Dump fertig ist; ohne Dump sofort beim Start.</summary>
        public static bool MenuDone { get; private set; }

        /// <summary>Vanilla-Vorlagen, deren Aufbau in probes.txt geschrieben wird.</summary>
        private static IEnumerable<string> Probes => SurveyItems.Concat(SurveyWorld).Concat(new[] { "Beech1", "bed", "fire_pit" });
        /// <summary>
        /// Ids of every prefab the mod adds to the world: plants, grown crops, trees, crop and tree
        /// saplings, seed-pouch saplings (only for plants with a PouchCost above zero), feasts, a
        /// fixed list of pieces and the ids from OrchardBuild, GlassAndFire, Dyed and
        /// OrchardShapes. Duplicates are not removed, so an id that comes from two sources is
        /// probed and drawn twice. WriteProbes and the mod_world sheet enumerate this list again
        /// each time they use it.
        /// </summary>
        private static IEnumerable<string> ModPrefabs => ContentLoader.Plants.Select(p => p.Id)
            .Concat(ContentLoader.Crops.Select(c => c.GrownId)).Concat(ContentLoader.Trees.Select(t => t.Id))
            .Concat(ContentLoader.Crops.Select(c => c.Id)).Concat(ContentLoader.Trees.Select(t => t.SaplingId))
            .Concat(ContentLoader.Plants.Where(p => p.PouchCost > 0).Select(ContentLoader.PouchSaplingId))
            .Concat(ContentLoader.Feasts.Select(f => f.Id))
            .Concat(new[] { "KM_piece_ClayOven", "KM_piece_Quern", "KM_piece_HunterCauldron", "KM_piece_HarvestCauldron",
                            "KM_SeedPouch", "KM_ChefHat", "KM_piece_Smokehouse", "KM_piece_DryingRack" })
            .Concat(OrchardBuild.AllIds).Concat(GlassAndFire.Ids).Concat(Dyed.Ids).Concat(OrchardShapes.Ids);

        /// <summary>
        /// Must be called with the plugin whose Config and StartCoroutine are used. The event
        /// handler only reacts to raises that happen after this registration.
        /// </summary>
        public static void Init(BaseUnityPlugin plugin)
        {
            // Section and key names form the entries in the plugin's config file. Renaming them
            // makes existing settings no longer apply.
            dumpOnStart = plugin.Config.Bind("Entwicklung", "DumpBeimStart", false,
                "Schreibt im Hauptmenü Vanilla-Essensdaten, Rezepte, Prefab-Aufbau und Icons nach BepInEx/Elvatec_Dump.");
            quitAfterDump = plugin.Config.Bind("Entwicklung", "DanachBeenden", false,
                "Beendet das Spiel nach dem Dump (für automatische Starttests).");
            // With dumping off, MenuDone is set here, so anything waiting on it goes on without
            // delay.
            if (!dumpOnStart.Value)
            {
                MenuDone = true;
                return;
            }
            // The lambda captures the plugin, so the coroutine runs on that MonoBehaviour and
            // stops if the plugin object is disabled or destroyed.
            Jotunn.Managers.ItemManager.OnItemsRegisteredFejd += () =>
            {
                if (!started) { started = true; plugin.StartCoroutine(Run()); }
            };
        }

        /// <summary>
        /// Coroutine that runs the whole dump on the main thread. Apart from the initial wait, all
        /// steps run within a single frame.
        /// </summary>
        private static IEnumerator Run()
        {
            // WaitForSeconds counts scaled game time, so the two seconds begin when the event
            // fires and stretch if the time scale is lowered.
            yield return new WaitForSeconds(2f);
            string dir = Path.Combine(Paths.BepInExRootPath, "Elvatec_Dump");
            // Creates the dump folder and its icons subfolder in one call. It does nothing if they
            // exist, and the writers then overwrite files of the same name.
            Directory.CreateDirectory(Path.Combine(dir, "icons"));
            // Steps share no state except the folder path, so their order only sets the order of
            // files and log lines. Each one that fails is logged under the name passed here.
            Step("selfcheck", () => WriteSelfCheck(dir));
            Step("foods", () => WriteFoods(dir));
            Step("recipes", () => WriteRecipes(dir));
            Step("stations", () => WriteStations(dir));
            Step("probes", () => WriteProbes(dir));
            Step("icons", () => WriteIcons(Path.Combine(dir, "icons")));
            Step("assetnames", () => WriteAssetNames(dir));
            Step("content", () => ContentReport.Write(Path.Combine(dir, "Inhalte.md")));
            Step("effects", () => WriteStatusEffects(dir));
            Step("modicon", () => WriteModIcon(dir));
            Jotunn.Logger.LogInfo("Dump fertig: " + dir);
            MenuDone = true;
            // Quits only when the config asks for it and no WorldTest is active, so a running
            // world test keeps the game open after the dump.
            if (quitAfterDump.Value && !WorldTest.Active)
            {
                Application.Quit();
            }
        }



        /// <summary>
        /// Catches any exception from the action and logs it with the step name without rethrowing.
        /// A failed step can leave its file missing, or the previous run's file in place.
        /// </summary>
        private static void Step(string name, Action action)
        {
            try { action(); } catch (Exception e) { Jotunn.Logger.LogError($"Dump-Schritt '{name}' fehlgeschlagen: {e}"); }
        }

        /// <summary>
        /// L turns a localization token into text in the selected language, which is why
        /// selfcheck.txt ends with the language. N uses Unity's object truth test, so null and
        /// destroyed objects both print "-". F prints at most two decimals with a point whatever
        /// the system culture: 2.5f gives "2.5" and 10f gives "10".
        /// </summary>
        private static string L(string token) => Localization.instance.Localize(token);
        private static string N(UnityEngine.Object obj) => obj ? obj.name : "-";
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns null both when the prefab is missing and when it has no ItemDrop. Callers use
        /// that null as "not an item".
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(GameObject prefab)
        {
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return item ? item.m_itemData.m_shared : null;
        }

        /// <summary>
        /// Each requirement is printed as "name xAmount" and joined with commas; a requirement
        /// without an item prints "-".
        /// </summary>
        private static string Ingredients(Recipe recipe) =>
            string.Join(", ", recipe.m_resources.Select(r => $"{N(r.m_resItem)} x{r.m_amount}"));

        /// <summary>Prüft, was wir selbst eintragen, gegen das geladene Spiel: Verweise auf Prefabs, doppelte Ids und Namen,
        /// Items und Rezepte, Pflanzen, Setzlinge, Bäume, Buffs und Festmahle.</summary>
        private static void WriteSelfCheck(string dir)
        {
            var text = new StringBuilder();
            // Collects (owner id, referenced prefab name) pairs: item ingredients and their cook,
            // ferment and mill sources, feast ingredients, plant yields, creature drops and mine
            // drops. Pairs with a null name, such as an item with no CookFrom, are dropped before
            // counting.
            var refs = ContentLoader.Items.SelectMany(d => d.Ingredients.Select(i => (d.Id, i.Item1))
                    .Concat(new[] { (d.Id, d.CookFrom), (d.Id, d.FermentFrom), (d.Id, d.MillFrom) }))
                .Concat(ContentLoader.Feasts.SelectMany(f => f.Ingredients.Select(i => (f.Id, i.Item1))))
                .Concat(ContentLoader.Plants.Select(p => (p.Id, p.Item)))
                .Concat(ContentLoader.Drops.Select(d => (d.Creature, d.Item)))
                .Concat(ContentLoader.MineDrops.Select(d => (d.Source, d.Item)))
                .Where(r => r.Item2 != null).ToList();
            // A reference counts as missing when PrefabManager returns no live prefab for the
            // name.
            var fehlend = refs.Where(r => !PrefabManager.Instance.GetPrefab(r.Item2)).ToList();
            foreach (var (owner, name) in fehlend)
            {
                text.AppendLine($"FEHLER Verweis {owner} → '{name}': kein solches Prefab");
            }
            // Resolved count is the total minus the missing ones: 40 references with 2 missing
            // print "38 von 40".
            text.AppendLine($"OK     {refs.Count - fehlend.Count} von {refs.Count} Verweisen aufgelöst");
            // A repeated Id is reported as an error, while a repeated English name only as a
            // warning listing all Ids that share it.
            foreach (var dup in ContentLoader.Items.GroupBy(d => d.Id).Where(g => g.Count() > 1))
            {
                text.AppendLine($"FEHLER Id {dup.Key} doppelt");
            }
            foreach (var dup in ContentLoader.Items.GroupBy(d => d.NameEn).Where(g => g.Count() > 1))
            {
                text.AppendLine($"WARNUNG Name '{dup.Key}' doppelt: " + string.Join(", ", dup.Select(d => d.Id)));
            }
            foreach (var d in ContentLoader.Items)
            {
                // Items are looked up in ObjectDB, not in PrefabManager. An item known only to the
                // prefab registry is therefore reported as missing here, and no recipe check
                // follows for it.
                var shared = Shared(ObjectDB.instance.GetItemPrefab(d.Id));
                if (shared == null) { text.AppendLine($"FEHLER Item {d.Id} fehlt in ObjectDB"); continue; }
                // Only the first icon is named; an item with an empty icon array prints "-".
                string icon = shared.m_icons.Length > 0 ? N(shared.m_icons[0]) : "-";
                text.AppendLine($"OK     Item {d.Id}: '{L(shared.m_name)}' ({shared.m_name}), Typ {shared.m_itemType}, " +
                                $"HP {F(shared.m_food)}, Ausdauer {F(shared.m_foodStamina)}, Regen {F(shared.m_foodRegen)}, " +
                                $"Dauer {F(shared.m_foodBurnTime)} s, Icon {icon}");
                // Only items that name a Station are expected to have a recipe. The recipe comes
                // from the ItemManager's custom item, and the null-conditional chain makes a
                // missing item or recipe read as "no recipe".
                if (d.Station != null)
                {
                    Recipe recipe = ItemManager.Instance.GetItem(d.Id)?.Recipe?.Recipe;
                    if (!recipe || !recipe.m_craftingStation)
                    {
                        text.AppendLine($"FEHLER Rezept {d.Id} fehlt oder hat keine Station");
                    }
                    else
                    {
                        text.AppendLine($"OK     Rezept {d.Id}: {N(recipe.m_craftingStation)} Stufe {recipe.m_minStationLevel}, {Ingredients(recipe)}");
                    }
                }
            }
            foreach (var plant in ContentLoader.Plants)
            {
                var prefab = PrefabManager.Instance.GetPrefab(plant.Id);
                var pickable = prefab ? prefab.GetComponent<Pickable>() : null;
                // A plant passes only when the prefab exists, has a Pickable and that Pickable
                // names an item prefab. The later casts of GetComponent to bool print whether a
                // Destructible or StaticTarget is present.
                bool ok = prefab && pickable && pickable.m_itemPrefab;
                text.AppendLine(ok
                    ? $"OK     Pflanze {plant.Id}: gibt {N(pickable.m_itemPrefab)} x{pickable.m_amount}, " +
                      $"nachwachsen {F(pickable.m_respawnTimeMinutes)} min, ausblenden '{N(pickable.m_hideWhenPicked)}', " +
                      $"Extra-Drops {pickable.m_extraDrops.m_drops.Count}, " +
                      $"zerstörbar {(bool)prefab.GetComponent<Destructible>()}, Monsterziel {(bool)prefab.GetComponent<StaticTarget>()}"
                    : $"FEHLER Pflanze {plant.Id} fehlt oder hat kein Item");
            }
            // Setzlinge: ein Bauteil mit Plant-Komponente, das zu einer erntbaren Pflanze wächst.
            foreach (var crop in ContentLoader.Crops.Select(c => c.Id)
                         .Concat(ContentLoader.Trees.Select(t => t.SaplingId))
                         .Concat(ContentLoader.Plants.Where(p => p.PouchCost > 0).Select(ContentLoader.PouchSaplingId)))
            {
                var piece = PieceManager.Instance.GetPiece(crop);
                var plant = piece?.PiecePrefab ? piece.PiecePrefab.GetComponent<Plant>() : null;
                // Only the first grown prefab is checked, and it must carry a Pickable for the
                // sapling to pass.
                var grown = plant && plant.m_grownPrefabs.Length > 0 ? plant.m_grownPrefabs[0] : null;
                var pickable = grown ? grown.GetComponent<Pickable>() : null;
                bool ok = plant && pickable;
                // The cost is built only when the check passed, which also guarantees that piece
                // is not null here.
                string cost = ok ? string.Join(", ", piece.Piece.m_resources.Select(r => $"{N(r.m_resItem)} x{r.m_amount}")) : null;
                text.AppendLine(ok
                    ? $"OK     Setzling {crop} in {piece.PieceTable}: kostet {cost}, wächst zu {N(grown)} " +
                      $"(gibt {N(pickable.m_itemPrefab)} x{pickable.m_amount}), Biome {plant.m_biome}, " +
                      $"Wachstum {F(plant.m_growTime)} s, Name '{L(plant.m_name)}'"
                    : $"FEHLER Setzling {crop} fehlt, hat keine Plant-Komponente oder keine erntbare Pflanze");
            }
            foreach (var tree in ContentLoader.Trees)
            {
                var prefab = PrefabManager.Instance.GetPrefab(tree.Id);
                var pickable = prefab ? prefab.GetComponent<Pickable>() : null;
                // Hung maps a tree id to its hanging fruit. A tree passes only with a Pickable
                // that names an item and at least one entry, so zero visible fruit is an error.
                int hung = ContentLoader.Hung.TryGetValue(tree.Id, out var hf) ? hf.Count : 0;
                text.AppendLine(pickable && pickable.m_itemPrefab && hung > 0
                    ? $"OK     Baum {tree.Id}: '{L(pickable.m_overrideName)}', {hung} Früchte sichtbar, gibt {N(pickable.m_itemPrefab)} x{pickable.m_amount}, " +
                      $"Hover-Konflikt {(bool)prefab.GetComponent<HoverText>()}"
                    : $"FEHLER Baum {tree.Id} fehlt oder hat keine Früchte");
            }
            // Only items that declare a Buff are checked, by reading the consume status effect
            // from the item in ObjectDB.
            foreach (var d in ContentLoader.Items.Where(d => d.Buff != null))
            {
                var effect = Shared(ObjectDB.instance.GetItemPrefab(d.Id))?.m_consumeStatusEffect;
                text.AppendLine(effect
                    ? $"OK     Buff {d.Buff} an {d.Id}: '{L(effect.m_name)}', {F(effect.m_ttl)} s, Icon {(effect.m_icon ? "ja" : "NEIN")}"
                    : $"FEHLER Buff {d.Buff} an {d.Id} fehlt");
            }
            foreach (var feast in ContentLoader.Feasts)
            {
                // A feast passes when its piece exists, an item named "<id>_Material" exists with
                // a recipe, and the piece prefab itself carries an ItemDrop whose food values are
                // printed.
                var piece = PieceManager.Instance.GetPiece(feast.Id);
                var material = ItemManager.Instance.GetItem(feast.Id + "_Material");
                var consume = piece?.PiecePrefab ? Shared(piece.PiecePrefab) : null;
                text.AppendLine(piece != null && material?.Recipe != null && consume != null
                    ? $"OK     Festmahl {feast.Id} in {piece.PieceTable}: HP {F(consume.m_food)}, " +
                      $"Ausdauer {F(consume.m_foodStamina)}, Buff {N(consume.m_consumeStatusEffect)}, Rezept aktiv {material.Recipe.Recipe.m_enabled}"
                    : $"FEHLER Festmahl {feast.Id} unvollständig");
            }
            // Names above are localized, so the selected language is recorded to make the file
            // readable against other runs.
            text.AppendLine($"Sprache: {Localization.instance.GetSelectedLanguage()}");
            File.WriteAllText(Path.Combine(dir, "selfcheck.txt"), text.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Semicolon-separated CSV of all ObjectDB items that give food. The header fixes the
        /// column order used in each row.
        /// </summary>
        private static void WriteFoods(string dir)
        {
            var sb = new StringBuilder("prefab;name;hp;ausdauer;eitr;regen;dauer_s;getraenk;buff;gewicht;stack\n");
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                var shared = Shared(prefab);
                // Skips non-items and items whose HP, stamina and eitr are all zero or below, so
                // an item with only a regen value is left out.
                if (shared == null || (shared.m_food <= 0 && shared.m_foodStamina <= 0 && shared.m_foodEitr <= 0))
                {
                    continue;
                }
                // Values follow the header order. The drink flag prints as True or False, and the
                // stack size as an integer.
                sb.AppendLine(string.Join(";", prefab.name, L(shared.m_name), F(shared.m_food), F(shared.m_foodStamina),
                    F(shared.m_foodEitr), F(shared.m_foodRegen), F(shared.m_foodBurnTime),
                    shared.m_isDrink, N(shared.m_consumeStatusEffect), F(shared.m_weight), shared.m_maxStackSize));
            }
            File.WriteAllText(Path.Combine(dir, "foods.csv"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// CSV of ObjectDB recipes restricted to food and brewing. Columns are result, localized
        /// name, amount, station, minimum level, enabled flag and ingredients.
        /// </summary>
        private static void WriteRecipes(string dir)
        {
            var sb = new StringBuilder("ergebnis;name;menge;station;stufe;aktiv;zutaten\n");
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Skips null recipes and recipes without a result item, which the later code would
                // dereference.
                if (!recipe || !recipe.m_item)
                {
                    continue;
                }
                var shared = recipe.m_item.m_itemData.m_shared;
                // Food means a Consumable type or any positive HP, stamina or eitr value.
                bool food = shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
                            shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0;
                string station = N(recipe.m_craftingStation);
                // A non-food recipe is still kept when the station name contains "auldron" or
                // "preptable", or the result name contains "Feast" or "Mead". All four are
                // case-sensitive substring tests.
                if (!food && !station.Contains("auldron") && !station.Contains("preptable")
                    && !recipe.m_item.name.Contains("Feast") && !recipe.m_item.name.Contains("Mead"))
                {
                    continue;
                }
                sb.AppendLine(string.Join(";", recipe.m_item.name, L(shared.m_name), recipe.m_amount,
                    station, recipe.m_minStationLevel, recipe.m_enabled, Ingredients(recipe)));
            }
            File.WriteAllText(Path.Combine(dir, "recipes.csv"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Lists the build pieces of three vanilla tools, by prefab name, with their stations,
        /// conversions and plant data.
        /// </summary>
        private static void WriteStations(string dir)
        {
            var sb = new StringBuilder();
            string[] vanilla = { "Hammer", "Cultivator", "Feaster" };
            foreach (string name in vanilla)
            {
                var shared = Shared(ObjectDB.instance.GetItemPrefab(name));
                // The piece table comes from the tool item's m_buildPieces. A missing item or
                // table writes a header saying so and moves on.
                PieceTable table = shared?.m_buildPieces;
                if (!table)
                {
                    sb.AppendLine($"## {name}: keine Bauteil-Liste gefunden");
                    continue;
                }
                // The count in the header includes null entries of the table, which the loop below
                // skips.
                sb.AppendLine($"## {name} ({table.m_pieces.Count} Bauteile)");
                foreach (GameObject piece in table.m_pieces.Where(p => p))
                {
                    var cooking = piece.GetComponent<CookingStation>();
                    var fermenter = piece.GetComponent<Fermenter>();
                    var craft = piece.GetComponent<CraftingStation>();
                    var extension = piece.GetComponent<StationExtension>();
                    var plant = piece.GetComponent<Plant>();
                    var pieceData = piece.GetComponent<Piece>();
                    // The cost, station and component line is written for every Feaster piece and
                    // for pieces with a station-type component. Pieces that are only plants get
                    // just the plant line further down.
                    if (name == "Feaster" || craft || extension || fermenter || cooking)
                    {
                        string cost = pieceData
                            ? string.Join(", ", pieceData.m_resources.Select(r => $"{N(r.m_resItem)} x{r.m_amount}")) : "-";
                        string station = pieceData && pieceData.m_craftingStation ? pieceData.m_craftingStation.name : "-";
                        sb.AppendLine($"Bauteil {piece.name}: kostet {cost}; braucht Station {station}; " +
                                      $"Komponenten {string.Join(", ", piece.GetComponents<Component>().Select(c => c.GetType().Name))}");
                    }
                    if (cooking)
                    {
                        sb.AppendLine($"Kochstation {piece.name} ({L(piece.GetComponent<Piece>().m_name)}):");
                        foreach (CookingStation.ItemConversion c in cooking.m_conversion)
                        {
                            sb.AppendLine($"    {N(c.m_from)} -> {N(c.m_to)} in {F(c.m_cookTime)} s");
                        }
                    }
                    if (fermenter)
                    {
                        sb.AppendLine($"Fermenter {piece.name}:");
                        foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                        {
                            // Fermenter conversions print the produced count; cooking conversions
                            // above print the cook time in seconds.
                            sb.AppendLine($"    {N(c.m_from)} -> {N(c.m_to)} x{c.m_producedItems}");
                        }
                    }
                    if (craft)
                    {
                        sb.AppendLine($"Werkbank {piece.name} ({L(craft.m_name)})");
                    }
                    if (extension)
                    {
                        sb.AppendLine($"Erweiterung {piece.name} für {N(extension.m_craftingStation)}");
                    }
                    if (plant)
                    {
                        sb.AppendLine($"Pflanze {piece.name}: wird zu {string.Join(", ", plant.m_grownPrefabs.Select(N))}, " +
                                      $"Biome {plant.m_biome}, Wachstum {F(plant.m_growTime)} s");
                    }
                }
            }
            File.WriteAllText(Path.Combine(dir, "stations.txt"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// One section per probed name, vanilla templates first, then mod prefabs; names
        /// PrefabManager cannot find are marked and skipped.
        /// </summary>
        private static void WriteProbes(string dir)
        {
            var sb = new StringBuilder();
            foreach (string name in Probes.Concat(ModPrefabs))
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (!prefab)
                {
                    sb.AppendLine($"## {name}: NICHT GEFUNDEN\n");
                    continue;
                }
                sb.AppendLine($"## {name}");
                var shared = Shared(prefab);
                if (shared != null)
                {
                    sb.AppendLine($"ItemDrop: '{L(shared.m_name)}' Typ {shared.m_itemType}, HP {F(shared.m_food)}, " +
                                  $"Ausdauer {F(shared.m_foodStamina)}, Gewicht {F(shared.m_weight)}, Stack {shared.m_maxStackSize}");
                }
                var pickable = prefab.GetComponent<Pickable>();
                if (pickable)
                {
                    sb.AppendLine($"Pickable: {N(pickable.m_itemPrefab)} x{pickable.m_amount}, nachwachsen {F(pickable.m_respawnTimeMinutes)} min, " +
                                  $"ausblenden '{N(pickable.m_hideWhenPicked)}', overrideName '{pickable.m_overrideName}', " +
                                  $"Extra-Drops [{string.Join(", ", pickable.m_extraDrops.m_drops.Select(d => N(d.m_item)))}], " +
                                  $"Skill {pickable.m_pickRaiseSkill}, harvestable {pickable.m_harvestable}");
                }
                // Walks every component on the prefab and all its children, inactive ones
                // included. By reflection it finds public instance fields of type DropTable or
                // EffectList. Non-public serialized fields are not seen.
                foreach (Component comp in prefab.GetComponentsInChildren<Component>(true).Where(c => c))
                {
                    var fields = comp.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    foreach (var tableField in fields.Where(f => f.FieldType == typeof(DropTable)))
                    {
                        var table = (DropTable)tableField.GetValue(comp);
                        sb.AppendLine($"DropTable {comp.GetType().Name}.{tableField.Name}: {table.m_dropMin}-{table.m_dropMax}, " +
                                      $"Chance {F(table.m_dropChance)}, oneOfEach {table.m_oneOfEach}: " +
                                      string.Join(", ", table.m_drops.Select(d => $"{N(d.m_item)} {d.m_stackMin}-{d.m_stackMax} w{F(d.m_weight)}")));
                    }
                    foreach (var effectField in fields.Where(f => f.FieldType == typeof(EffectList)))
                    {
                        var effectList = (EffectList)effectField.GetValue(comp);
                        // EffectLists that are null or empty write nothing; null entries inside
                        // the array are skipped.
                        var effects = effectList?.m_effectPrefabs;
                        if (effects != null && effects.Length > 0)
                        {
                            sb.AppendLine($"EffectList {comp.GetType().Name}.{effectField.Name}: {string.Join(", ", effects.Where(e => e != null).Select(Effect))}");
                        }
                    }
                }
                var trader = prefab.GetComponent<Trader>();
                if (trader)
                {
                    sb.AppendLine($"Händler '{L(trader.m_name)}' ({trader.m_name}): " +
                                  string.Join(", ", trader.m_items.Select(t => $"{N(t.m_prefab)} x{t.m_stack} {t.m_price}g [{t.m_requiredGlobalKey}]")));
                    foreach (Trader.TraderUseItem use in trader.m_useItems)
                    {
                        sb.AppendLine($"Annahme: {N(use.m_prefab)} → Schlüssel '{use.m_setsGlobalKey}', nimmt weg {use.m_removesItem}, " +
                                      $"sagt {use.m_dialog} = '{L(use.m_dialog ?? string.Empty)}'");
                    }
                    // Local helper that prints each dialog token next to its localized text,
                    // separated by " | ".
                    void Lines(string what, IEnumerable<string> tokens) =>
                        sb.AppendLine($"{what}: " + string.Join(" | ", tokens.Select(t => $"{t} = '{L(t)}'")));
                    Lines("Plaudern", trader.m_randomTalk);
                    Lines("Begrüßung", trader.m_randomGreets);
                    Lines("Abschied", trader.m_randomGoodbye);
                    Lines("Handel", trader.m_randomStartTrade);
                    Lines("Kauf", trader.m_randomBuy);
                    Lines("Verkauf", trader.m_randomSell);
                    Lines("Schon bekommen", trader.m_randomUseItemAlreadyRecieved);
                    Lines("Will ich nicht", trader.m_randomGiveItemNo);
                    foreach (Trader.ConditionalDialog c in trader.m_randomTalkConditionals)
                    {
                        // Conditional talk is labelled with its key conditions, check mode,
                        // not-set flag and placement before its lines.
                        Lines($"Bedingt [{string.Join(",", c.m_keyConditions)} {c.m_keyCheck} nicht={c.m_whenKeyNotSet} {c.m_textPlacement}]", c.m_dialog);
                    }
                }
                var drop = prefab.GetComponent<CharacterDrop>();
                if (drop)
                {
                    foreach (CharacterDrop.Drop d in drop.m_drops)
                    {
                        sb.AppendLine($"Drop: {N(d.m_prefab)} {d.m_amountMin}-{d.m_amountMax}, Chance {F(d.m_chance)}, Level-Bonus {d.m_levelMultiplier}");
                    }
                }
                // The hierarchy goes last, and the blank line after it separates one prefab's
                // section from the next.
                AppendHierarchy(sb, prefab.transform, 0);
                sb.AppendLine();
            }

            File.WriteAllText(Path.Combine(dir, "probes.txt"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// One effect entry with its prefab name and the flags that decide how it is spawned.
        /// </summary>
        private static string Effect(EffectList.EffectData effect) =>
            $"{N(effect.m_prefab)} (enabled {effect.m_enabled}, attach {effect.m_attach}, inheritParentScale {effect.m_inheritParentScale}, scale {effect.m_scale})";

        /// <summary>
        /// Adds only those of the three listed float properties that the material has, each
        /// prefixed with ", ". A material with only _Cull set to 2 adds ", _Cull 2", and one with
        /// none adds nothing.
        /// </summary>
        private static string ShaderValues(Material material)
        {
            return string.Concat(new[] { "_RippleDistance", "_RippleFreq", "_Cull" }
                .Where(p => material.HasProperty(p))
                .Select(p => $", {p} {F(material.GetFloat(p))}"));
        }

        /// <summary>
        /// Depth-first dump of the transform tree, indented two spaces per level. Each node lists
        /// its components except the Transform, marks itself when inactive, and lists its
        /// renderer's materials four spaces deeper.
        /// </summary>
        private static void AppendHierarchy(StringBuilder sb, Transform transform, int depth)
        {
            string indent = new string(' ', depth * 2);
            var comps = transform.GetComponents<Component>().Where(c => c && !(c is Transform)).Select(c => c.GetType().Name);
            sb.AppendLine($"{indent}- {transform.name}{(transform.gameObject.activeSelf ? "" : " (inaktiv)")} [{string.Join(", ", comps)}]");
            var renderer = transform.GetComponent<Renderer>();
            if (renderer)
            {
                foreach (Material material in renderer.sharedMaterials.Where(m => m))
                {
                    // Material.color reads the _Color property, so materials without it print "-"
                    // instead.
                    string color = material.HasProperty("_Color") ? material.color.ToString() : "-";
                    sb.AppendLine($"{indent}    Material {material.name}, Shader {material.shader.name}, Farbe {color}, " +
                                  $"Textur {N(material.mainTexture)}{ShaderValues(material)}");
                }
            }
            // Enumerating a Transform yields its direct children, so each level recurses one step
            // deeper.
            foreach (Transform child in transform)
            {
                AppendHierarchy(sb, child, depth + 1);
            }
        }

        /// <summary>
        /// Vanilla item names used both for probes.txt and for the survey_items icon sheets.
        /// </summary>
        private static readonly string[] SurveyItems =
        {
            "Raspberry", "Blueberries", "Cloudberry", "Lingonberry", "Vineberry",
            "Fiddleheadfern", "Dandelion", "Thistle", "Turnip", "Carrot", "Onion", "Poteitr", "Kale", "Oat", "Barley", "Flax",
            "BarleyFlour", "OatFlour", "Mushroom", "MushroomYellow", "MushroomBlue",
            "MushroomJotunPuffs", "MushroomMagecap", "MushroomSmokePuff", "Honey", "ChickenEgg",
            "AsksvinEgg", "VoltureEgg", "Entrails", "Bloodbag", "Ooze", "NeckTail", "NeckTailGrilled",
            "RawMeat", "CookedMeat", "DeerMeat", "CookedDeerMeat", "WolfMeat", "CookedWolfMeat",
            "LoxMeat", "CookedLoxMeat", "BjornMeat", "CookedBjornMeat", "MooseMeat", "CookedMooseMeat",
            "SealBlubber", "HareMeat", "ChickenMeat", "SerpentMeat",
            "FishRaw", "FishCooked", "Sausages", "BloodPudding", "BoarJerky", "WolfJerky",
            "Bread", "BreadDough", "LoxPie", "LoxPieUncooked", "FishWraps", "MeatPlatter", "Salad",
            "MushroomOmelette", "MisthareSupreme", "Eyescream", "ShocklateSmoothie", "Lingondricka", "OatMilk",
            "MeadBaseTasty", "MeadTasty", "BarleyWine", "BarleyWineBase",
            "Pancakes", "VikingCupcake", "FierySvinstew", "ScorchingMedley", "SealSoup", "SmokedMooseMeat",
            "MooseKebab", "BlackSoup", "SerpentStew", "CarrotSoup", "TurnipStew", "OnionSoup", "DeerStew",
            "MinceMeatSauce", "QueensJam", "WolfMeatSkewer", "HoneyGlazedChicken", "PiquantPie",
            "RoastedCrustPie", "KaleChips", "SpicyMarmalade", "YggdrasilPorridge", "OatmealLingonberryJam",
            "SmokedFish", "Acorn", "BeechSeeds", "PineCone", "FirCone", "BirchSeeds", "Resin", "FeastMeadows_Material",
            "Feaster"
        };

        /// <summary>
        /// Vanilla world objects, creatures and pieces used both for probes.txt and for the
        /// survey_world icon sheets.
        /// </summary>
        private static readonly string[] SurveyWorld =
        {
            "RaspberryBush", "BlueberryBush", "CloudberryBush", "LingonberryBush",
            "Bush01", "Bush01_heath", "Bush02_en",            "shrub_2", "shrub_2_heath",
            "Bush01_deepnorth", "AshlandsBush1",
            "Pickable_Dandelion", "Pickable_Thistle", "Pickable_Fiddlehead", "Pickable_Flax_Wild",
            "Pickable_Barley_Wild", "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Mushroom_blue",
            "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_Magecap", "Pickable_SmokePuff",
            "Pickable_Kale", "Pickable_Oat", "Pickable_Poteitr", "Pickable_Turnip", "Pickable_Carrot",
            "Pickable_SeedOnion", "Pickable_GlowWorm", "Pickable_RoyalJelly",
            "Beech_small1", "Beech_small2", "Birch2", "Birch1_aut", "Oak1", "FirTree_small", "SwampTree1",
            "AshlandsTree3", "Beech_Sapling", "Birch_Sapling", "Oak_Sapling",
            "FeastMeadows", "FeastDeepNorth", "Pinetree_01", "Leviathan", "LeviathanLava", "TrollFrost",
            "Haldor", "Hildir", "BogWitch", "Hare", "Fish6", "Fish12", "piece_oven", "piece_workbench", "Cultivator", "HelmetYule", "Pickable_Branch"
        };

        /// <summary>Schreibt die Icon-Blätter: unsere Items und Werkzeuge mit ihren Item-Icons, unsere World-Prefabs und die
        /// Vanilla-Vorlagen gerendert, dazu Pflanzen mit Fruchtmodell und Bäume in größerer Auflösung.</summary>
        private static void WriteIcons(string dir)
        {
            // Mod items and the two extra items use their first existing item icon, in 96-pixel
            // cells with 8 columns and 48 per sheet, which is at most 6 rows.
            WriteSheets(dir, "mod_items",
                ContentLoader.Items.Select(d => d.Id).Concat(new[] { "KM_SeedPouch", "KM_ChefHat" }).ToList(),
                prefab => { var s = Shared(prefab); return s == null || s.m_icons.Length == 0 ? null : s.m_icons[0]; },
                96, 8, 48);
            // Tools use 192-pixel cells, 6 columns and 12 per sheet, giving sheets of 1152 by 384
            // pixels when full.
            WriteSheets(dir, "mod_tools",
                new[] { "KM_Fellir", "KM_NjordsRod" }.Concat(Forge.Tools.Select(t => t.Id)).ToList(),
                prefab => { var s = Shared(prefab); return s == null || s.m_icons.Length == 0 ? null : s.m_icons[0]; },
                192, 6, 12);
            // World prefabs and both survey lists are drawn with Visuals.RenderIcon at the default
            // size of 96 pixels, 8 columns and 48 per sheet.
            WriteSheets(dir, "mod_world", ModPrefabs.ToList(), Visuals.RenderIcon);
            WriteSheets(dir, "survey_items", SurveyItems.ToList(), Visuals.RenderIcon);
            WriteSheets(dir, "survey_world", SurveyWorld.ToList(), Visuals.RenderIcon);
            // Plants with a fruit model plus all trees are rendered again at 256 by 256 from the
            // isometric angle, 4 columns and 12 per sheet.
            var zoom = ContentLoader.Plants.Where(p => p.FruitModel != null).Select(p => p.Id)
                .Concat(ContentLoader.Trees.Select(t => t.Id)).ToList();
            WriteSheets(dir, "mod_zoom", zoom,
                prefab => RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 256, Height = 256
                }), 256, 4, 12);
        }

        /// <summary>Schreibt je Item mit Status-Effekt dessen Typ, Namen, Dauer, die von den Standardwerten abweichenden
        /// Felder und die Schadensmodifikatoren.</summary>
        private static void WriteStatusEffects(string dir)
        {
            var text = new StringBuilder();
            var defaults = ScriptableObject.CreateInstance<SE_Stats>(); // die echten Standardwerte, kein Satz von Hand
            // Only primitive, enum and string fields are compared. Arrays and object fields never
            // show up in the list, which is why the damage modifiers are printed separately.
            var fields = typeof(SE_Stats).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)).ToList();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                StatusEffect effect = Shared(prefab)?.m_consumeStatusEffect;
                if (!effect)
                {
                    continue;
                }
                text.Append($"{prefab.name} ({L(Shared(prefab).m_name)}): {effect.GetType().Name} '{L(effect.m_name)}' ttl {F(effect.m_ttl)}");
                // Only SE_Stats effects get the field comparison; any other effect type prints
                // just its type, name and duration.
                if (effect is SE_Stats stats)
                {
                    foreach (var f in fields)
                    {
                        object value = f.GetValue(stats);
                        // Values are compared as boxed objects with Equals. A float field that is
                        // 0 in the fresh instance and 10 on the item appends ", fieldname=10".
                        if (!Equals(value, f.GetValue(defaults)))
                        {
                            text.Append($", {f.Name}={value}");
                        }
                    }
                    foreach (HitData.DamageModPair mod in stats.m_mods)
                    {
                        text.Append($", mod {mod.m_type}={mod.m_modifier}");
                    }
                }
                text.AppendLine();
            }
            // The comparison instance is a ScriptableObject created above, so it is destroyed once
            // all items are compared.
            UnityEngine.Object.Destroy(defaults);
            File.WriteAllText(Path.Combine(dir, "effects.txt"), text.ToString(), Encoding.UTF8);
        }

        /// <summary>Schreibt alle Prefab-Namen aus der Asset-Zuordnung, ohne Doppelte und sortiert.</summary>
        private static void WriteAssetNames(string dir)
        {
            // Takes every asset path from the bundle-to-asset-ID mapping and keeps only those
            // ending in .prefab, ignoring case. It reduces them to bare file names, so two prefabs
            // of the same name in different folders collapse into one line.
            var names = SoftReferenceableAssets.Runtime.GetAllAssetPathsInBundleMappedToAssetID()
                .Select(entry => entry.Key)
                .Where(path => path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileNameWithoutExtension)
                .Distinct()
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
            File.WriteAllLines(Path.Combine(dir, "assetnames.txt"), names);
        }

        /// <summary>Schreibt die Icons der genannten Prefabs als Blätter (PNG) mit je einer Beschriftungsdatei.</summary>
        private static void WriteSheets(string dir, string prefix, IList<string> names, Func<GameObject, Sprite> spriteFor,
            int cell = 96, int columns = 8, int perSheet = 48)
        {
            var backdrop = new Color(0.2f, 0.2f, 0.22f, 1);
            // Pages through the names: 100 names at 48 per sheet give pages 0, 1 and 2 with 48, 48
            // and 4 names, written as files _1 to _3.
            for (int index = 0; index * perSheet < names.Count; index++)
            {
                var page = names.Skip(index * perSheet).Take(perSheet).ToList();
                // Rows round up per page: 4 names in 8 columns give one row, so a short last page
                // gives a shorter image.
                int rows = (page.Count + columns - 1) / columns;
                var sheet = new Texture2D(columns * cell, rows * cell, TextureFormat.RGBA32, false);
                // Starts from an opaque backdrop so cells without an image stay grey instead of
                // transparent.
                sheet.SetPixels(Enumerable.Repeat(backdrop, sheet.width * sheet.height).ToArray());
                var labels = new StringBuilder();
                for (int i = 0; i < page.Count; i++)
                {
                    int row = i / columns, column = i % columns;
                    GameObject prefab = PrefabManager.Instance.GetPrefab(page[i]);
                    // Charaktere werden nicht gerendert
                    var sprite = prefab && !prefab.GetComponent<Character>() ? spriteFor(prefab) : null;
                    if (!sprite)
                    {
                        labels.AppendLine($"Zeile {row + 1}, Spalte {column + 1}: {page[i]} (kein Bild)");
                        continue;
                    }
                    Color[] pixels = ReadSprite(sprite, cell);
                    // An image counts as empty when every pixel has alpha below 0.05. It is still
                    // drawn and labelled "LEER", and a warning is logged.
                    bool empty = pixels.All(px => px.a < 0.05f);
                    labels.AppendLine($"Zeile {row + 1}, Spalte {column + 1}: {page[i]}{(empty ? " (LEER)" : "")}");
                    if (empty)
                    {
                        Jotunn.Logger.LogWarning("Icon von " + page[i] + " ist leer");
                    }
                    // Alpha gegen den Hintergrund mischen
                    for (int p = 0; p < pixels.Length; p++)
                    {
                        // Lerp blends from the backdrop to the pixel by its alpha, and alpha is
                        // then forced to 1, so the PNG is opaque.
                        Color over = Color.Lerp(backdrop, pixels[p], pixels[p].a);
                        over.a = 1;
                        pixels[p] = over;
                    }
                    // Texture rows count from the bottom, so row 0 is placed at the top: with 6
                    // rows and 96-pixel cells it lands at y = 480.
                    sheet.SetPixels(column * cell, (rows - 1 - row) * cell, cell, cell, pixels);
                }
                sheet.Apply();
                File.WriteAllBytes(Path.Combine(dir, $"{prefix}_{index + 1}.png"), sheet.EncodeToPNG());
                File.WriteAllText(Path.Combine(dir, $"{prefix}_{index + 1}.txt"), labels.ToString(), Encoding.UTF8);
                // The sheet texture is destroyed once both files are written, since a new one is
                // created for every page.
                UnityEngine.Object.Destroy(sheet);
            }
        }

        /// <summary>Rendert Mütze, Met, Brot und Wildapfel gemeinsam als Mod-Icon nach mod_icon.png.</summary>
        private static void WriteModIcon(string dir)
        {
            // Temporary root that holds the four model copies so they can be rendered as one
            // object; it is destroyed right after the render.
            var holder = new GameObject("km_modicon");
            (string name, Vector3 at, float turn)[] models =
            {
                ("KM_ChefHat", new Vector3(0.05f, 0, 0.12f), 20),
                ("KM_MeadPorter", new Vector3(-0.17f, 0, 0.02f), -30),
                ("KM_RyeBread", new Vector3(0.12f, 0, -0.14f), 60),
                ("KM_CrabApple", new Vector3(-0.08f, 0, -0.16f), 0)
            };
            foreach (var (name, at, turn) in models)
            {
                var source = PrefabManager.Instance.GetPrefab(name);
                // Uses the "attach" child when the prefab has one, otherwise the whole prefab.
                // Names that do not resolve are skipped, so the icon may show fewer than four
                // models.
                Transform attach = source ? source.transform.Find("attach") ?? source.transform : null;
                if (!attach)
                {
                    continue;
                }
                GameObject copy = UnityEngine.Object.Instantiate(attach.gameObject, holder.transform, false);
                copy.SetActive(true);
                // Strips every script and collider from the copy at once, so only meshes,
                // renderers and transforms remain in the rendered object.
                foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.DestroyImmediate(script);
                }
                foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
                // Places each copy at a fixed offset around the holder's origin and turns it about
                // the vertical axis by the given degrees.
                copy.transform.localPosition = at;
                copy.transform.localRotation = Quaternion.Euler(0, turn, 0);
            }
            Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(holder)
            {
                Rotation = RenderManager.IsometricRotation,
                Width = 256, Height = 256
            });
            // The holder is destroyed before the render result is checked, so nothing from it
            // stays in the scene even if rendering failed.
            UnityEngine.Object.DestroyImmediate(holder);
            if (!icon)
            {
                Jotunn.Logger.LogWarning("Mod-Icon konnte nicht gerendert werden");
                return;
            }
            // Unlike the icon sheets, no backdrop is blended in here, so the PNG keeps the
            // rendered transparency.
            var sheet = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            sheet.SetPixels(ReadSprite(icon, 256));
            sheet.Apply();
            File.WriteAllBytes(Path.Combine(dir, "mod_icon.png"), sheet.EncodeToPNG());
            UnityEngine.Object.Destroy(sheet);
        }

        /// <summary>Liest den Bildausschnitt (textureRect) eines Sprites in der gewünschten Größe, unabhängig davon, wie der Spritepool packt.</summary>
        internal static Color[] ReadSprite(Sprite sprite, int size)
        {
            Texture2D source = sprite.texture;
            Rect r = sprite.textureRect;
            // The sprite's rectangle is converted to UV scale and offset. A 128 by 128 rect at
            // (256, 0) in a 1024 by 512 texture gives scale (0.125, 0.25) and offset (0.25, 0). It
            // is stretched to size by size whatever its aspect.
            RenderTexture target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, target, new Vector2(r.width / source.width, r.height / source.height),
                          new Vector2(r.x / source.width, r.y / source.height));
            // ReadPixels reads from the active render texture, so the target is made active for
            // the read and the previous one is restored afterwards.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            var crop = new Texture2D(size, size, TextureFormat.RGBA32, false);
            crop.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            crop.Apply();
            RenderTexture.active = previous;
            // The temporary render texture is returned to Unity's pool and the readback texture
            // destroyed. Only the pixel array, size times size colours starting at the bottom row,
            // leaves the method.
            RenderTexture.ReleaseTemporary(target);
            Color[] pixels = crop.GetPixels();
            UnityEngine.Object.Destroy(crop);
            return pixels;
        }
    }
}
