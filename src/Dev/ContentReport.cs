/*
 * Builds a German Markdown report of all visible content sets and writes a semicolon-separated CSV
 * of item texts next to it. Write first fills the static byId and buffs dictionaries from
 * ContentLoader.VisibleSets, and Name, Where and What read them afterwards, so those helpers only
 * resolve table names after Write has run. The summary counts come from the set of recipe inputs
 * and from a repeated widening of the Leviathan goods. Then per-set tables are rendered through
 * Kind, Where and What, followed by extra recipes and rites from Pantry, Rites and Pockets. Name
 * falls back to the game's ObjectDB and Localization for ids missing from the tables.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Elvatec.Content;
using Elvatec.Content.Biomes;

namespace Elvatec.Dev;

/// <summary>
/// Fasst alle Inhalte der Tabellen zu einer Übersicht zusammen.
/// </summary>
internal static class ContentReport
{
    /// <summary>
    /// Alles, was ein Rezept einer ItemDef verbraucht.
    /// </summary>
    private static IEnumerable<string> InputsOf(ItemDef d) => d.Ingredients
        .Select(i => i.Item)
        .Concat([d.CookFrom, d.FermentFrom, d.MillFrom])
        .Where(id => id != null)!;

    /// <summary>
    /// Ob das Item hergestellt wird: an einer Station, im Ofen, im Fermenter oder in der Mühle.
    /// </summary>
    internal static bool HasRecipe(ItemDef d) =>
        d.Station != null || d.CookFrom != null || d.FermentFrom != null || d.MillFrom != null;

    public static void Write(string path)
    {
        // Materialised once and reused for the item list, the buff map, the mine-drop count and
        // the per-set tables.
        var sets = ContentLoader.VisibleSets.ToList();
        var items = sets.SelectMany(s => s.Items).ToList();
        // ToDictionary throws if two visible sets share an item id; this also sets the static map
        // that Name uses.
        byId = items.ToDictionary(d => d.Id);
        buffs = sets.SelectMany(s => s.Buffs).ToDictionary(b => b.Id);
        var inputs = new HashSet<string>(items.SelectMany(InputsOf)
            .Concat(ContentLoader.Feasts.SelectMany(f => f.Ingredients.Select(i => i.Item))));

        var gathered = items.Count(d => !HasRecipe(d));
        var ingredients = items.Count(d => inputs.Contains(d.Id));
        var drinkMeads = items.Count(d => d.FermentFrom != null && d.Buff != null && d.Drink);
        // Fermented items of the Meads set, plus the kitchen mead matched by its id among the
        // visible items.
        var mead = Meads.Set.Items.Count(d => d.FermentFrom != null)
            + items.Count(d => d.Id == "KM_KitchenMead");
        // One course per item that has any recipe path, plus one per feast.
        var courses = items.Count(HasRecipe) + ContentLoader.Feasts.Count();

        // Leviathan: alles, was direkt oder über Zwischenprodukte auf Leviathan-Funden aufbaut.
        var boss = new HashSet<string>(LeviathanGoods);
        // Widens boss until a full pass adds nothing. For example, Chitin makes item A join, and
        // an item B that uses A joins in the same or the next pass. The loop ends because the set
        // only grows and the items are finite.
        bool grow;
        do
        {
            grow = false;
            // The filter is evaluated lazily while iterating items, not boss, so an item added
            // earlier in a pass already counts for later items in that pass.
            foreach (var d in items.Where(d => !boss.Contains(d.Id) && InputsOf(d).Any(boss.Contains)))
            {
                boss.Add(d.Id);
                grow = true;
            }
        } while (grow);
        // Counts every item or feast with at least one input in boss. A seed good itself is
        // counted only if its own inputs touch the set.
        var fromBoss = items.Count(d => InputsOf(d).Any(boss.Contains))
            + ContentLoader.Feasts.Count(f => f.Ingredients.Any(i => boss.Contains(i.Item)));
        // Only direct Chitin use by items; feasts are not part of this number.
        var byBoss = items.Count(d => InputsOf(d).Contains("Chitin"));

        // The first match wins: food, then buff, then the mead-cauldron base, then recipe versus
        // raw. A drinkable food with a buff therefore shows as "Getränk (Essen)".
        string Kind(ItemDef d)
        {
            if (d.Food != null) return d.Drink ? "Getränk (Essen)" : "Essen";
            if (d.Buff != null) return d.FermentFrom != null ? "Met/Bier (Buff)" : "Tee/Trank (Buff)";
            if (d.Station == "piece_MeadCauldron") return "Met-Ansatz";
            return HasRecipe(d) ? "Zwischenprodukt" : "Zutat";
        }

        var sb = new StringBuilder();
        sb.AppendLine("# Elvatec – alle Inhalte");
        sb.AppendLine();
        sb.AppendLine("Automatisch erzeugt aus den Inhalts-Tabellen (`Elvatec/Content/Biomes`).");
        sb.AppendLine();
        sb.AppendLine($"- **{items.Count} Items**, davon {gathered} gesammelt/gedroppt und {items.Count - gathered} hergestellt");
        sb.AppendLine($"- **{ingredients} Zutaten** (Mod-Items, die in anderen Rezepten verwendet werden, inkl. Met-Ansätze)");
        sb.AppendLine($"- **{courses} Rezepte** (Kessel, Jäger- und Erntekessel, Met-Kessel, Zubereitungstisch, Handmühle, Bratspieß, Lehm-/Steinofen, "
            + "Fermenter, Windmühle, Festmähler)");
        sb.AppendLine($"- **{mead} Mets** (dazu {drinkMeads - mead} Biere/Cider), alle mit Buff, getrunken wie Vanilla-Met");
        sb.AppendLine($"- Leviathan: {fromBoss} Rezepte verwenden Chitin oder Leviathan-Funde (davon {byBoss} direkt Chitin)");
        // Pouch-plantable means plants with a PouchCost above zero plus every tree, matching the
        // tree text in Where.
        sb.AppendLine($"- {ContentLoader.Plants.Count()} Wildpflanzen, {ContentLoader.Trees.Count()} Obstbäume, "
            + $"{ContentLoader.Plants.Count(p => p.PouchCost > 0) + ContentLoader.Trees.Count()} Saatbeutel-Pflanzen, "
            + $"{ContentLoader.Crops.Count()} Feldfrüchte, {ContentLoader.Drops.Count()} Tier-Drops, "
            + $"{sets.Sum(s => s.MineDrops.Length)} Leviathan-Funde, {buffs.Count} Buffs, {ContentLoader.Feasts.Count()} Festmähler");

        // Diese Stoffe werden anderswo verbraucht und zählen daher nicht als unverwendet.
        inputs.Add("KM_SnowHarePelt");
        // These additions come after the summary lines, so they leave the ingredient count
        // unchanged and only affect the orphan check below.
        inputs.UnionWith(Orchard.Woods.Select(w => w.Item));
        inputs.UnionWith(Pantry.ExtraInputs);
        inputs.Add("KM_BoneMeal");
        inputs.Add("KM_Lurkaka");
        // An orphan is consumed nowhere, has no food and no buff, and sells for nothing; it is
        // listed by English name.
        var orphans = items.Where(d => !inputs.Contains(d.Id) && d.Food == null && d.Buff == null && d.Value == 0)
            .Select(d => d.NameEn).ToList();
        // The warning line appears only when at least one orphan exists.
        if (orphans.Count > 0)
            sb.AppendLine("- ⚠ Weder essbar noch verwendet: " + string.Join(", ", orphans));

        // One table per visible set: its items first, then its feasts.
        foreach (var set in sets)
        {
            sb.AppendLine();
            sb.AppendLine($"## {set.Name}");
            sb.AppendLine();
            sb.AppendLine("| Item | Art | Herkunft / Rezept | Werte |");
            sb.AppendLine("|---|---|---|---|");
            foreach (var d in set.Items)
                sb.AppendLine($"| {d.NameEn} | {Kind(d)} | {Where(d)} | {What(d)} |");
            foreach (var f in set.Feasts)
            {
                // The buff suffix is added only when the feast's buff id resolves in buffs; an
                // unknown id leaves it out.
                var buff = f.Buff != null && buffs.TryGetValue(f.Buff, out var b) ? " + Buff „" + b.NameEn + "“" : string.Empty;
                // A month from 1 to 12 becomes its German name, e.g. 12 gives "Dezember"; zero or
                // less means no season.
                var season = f.OnlyInMonth > 0 ? " (nur im " + CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetMonthName(f.OnlyInMonth) + ")" : string.Empty;
                // Duration seconds become whole minutes, e.g. 1800 gives "30 min".
                sb.AppendLine($"| {f.NameEn} | Festmahl | {StationName(f.Station)}: {Recipe(f.Ingredients)}, dann mit dem Serviertablett "
                    + $"aufstellen{season} | {f.Food.Health:0} HP / {f.Food.Stamina:0} Ausd. · Regen {f.Food.Regen:0} · "
                    + $"{f.Food.DurationSeconds / 60f:0} min{buff} |");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Weitere Wege und Bräuche (Pantry.cs, Glass.cs, Rites.cs)");
        sb.AppendLine();
        sb.AppendLine("| Ergebnis | Rezept | Stufe |");
        sb.AppendLine("|---|---|---|");
        // The level is shown only for cauldrons. The workbench is named here because StationNames
        // has no entry for it.
        foreach (var r in Pantry.ExtraRecipes)
        {
            var nth = Make.IsCauldron(r.Station) ? $" {r.StationLevel}" : string.Empty;
            var place = r.Station == "piece_workbench" ? "Werkbank" : StationName(r.Station);
            sb.AppendLine($"| {r.Amount} {Name(r.Result)} | {place}{nth}: {(r.AnyOne ? OneOf(r.Ingredients) : Recipe(r.Ingredients))} | {r.Tier} |");
        }

        // Each extra oven recipe lists its source item and its baking time in seconds.
        foreach (var r in Pantry.ExtraCooks)
            sb.AppendLine($"| {Name(r.To)} | Lehmofen (oder Steinofen): {Name(r.From)} ({r.Seconds:0} s) | – |");

        // Every listed fuel gives one coal per unit.
        sb.AppendLine($"| Coal | Kohlenmeiler: {string.Join(" / ", Pantry.KilnFuel.Select(Name))} (je 1 : 1) | – |");

        // The glass sword and glass arrow rows are fixed text; only the ingredient names are
        // resolved through Name.
        sb.AppendLine($"| Glass sword | Schmiede 3: 8 {Name("Crystal")}, 2 {Name("WolfFang")}, "
            + $"1 {Name("KM_SnowHarePelt")} – 125 Hieb, 30 Treffer, nicht reparierbar | Mountain |");
        sb.AppendLine($"| 20 Glass arrow | Werkbank 3: 8 {Name("Wood")}, 3 {Name("Crystal")}, 2 {Name("Feathers")}, "
            + $"1 {Name("Guck")} – 58 Durchschlag | Mountain |");

        sb.AppendLine();
        // Each hunt trophy is listed with the gold that Rites.BountyOf returns for it.
        sb.AppendLine("- **Kopfgeld bei Haldor** (ganzer Stapel, Gold pro Stück): "
            + string.Join(", ", Rites.Hunts.Select(h => $"{Name(h.Trophy)} {Rites.BountyOf(h.Trophy)}")));
        sb.AppendLine("- **Taschen bei Haldor** (je +1 Inventarreihe, einmal pro Charakter): "
            + string.Join(", ", Pockets.Set.Offers.Select(o => $"{o.NameEn} {o.Price} ({o.RequiredKey})"))
            + "; dazu Haldors eigene Wider Pockets 1000 (defeated_dragon) und Deeper Pockets 2000 (defeated_queen) – zusammen 9 Reihen");
        sb.AppendLine("- **Gabe ins brennende Holzfeuer** → Frith (20 min, alle im Umkreis von 10 m), "
            + $"Rüstung nach Stufe der Gabe: "
            + string.Join(", ", Rites.FrithArmor.Select(p => $"{p.Key} +{p.Value}"))
            + ". Jede Trophäe der Liste oben (1 Stück) oder: " + string.Join(", ", Rites.Gifts.Select(g => $"{g.Amount} {Name(g.Item)} ({g.Tier})")));
        sb.AppendLine("- **Knochenmehl** (3 Stück) auf einen abgeernteten, gepflanzten Strauch oder Obstbaum: "
            + $"trägt sofort wieder, einmal pro Nachwachszeit");

        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));

        // Die Texte aller Items als CSV neben dem Bericht.
        var csv = new StringBuilder("id;name;herkunft;beschreibung\n");
        // Clean keeps each item on one CSV record by removing separators and line breaks from the
        // text fields.
        foreach (var d in items)
            csv.AppendLine(string.Join(";", d.Id, Clean(d.NameEn), Clean(Where(d)), Clean(d.DescEn)));
        // texte.csv goes into the report's directory; "." is used when GetDirectoryName returns
        // null.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path) ?? ".", "texte.csv"), csv.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Maps station prefab ids to German display names for the report.
    /// </summary>
    private static readonly Dictionary<string, string> StationNames = new()
    {
        ["piece_cauldron"] = "Kessel",
        ["KM_piece_HunterCauldron"] = "Jägerkessel",
        ["KM_piece_HarvestCauldron"] = "Erntekessel",
        ["piece_MeadCauldron"] = "Met-Kessel",
        ["piece_preptable"] = "Zubereitungstisch",
        ["piece_cookingstation"] = "Bratspieß",
        ["piece_cookingstation_iron"] = "Eisen-Bratspieß",
        ["piece_oven"] = "Steinofen",
        ["KM_piece_ClayOven"] = "Lehmofen (oder Steinofen)",
        ["KM_piece_Quern"] = "Handmühle",
        ["KM_piece_Smokehouse"] = "Räucherhaus",
        ["KM_piece_DryingRack"] = "Trockengestell",
    };

    /// <summary>
    /// Unknown station ids are printed as the raw id.
    /// </summary>
    private static string StationName(string id) => StationNames.TryGetValue(id, out var n) ? n : id;

    // Die Leviathan-Funde, von denen die Leviathan-Zählung ausgeht.
    private static readonly string[] LeviathanGoods =
        ["Chitin", "KM_SeaSalt", "KM_BarnacleMeat", "KM_SeaCucumber", "KM_LeviathanPearl",
            "KM_Kelp", "KM_LavaBarnacles"];

    /// <summary>
    /// Empty until Write runs; until then Name always falls back to ObjectDB.
    /// </summary>
    private static Dictionary<string, ItemDef> byId = [];

    /// <summary>
    /// Filled by Write; What and the feast rows drop buff text for ids missing here.
    /// </summary>
    private static Dictionary<string, BuffDef> buffs = [];

    /// <summary>
    /// A null value becomes empty text, semicolons become commas and line breaks become spaces.
    /// </summary>
    private static string Clean(string text) => (text ?? string.Empty).Replace(";", ",").Replace("\n", " ").Replace("\r", " ");

    /// <summary>
    /// Der Name eines Gegenstands, aus der Tabelle oder, bei Vanilla- und anderen Modstoffen, aus
    /// dem Prefab in der ObjectDB.
    /// </summary>
    private static string Name(string id)
    {
        // Table items take precedence over game prefabs with the same id.
        if (byId.TryGetValue(id, out var d)) return d.NameEn;
        // Without a loaded ObjectDB there is no prefab, and the raw id is returned.
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
        // A prefab without an ItemDrop also leads back to the raw id.
        var data = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
        // The shared m_name is a localization token, so it is localized before printing.
        return data == null ? id : Localization.instance.Localize(data.m_name);
    }

    /// <summary>
    /// Formats a list as "amount name" pairs joined by commas, e.g. "2 Wood, 1 Resin".
    /// </summary>
    private static string Recipe(IEnumerable<(string Item, int Amount)> list) => string.Join(", ", list.Select(i => $"{i.Amount} {Name(i.Item)}"));

    /// <summary>
    /// Wie Recipe, aber als Auswahl: eine der Zutaten genügt.
    /// </summary>
    private static string OneOf(IEnumerable<(string Item, int Amount)> list) =>
        "eines von: " + string.Join(" / ", list.Select(i => $"{i.Amount} {Name(i.Item)}"));

    /// <summary>
    /// Woher das Item kommt: Station, Ofen, Fermenter, Mühle, Pflanzen, Drops, Händler und weitere Quellen.
    /// </summary>
    private static string Where(ItemDef d)
    {
        // The sources are checked in this order and the first match returns, so an item with a
        // Station never shows its oven, fermenter or mill source.
        if (d.Station != null)
        {
            // The level number is shown only for cauldron stations.
            var nth = Make.IsCauldron(d.Station) ? $" {d.StationLevel}" : string.Empty;
            // An output count is added only when one craft yields more than one piece, e.g. " →
            // 3".
            return $"{StationName(d.Station)}{nth}: {(d.AnyOne ? OneOf(d.Ingredients) : Recipe(d.Ingredients))}" + (d.Amount > 1 ? $" → {d.Amount}" : string.Empty);
        }
        // Bake time is printed in whole seconds next to the station's display name.
        if (d.CookFrom != null) return $"{StationName(d.CookStation)}: {Name(d.CookFrom)} ({d.CookSeconds:0} s)";
        if (d.FermentFrom != null) return $"Fermenter: {Name(d.FermentFrom)} → {d.FermentAmount}";
        if (d.MillFrom != null) return $"Windmühle: {Name(d.MillFrom)}";
        // Items without a recipe collect every matching source, joined with "; ".
        var parts = new List<string>();
        // Respawn minutes become hours with at most one decimal, e.g. 90 gives "1.5" and 120 gives
        // "2".
        parts.AddRange(ContentLoader.Plants.Where(p => p.Item == d.Id).Select(p => $"wild ({p.Spawn.Biome}), {p.Amount} pro Pflanze, "
            + $"wächst nach {p.RespawnMinutes / 60f:0.#} h nach" + (p.PouchCost > 0 ? $", mit dem Saatbeutel pflanzbar ({p.PouchCost} Stück)" : string.Empty)));
        parts.AddRange(ContentLoader.Trees.Where(t => t.Fruit == d.Id).Select(t => $"{t.NameEn} ({t.Spawn.Biome}), {t.Amount} pro Ernte, Baum mit dem Saatbeutel pflanzbar"));
        // A chance fraction becomes a percentage, e.g. 0.25 gives "25 %"; a range is added only
        // when Max exceeds 1.
        parts.AddRange(ContentLoader.Drops.Where(x => x.Item == d.Id).Select(x => $"Drop: {x.Creature} {x.Chance * 100f:0.#} %" + (x.Max > 1 ? $" ({x.Min}–{x.Max})" : string.Empty)));
        var mine = ContentLoader.MineDrops.Where(x => x.Item == d.Id).ToList();
        // More than four mine sources are grouped by chance, highest first, one clause per chance;
        // four or fewer are listed one by one.
        if (mine.Count > 4)
            parts.AddRange(mine.GroupBy(x => x.Chance).OrderByDescending(g => g.Key).Select(g =>
                $"fällen/abbauen: {g.Key * 100f:0.#} % bei {string.Join(", ", g.Select(x => x.Source))}"));
        else
            parts.AddRange(mine.Select(x => $"abbauen: {x.Source} {x.Chance * 100f:0.#} % pro Stück" + (x.Max > 1 ? $" ({x.Min}–{x.Max})" : string.Empty)));
        // Offers can be marked as needing an unlock and as limited to one month.
        parts.AddRange(ContentLoader.Offers.Where(x => x.Item == d.Id).Select(x =>
            $"Händler: {x.Trader}, {x.Price} Gold" + (x.Stack > 1 ? $" für {x.Stack}" : string.Empty)
                + (x.RequiredKey != null ? " (nach Freischaltung)" : string.Empty) + (x.Month > 0 ? $" (nur im Monat {x.Month})" : string.Empty)));
        // Honey time per piece is shown in minutes, together with the hive's cap.
        parts.AddRange(Apiary.Hives.Where(h => h.Honey == d.Id).Select(h => $"Bienenstock: {h.NameEn} ({h.Biomes}), 1 pro {h.SecondsPerHoney / 60f:0} min, höchstens {h.MaxHoney}"));
        parts.AddRange(Loot.RareSourcesOf(d.Id));
        parts.AddRange(Fauna.SourcesOf(d.Id));
        parts.AddRange(Orchard.SourcesOf(d.Id));
        if (ContentLoader.Crops.Any(c => c.Seed == d.Id)) parts.Add("anpflanzbar (Kultivator)");
        // Returns a warning instead of an empty field when nothing produces the item.
        return parts.Count > 0 ? string.Join("; ", parts) : "⚠ keine Quelle";
    }

    /// <summary>
    /// Was das Item kann: Essenswerte, Buff, Wert.
    /// </summary>
    private static string What(ItemDef d)
    {
        // The food, buff and trade-value parts are joined with " + "; an item with none of them
        // gives an empty cell.
        var parts = new List<string>();
        if (d.Food != null)
        {
            // Eitr is shown only when it is above zero.
            var eitr = d.Food.Eitr > 0 ? $" / {d.Food.Eitr:0} Eitr" : string.Empty;
            parts.Add($"{d.Food.Health:0} HP / {d.Food.Stamina:0} Ausd.{eitr} · Regen {d.Food.Regen:0} · {d.Food.DurationSeconds / 60f:0} min");
        }
        if (d.Buff != null && buffs.TryGetValue(d.Buff, out var b))
            parts.Add($"„{b.NameEn}“: {b.TooltipEn} ({(b.DurationSeconds < 60 ? $"{b.DurationSeconds:0} s" : $"{b.DurationSeconds / 60f:0.#} min")})");
        // A trade value is listed only when it is above zero, which is the same value the orphan
        // check uses.
        if (d.Value > 0) parts.Add($"Wert {d.Value} Gold");
        return string.Join(" + ", parts);
    }
}
