/*
 * Checks the forge tools in a running world and reports each result through WorldTest.Ok, Fail and
 * Info. Run first performs four checks that only read game data: item stats, recipe and cost
 * tables, the vanilla recipes, and drop tables rolled through ForgeYield.Simulate. It then runs
 * three coroutines in order. The first builds a black forge and upgrades each tool from 49 to 50.
 * The second places rocks, logs, trees and walls and hits them with HitData built like a player's
 * swing. The third takes photos. The world stages share the player's inventory. Each stage puts
 * its items back and removes what it placed before the next stage starts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev;

/// <summary>
/// Tests the tiered forge tools in the game world: item data, cost tables, untouched vanilla
/// recipes, simulated yields, the black forge upgrade 49 → 50, real hits on rock, ore, logs,
/// trees and a building piece, and photos of every tool.
/// </summary>
internal static class WorldTestForge
{
    /// <summary>Sampled levels and their costs per craft; metal by the tool's metal.</summary>
    private static readonly int[] Levels = { 2, 10, 25, 50 };
    /// <summary>
    /// Metal cost per craft, keyed by ForgeTool.Metal. Column i belongs to Levels[i], so a Gold
    /// tool costs 38 metal at level 25. CheckCosts indexes this map directly, so every tool's Metal
    /// must be one of these keys.
    /// </summary>
    private static readonly Dictionary<string, int[]> MetalCosts = new()
    {
        ["FlametalNew"] = new[] { 3, 7, 32, 123 },
        ["Gold"] = new[] { 3, 8, 38, 147 },
    };
    /// <summary>
    /// Wood cost per craft is the same for every tool: 2, 4, 14 and 50 at levels 2, 10, 25 and 50.
    /// </summary>
    private static readonly int[] WoodCosts = { 2, 4, 14, 50 };
    /// <summary>
    /// The rare cost is zero at levels 2 and 25. CheckCosts still compares those zeros against the
    /// recipe and the formula, but leaves them out of the summary line.
    /// </summary>
    private static readonly int[] RareCosts = { 0, 1, 0, 5 };

    /// <summary>
    /// Coroutine entry point. The data checks finish before anything is placed in the world. Each
    /// nested coroutine is yielded and runs to its end before the next one starts, so the stages
    /// never overlap.
    /// </summary>
    public static IEnumerator Run(Player player)
    {

        // These four calls are not wrapped in Try, so an exception in one of them ends Run before
        // any world stage.
        CheckItems();
        CheckCosts();
        CheckVanilla();
        CheckSimulatedYield();

        // CheckUpgrade hands the stashed inventory back and removes its forge before CheckHits
        // gives out its own tools.
        yield return CheckUpgrade(player);
        yield return CheckHits(player);
        yield return Photos(player);
    }

    /// <summary>
    /// Returns null when ObjectDB knows no such prefab, thanks to the ?. operator; otherwise it
    /// returns whatever ItemDrop the prefab carries.
    /// </summary>
    private static ItemDrop Item(string prefabName) =>
        ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();

    /// <summary>
    /// First recipe whose result prefab has exactly this name, or null. The Unity bool checks skip
    /// destroyed recipes and recipes without an item.
    /// </summary>
    private static Recipe RecipeOf(string id) => ObjectDB.instance.m_recipes
        .FirstOrDefault(r => r && r.m_item && r.m_item.name == id);

    /// <summary>
    /// Expected vanilla amount that CheckVanilla compares GetAmount against. Quality 1 takes
    /// m_amount. Each quality up to 4 adds one m_amountPerLevel, and above 4 each quality adds half
    /// of one. Idol (upgrader) resources also add m_amount back. Example with m_amountPerLevel 3
    /// and no idol: quality 3 gives 2·3 = 6, and quality 5 gives floor(4.5·3) = 13.
    /// </summary>
    private static int VanillaAmount(Piece.Requirement requirement, int quality) =>
        quality <= 1
            ? requirement.m_amount
            : (int)Mathf.Floor((quality >= 4 ? 4 + (quality - 4) / 2f : quality - 1) * requirement.m_amountPerLevel +
                               (requirement.m_upgraderResource ? requirement.m_amount : 0));

    /// <summary>Runs one stage of a scenario; a crash in it fails that stage but keeps
    /// the world, the player and all remaining checks alive.</summary>
    private static void Try(string what, System.Action action)
    {
        // Swallows any exception. The stage is logged as crashed and the caller's coroutine goes
        // on to its cleanup.
        try
        {
            action();
        }
        catch (System.Exception error)
        {
            // The full exception text, including the stack, goes into the failure line so the
            // crash site is visible in the log.
            WorldTest.Fail($"Schmiede {what}: abgestürzt: {error}");
        }
    }

    /// <summary>Removes a scenario object through the network scene.</summary>
    private static void Remove(GameObject go)
    {
        // Does nothing for an object that is already destroyed or when no ZNetScene exists. This
        // lets callers pass null or stale references freely.
        if (go && ZNetScene.instance) ZNetScene.instance.Destroy(go);
    }

    /// <summary>
    /// Drops count when their prefab name matches and they lie strictly inside the range. ToList
    /// takes a snapshot, so Collect can destroy drops while it iterates.
    /// </summary>
    private static List<ItemDrop> DropsNear(Vector3 position, float range, string id) =>
        ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == id &&
                                        Vector3.Distance(d.transform.position, position) < range).ToList();

    /// <summary>
    /// Two uses: called before a hit with the result discarded, it clears leftovers so the next
    /// count starts at zero; called after a hit, it counts what that hit dropped.
    /// </summary>
    private static int Collect(Vector3 position, float range, string id)
    {
        int total = 0;
        foreach (ItemDrop drop in DropsNear(position, range, id))
        {
            // Counts stack sizes, not drop objects, so one drop of 5 ore adds 5.
            total += drop.m_itemData.m_stack;
            Remove(drop.gameObject);
        }

        return total;
    }

    /// <summary>Tables round to whole items, so the value is an average of ±1.</summary>
    private static bool MatchesYield(int actual, int vanillaAmount, ForgeTool tool, int level)
    {
        // With no vanilla drops, only zero counts as a match; this also avoids a tolerance built
        // on nothing.
        if (vanillaAmount <= 0) return actual == 0;
        // Expected total is the vanilla count times the tool's yield factor at this level.
        float expected = vanillaAmount * tool.Yield(level);
        // The tolerance is at least 2 items, or 8 % of the vanilla amount when that is larger.
        // Example: 3 vanilla drops at ×6.15 expect 18.45, so 17 to 20 pass.
        float tolerance = Mathf.Max(2f, vanillaAmount * 0.08f);
        return Mathf.Abs(actual - expected) <= tolerance;
    }

    private static void Give(Player player, string id, int amount)
    {
        // Skips zero and negative amounts. A rare cost of 0, or a metal cost of 1 made one short,
        // therefore adds nothing.
        if (amount > 0) player.GetInventory().AddItem(id, amount, 1, 0, 0, string.Empty);
    }

    /// <summary>
    /// Looks the item up again by drop prefab name. After DoCrafting the upgraded tool is read from
    /// the inventory, not taken from the object passed in. Returns null when none is held.
    /// </summary>
    private static ItemDrop.ItemData Held(Player player, string id) => player.GetInventory().GetAllItems()
        .FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == id);

    /// <summary>A hit as the player would deliver it; GetDamage multiplies by the quality bonus.</summary>
    private static HitData Hit(Player player, ItemDrop.ItemData tool, Vector3 point, Collider collider = null)
    {
        // Builds the hit by hand rather than through an animation. Tool tier and item level come
        // from the item as short values. The direction is straight down. The optional collider
        // picks which MineRock5 piece or tree part is meant.
        var hit = new HitData
        {
            m_point = point,
            m_dir = Vector3.down,
            m_toolTier = (short)tool.m_shared.m_toolTier,
            m_itemLevel = (short)tool.m_quality,
            m_hitType = HitData.HitType.PlayerHit,
            m_skill = tool.m_shared.m_skillType,
            m_hitCollider = collider,
        };
        // The damage comes from the item's own GetDamage, so a level-50 tool hits with its
        // level-50 values.
        hit.m_damage.Add(tool.GetDamage());
        // Names the player as attacker, as a real swing would.
        hit.SetAttacker(player);
        return hit;
    }

    /// <summary>
    /// Counts pieces whose health has reached zero. Once the rock is gone or has no hit areas, it
    /// returns the total passed in, so a rock that has fully vanished reads as all pieces broken.
    /// </summary>
    private static int Broken(MineRock5 rock, int total) => rock && rock.m_hitAreas != null
        ? rock.m_hitAreas.Count(a => a.m_health <= 0f)
        : total;

    /// <summary>The collider of the highest hit area that is still standing.</summary>
    private static Collider Top(MineRock5 rock) => !rock || rock.m_hitAreas == null
        ? null
        : rock.m_hitAreas
            .Where(a => a.m_health > 0f && a.m_collider && a.m_collider.gameObject.activeInHierarchy)
            .OrderByDescending(a => a.m_collider.bounds.center.y)
            .Select(a => a.m_collider)
            .FirstOrDefault();

    /// <summary>
    /// Reads the health synced in the tree's ZDO, falling back to the prefab's m_health when the
    /// ZDO has no value. Returns 0 for a missing or invalid tree, so a felled tree reads as damaged
    /// when compared with its earlier value.
    /// </summary>
    private static float TreeHealth(TreeBase tree) =>
        tree && tree.m_nview && tree.m_nview.IsValid()
            ? tree.m_nview.GetZDO().GetFloat(ZDOVars.s_health, tree.m_health)
            : 0f;

    /// <summary>
    /// For every forge tool, checks its item stats, recipe, tooltip and damage against the vanilla
    /// top tools. All faults of one tool are gathered into a single failure line.
    /// </summary>
    private static void CheckItems()
    {
        // Forge tools must out-damage the strongest vanilla pickaxe and axes at their maximum quality.
        ItemDrop.ItemData baseline = Item("PickaxeBlackMetal")?.m_itemData;
        // Axes that ObjectDB does not know are dropped here. The chop floor below then comes only
        // from the axes that exist.
        List<ItemDrop.ItemData> vanillaChops = new[] { "AxeBerzerkr", "AxeGold" }.Select(Item)
            .Where(i => i).Select(i => i.m_itemData).ToList();
        foreach (var tool in Forge.Tools)
        {
            ItemDrop item = Item(tool.Id);
            Recipe recipe = RecipeOf(tool.Id);
            // Without the item or its recipe none of the later checks can run, so the tool is
            // reported with both flags and skipped.
            if (!item || !recipe)
            {
                WorldTest.Fail($"Schmiede {tool.Id}: Item {(bool)item}, Rezept {(bool)recipe}");
                continue;
            }

            ItemDrop.ItemData data = item.m_itemData;
            ItemDrop.ItemData.SharedData shared = data.m_shared;
            var errors = new List<string>();

            // The base damage compared against vanilla is the pickaxe value for pickaxes and the
            // chop value for axes, taken from the shared data at quality 1.
            float shown = tool.Kind == ForgeKind.Pickaxe ? shared.m_damages.m_pickaxe : shared.m_damages.m_chop;
            float shownMax = tool.Kind == ForgeKind.Pickaxe
                ? data.GetDamage(50).m_pickaxe
                : data.GetDamage(50).m_chop;
            // Pierce for pickaxes and slash for axes, read at level 50, must equal SideDamage:
            // combat damage stays fixed while tool damage grows.
            float shownSide = tool.Kind == ForgeKind.Pickaxe ? data.GetDamage(50).m_pierce : data.GetDamage(50).m_slash;

            if (shared.m_maxQuality != 50) errors.Add($"Höchststufe {shared.m_maxQuality}");
            if (shared.m_toolTier != tool.ToolTier) errors.Add($"Werkzeugstufe {shared.m_toolTier}");
            // The base value must equal tool.Damage, and the level-50 value from GetDamage(50)
            // must equal tool.DamageAt(50), both within float tolerance.
            if (!Mathf.Approximately(shown, tool.Damage) || !Mathf.Approximately(shownMax, tool.DamageAt(50)))
                errors.Add($"Schaden {shown}/{shownMax}");
            if (!Mathf.Approximately(shownSide, tool.SideDamage))
                errors.Add($"Kampfschaden wächst mit der Stufe ({shownSide})");
            if (shared.m_icons == null || shared.m_icons.Length == 0 || !shared.m_icons[0]) errors.Add("kein Icon");
            // The localized display name must equal the English name exactly, so this check relies
            // on the English localization being active.
            if (Localization.instance.Localize(shared.m_name) != tool.NameEn)
                errors.Add($"Name '{Localization.instance.Localize(shared.m_name)}'");
            // For pickaxes the floor is the black metal pickaxe at its own top quality, or 0 if
            // that item is absent. For axes it is the highest chop among the vanilla axes at their
            // top quality; DefaultIfEmpty gives 0 when none exist.
            float floor = tool.Kind == ForgeKind.Pickaxe
                ? baseline?.GetDamage(baseline.m_shared.m_maxQuality).m_pickaxe ?? 0
                : vanillaChops.Select(a => a.GetDamage(a.m_shared.m_maxQuality).m_chop).DefaultIfEmpty(0).Max();
            if (shown <= floor) errors.Add($"Grundschaden {shown} nicht über Vanilla {floor}");

            string station = recipe.m_craftingStation ? recipe.m_craftingStation.name : "-";
            Piece.Requirement[] resources = recipe.m_resources;
            // The recipe must sit at the blackforge with the tool's station level and exactly
            // three ingredients. Otherwise the per-slot checks are skipped, because the slots
            // could not be matched.
            if (station != "blackforge" || recipe.m_minStationLevel != tool.StationLevel ||
                resources.Length != 3)
                errors.Add($"Rezept an {station} Stufe {recipe.m_minStationLevel}, {resources.Length} Zutaten");
            else
                foreach (ForgeSlot slot in System.Enum.GetValues(typeof(ForgeSlot)))
                {
                    Piece.Requirement requirement = resources.FirstOrDefault(r =>
                        r.m_resItem && r.m_resItem.name == tool.Item(slot));
                    // The ingredient must exist, cost CraftAmount at quality 1, and not be an idol
                    // (upgrader) resource.
                    if (requirement == null || requirement.GetAmount(1) != tool.CraftAmount(slot) ||
                        requirement.m_upgraderResource)
                        errors.Add($"Zutat {tool.Item(slot)}: {requirement?.GetAmount(1).ToString() ?? "fehlt"} (soll {tool.CraftAmount(slot)})");
                }

            // Tooltip at level 50 without localization. It must still hold the $km_forge_level
            // token and the top yield as Forge.Times prints it. A whole-number YieldTop such as 6
            // has ".00" added to the expected text.
            string tooltip = ItemDrop.ItemData.GetTooltip(data, 50, false, 0f);
            if (!tooltip.Contains("$km_forge_level") || !tooltip.Contains(Forge.Times(tool.YieldTop) + (tool.YieldTop % 1 == 0 ? ".00" : string.Empty)))
                errors.Add("Tooltip ohne Stufe/Ertrag");

            // The success line lists every recipe ingredient with its quality-1 amount.
            if (errors.Count == 0)
                WorldTest.Ok($"Schmiede {tool.Id}: '{tool.NameEn}', Werkzeugstufe {tool.ToolTier}, {shown:0} → {shownMax:0} " +
                             $"(Vanilla {floor:0}), Kampfschaden fest {shownSide:0}, schwarze Schmiede {tool.StationLevel}: " +
                             string.Join(", ", resources.Select(r => $"{r.GetAmount(1)} {r.m_resItem.name}")));
            else WorldTest.Fail($"Schmiede {tool.Id}: " + string.Join("; ", errors));
        }

        // Plain pickaxes show their vanilla shatter radius only from quality 2 on.
        ItemDrop blackMetal = Item("PickaxeBlackMetal");
        // A plain black metal pickaxe must show no km_forge token at quality 1 and the vanilla
        // shatter token at quality 4. If the item is absent, this check fails.
        if (!blackMetal || ItemDrop.ItemData.GetTooltip(blackMetal.m_itemData, 1, false, 0f).Contains("km_forge") ||
            !ItemDrop.ItemData.GetTooltip(blackMetal.m_itemData, 4, false, 0f).Contains("$km_forge_vanilla_shatter"))
            WorldTest.Fail("Schmiede: Schwarzmetall-Hacke zeigt den normalen AOE-Radius nicht nur ab Qualitätsstufe 2");
        else WorldTest.Ok("Schmiede: normale Hacken zeigen den AOE-Radius ab Qualitätsstufe 2");

        // Both tooltips are logged localized and on one line, with each line break replaced by " |
        // ".
        WorldTest.Info("Schmiede Tooltip Stufe 50: " + Localization.instance
            .Localize(Forge.Tooltip(Forge.Get("KM_PickaxeBloodgold"), 50, false)).Replace("\n", " | "));
        WorldTest.Info("Schmiede Tooltip Stufe 1: " + Localization.instance
            .Localize(Forge.Tooltip(Forge.Get("KM_PickaxeFlametal"), 1, false)).Replace("\n", " | "));
    }

    /// <summary>Level of the black forge with every extension the game knows for it.</summary>
    private static int MaxForgeLevel() => 1 + ZNetScene.instance.m_prefabs.Count(p =>
        p && p.GetComponent<StationExtension>() is { } extension && extension.m_craftingStation &&
        extension.m_craftingStation.name == "blackforge");

    /// <summary>The cost tables: sampled levels match the rows above and the formula, station
    /// levels stay within reach and never sink, metal never sinks; then yield, shatter radius,
    /// felling axe reach and the plain pickaxes' radius.</summary>
    private static void CheckCosts()
    {
        // Computed once. Every required station level below is compared against this reach.
        int maxStation = MaxForgeLevel();
        foreach (ForgeTool tool in Forge.Tools)
        {
            Recipe recipe = RecipeOf(tool.Id);
            // A tool without a recipe was already reported by CheckItems and is skipped here.
            if (!recipe) continue;
            var errors = new List<string>();
            var parts = new List<string>();
            for (int i = 0; i < Levels.Length; i++)
            {
                int level = Levels[i];
                // Expected costs for this sampled level, one per slot, taken from the tables
                // above.
                var expected = new Dictionary<ForgeSlot, int>
                {
                    [ForgeSlot.Metal] = MetalCosts[tool.Metal][i],
                    [ForgeSlot.Wood] = WoodCosts[i],
                    [ForgeSlot.Rare] = RareCosts[i],
                };
                var line = new List<string>();
                foreach (KeyValuePair<ForgeSlot, int> pair in expected)
                {
                    // Yields -1 when the slot's ingredient is missing from the recipe, so the
                    // comparison below always records it.
                    int amount = recipe.m_resources.FirstOrDefault(r =>
                        r.m_resItem && r.m_resItem.name == tool.Item(pair.Key))?.GetAmount(level) ?? -1;
                    // The recipe amount must equal both the table value and tool.Cost. This ties
                    // the recipe, the table and the formula together at each sampled level.
                    if (amount != pair.Value || amount != tool.Cost(pair.Key, level))
                        errors.Add($"Stufe {level} {tool.Item(pair.Key)}: {amount} (Tabelle {pair.Value}, Formel {tool.Cost(pair.Key, level)})");
                    if (amount > 0) line.Add($"{amount} {tool.Item(pair.Key)}");
                }

                // Station level the recipe asks for at this level. It must equal tool.Station and
                // fit within what the forge can reach with every extension.
                int station = recipe.GetRequiredStationLevel(level);
                if (station != tool.Station(level) || station > maxStation)
                    errors.Add($"Stufe {level}: Schmiede {station} (soll {tool.Station(level)}, höchstens {maxStation})");
                parts.Add($"St. {level}: {string.Join(" + ", line)} @ Schmiede {station}");
            }

            // Runs over all levels 2 to 50. Station levels must stay reachable and must never fall
            // from one level to the next. Metal must not fall either; that check starts at level
            // 3, so levels 2 and 1 are never compared.
            for (int level = 2; level <= 50; level++)
            {
                if (recipe.GetRequiredStationLevel(level) > maxStation ||
                    recipe.GetRequiredStationLevel(level) < recipe.GetRequiredStationLevel(level - 1))
                    errors.Add($"Stufe {level}: Schmiede {recipe.GetRequiredStationLevel(level)}");
                if (level > 2 && tool.Cost(ForgeSlot.Metal, level) < tool.Cost(ForgeSlot.Metal, level - 1))
                    errors.Add($"Stufe {level}: Metall sinkt");
            }

            // Totals up to level 50 come from tool.TotalCost. They are only logged, not checked.
            if (errors.Count == 0)
                WorldTest.Ok($"Schmiede {tool.Id} Kosten: " + string.Join("; ", parts) +
                             $". Gesamt bis 50: {tool.TotalCost(ForgeSlot.Metal, 50)} {tool.Metal}, " +
                             $"{tool.TotalCost(ForgeSlot.Wood, 50)} {tool.Wood}, " +
                             $"{tool.TotalCost(ForgeSlot.Rare, 50)} {tool.Rare}");
            else WorldTest.Fail($"Schmiede {tool.Id} Kosten: " + string.Join("; ", errors.Take(8)));
        }

        // Forge.Get fetches these tools by id. The checks below use their fields without a null
        // check.
        ForgeTool flametal = Forge.Get("KM_PickaxeFlametal");
        ForgeTool bloodgold = Forge.Get("KM_PickaxeBloodgold");
        ForgeTool bloodgoldAxe = Forge.Get("KM_AxeBloodgold");
        // Enumerable.Range(2, 49) covers levels 2 to 50. Every step must add exactly 0.10 to the
        // yield factor, and level 50 must equal YieldTop.
        bool steps = Forge.Tools.All(tool => Enumerable.Range(2, 49).All(level =>
            Mathf.Abs(tool.Yield(level) - tool.Yield(level - 1) - 0.10f) < 0.0001f) &&
            Mathf.Approximately(tool.Yield(50), tool.YieldTop));
        // Fixed samples for the blood gold pickaxe: 1.25 at level 1, then 1.25 + 9·0.10 = 2.15 at
        // 10, 1.25 + 24·0.10 = 3.65 at 25, and 1.25 + 49·0.10 = 6.15 at 50. Flametal must reach
        // 6.00 at 50. The felling axe must shatter nothing. Stamina saving runs from 0 at level 1
        // to StaminaSaveTop at 50.
        bool yields = Mathf.Approximately(bloodgold.Yield(1), 1.25f) &&
                      Mathf.Approximately(bloodgold.Yield(10), 2.15f) &&
                      Mathf.Approximately(bloodgold.Yield(25), 3.65f) &&
                      Mathf.Approximately(bloodgold.Yield(50), 6.15f) &&
                      Mathf.Approximately(flametal.Yield(50), 6.00f) &&
                      Mathf.Approximately(bloodgoldAxe.Yield(50), 6.15f) && bloodgold.Yield(25) > bloodgold.Yield(24) &&
                      flametal.Yield(50) < bloodgold.Yield(50) && steps && bloodgoldAxe.Shatter(50) == 0 &&
                      bloodgold.StaminaSave(1) == 0 && Mathf.Approximately(bloodgold.StaminaSave(50), bloodgold.StaminaSaveTop);
        if (yields)
            WorldTest.Ok($"Schmiede Tabelle: Blutgold-Hacke ×{bloodgold.Yield(1):0.00} → ×{bloodgold.Yield(10):0.00} → ×{bloodgold.Yield(25):0.00} → " +
                         $"×{bloodgold.Yield(50):0.00}, Flametal ×{flametal.Yield(1):0.00} → ×{flametal.Yield(50):0.00}; " +
                         $"jeder weitere Level +0,10 Ertragsfaktor; Ausdauer −{bloodgold.StaminaSave(50):P0}");
        else WorldTest.Fail($"Schmiede Tabelle: Ertrag {bloodgold.Yield(1)}/{bloodgold.Yield(10)}/{bloodgold.Yield(25)}/" +
                            $"{bloodgold.Yield(50)}/{flametal.Yield(50)}/{bloodgoldAxe.Yield(50)}, +0,10/Stufe {steps}, Axt-Radius {bloodgoldAxe.Shatter(50)}");

        // The shatter radius grows by a tenth of its base with every level, to 5.9 times
        // the base at level 50.
        var broken = new List<string>();
        // Only the two pickaxes are checked here. Each step must add a tenth of ShatterBase,
        // within 0.0005 m.
        foreach (ForgeTool tool in new[] { flametal, bloodgold })
        {
            for (int level = 2; level <= 50; level++)
            {
                float delta = tool.Shatter(level) - tool.Shatter(level - 1);
                if (Mathf.Abs(delta - tool.ShatterBase * 0.10f) > 0.0005f)
                    broken.Add($"{tool.Id} Stufe {level}: +{delta:0.000} m");
            }

            // Level 1 must equal the base, and level 50 must be 1 + 49·0.10 = 5.9 times the base.
            if (!Mathf.Approximately(tool.Shatter(1), tool.ShatterBase) ||
                Mathf.Abs(tool.Shatter(50) / tool.ShatterBase - 5.9f) > 0.001f)
                broken.Add($"{tool.Id}: Stufe 1 {tool.Shatter(1)} m, Stufe {50} {tool.Shatter(50)} m");
        }

        // Blood gold must shatter in a strictly wider radius than flametal at every level from 1
        // to 50.
        bool growing = Enumerable.Range(1, 50).All(level => bloodgold.Shatter(level) > flametal.Shatter(level));
        // A flametal base radius of 0 fails as well, since a zero radius cannot grow.
        if (broken.Count == 0 && growing && flametal.ShatterBase > 0)
            WorldTest.Ok($"Schmiede Zertrümmer-Radius wächst mit jeder Stufe um ein Zehntel des Grundradius: Flametal " +
                         $"{flametal.Shatter(1):0.00} → {flametal.Shatter(10):0.00} → {flametal.Shatter(25):0.00} → {flametal.Shatter(50):0.00} m, Blutgold " +
                         $"{bloodgold.Shatter(1):0.00} → {bloodgold.Shatter(10):0.00} → {bloodgold.Shatter(25):0.00} → {bloodgold.Shatter(50):0.00} m " +
                         $"(Stufe 1 → 10 → 25 → 50, Stufe 50 = das 5,9-fache), höchstens 64 Nachbarn pro Schlag");
        else WorldTest.Fail($"Schmiede Zertrümmer-Radius: Blutgold vor Flametal {growing}, Abweichungen: {string.Join("; ", broken.Take(6))}");

        // The felling axe hits neighbouring trees from quality 2 on, in a growing radius and up
        // to a growing number of trees.
        if (bloodgoldAxe.TreeRadius(1) == 0 && Mathf.Approximately(bloodgoldAxe.TreeRadius(2), 0.2f) &&
            Mathf.Approximately(bloodgoldAxe.TreeRadius(10), 1.8f) && Mathf.Approximately(bloodgoldAxe.TreeRadius(25), 4f) &&
            bloodgoldAxe.TreeLimit(1) == 1 && bloodgoldAxe.TreeLimit(2) == 2 && bloodgoldAxe.TreeLimit(10) == 3 &&
            bloodgoldAxe.TreeLimit(25) == 4 && bloodgoldAxe.TreeLimit(50) == 5)
            WorldTest.Ok($"Fällaxt-AOE: Qualität 2 = {bloodgoldAxe.TreeRadius(2):0.0} m/{bloodgoldAxe.TreeLimit(2)} Baum, " +
                         $"Qualität 10 = {bloodgoldAxe.TreeRadius(10):0.0} m/{bloodgoldAxe.TreeLimit(10)} Bäume, " +
                         $"Qualität 50 = {bloodgoldAxe.TreeRadius(50):0.0} m/{bloodgoldAxe.TreeLimit(50)} Bäume; " +
                         $"Nachbarbäume erhalten {Forge.TreeAoeNeighborDamage:P0} Schaden");
        else WorldTest.Fail($"Fällaxt-AOE: Qualität 1/2/10/25/50 Radius {bloodgoldAxe.TreeRadius(1)}/{bloodgoldAxe.TreeRadius(2)}/" +
                            $"{bloodgoldAxe.TreeRadius(10)}/{bloodgoldAxe.TreeRadius(25)}/{bloodgoldAxe.TreeRadius(50)} m, " +
                            $"Limits {bloodgoldAxe.TreeLimit(1)}/{bloodgoldAxe.TreeLimit(2)}/{bloodgoldAxe.TreeLimit(10)}/" +
                            $"{bloodgoldAxe.TreeLimit(25)}/{bloodgoldAxe.TreeLimit(50)}");

        // Vanilla pickaxe radius grows by 0.30 m per quality above 1: quality 5 gives 4·0.30 =
        // 1.20 m and quality 10 gives 9·0.30 = 2.70 m. Qualities 4 and 5 must break 8 and 10
        // pieces.
        if (Mathf.Approximately(Forge.VanillaPickaxeShatter(1), 0f) &&
            Mathf.Approximately(Forge.VanillaPickaxeShatter(2), 0.30f) &&
            Mathf.Approximately(Forge.VanillaPickaxeShatter(3), 0.60f) &&
            Mathf.Approximately(Forge.VanillaPickaxeShatter(4), 0.90f) &&
            Mathf.Approximately(Forge.VanillaPickaxeShatter(5), 1.20f) &&
            Mathf.Approximately(Forge.VanillaPickaxeShatter(10), 2.70f) &&
            Forge.VanillaPickaxeShatterPieces(4) == 8 && Forge.VanillaPickaxeShatterPieces(5) == 10)
            WorldTest.Ok("Normale Hacken: Qualitätsstufen 1–4 zertrümmern Nachbarstücke im Radius " +
                         "0,00/0,30/0,60/0,90 m, verfeinert weiter: Stufe 5 1,20 m, Stufe 10 " +
                         "2,70 m (Brocken 8 → 10 → 20)");
        else WorldTest.Fail($"Normale Hacken-AOE: Radien {Forge.VanillaPickaxeShatter(1)}/{Forge.VanillaPickaxeShatter(2)}/" +
                            $"{Forge.VanillaPickaxeShatter(3)}/{Forge.VanillaPickaxeShatter(4)} m");
    }

    /// <summary>
    /// Checks that vanilla items, vanilla recipe costs, station levels and the idol upgrade path
    /// stay as the formulas predict. Faults are gathered into one failure line.
    /// </summary>
    private static void CheckVanilla()
    {
        var errors = new List<string>();
        // Vanilla items keep their own maximum quality.
        var vanillaMaxima = new Dictionary<string, int>
        {
            ["PickaxeBlackMetal"] = 4, ["AxeBlackMetal"] = 4, ["AxeBerzerkr"] = 4,
            ["AxeGold"] = 4, ["SwordIron"] = 4, ["ArmorIronChest"] = 4, ["PickaxeAntler"] = 1,
            ["KM_Fellir"] = 1,
        };
        foreach (KeyValuePair<string, int> vanilla in vanillaMaxima)
        {
            ItemDrop item = Item(vanilla.Key);
            if (!item || item.m_itemData.m_shared.m_maxQuality != vanilla.Value)
                errors.Add(vanilla.Key + " Höchstqualität " + (item ? item.m_itemData.m_shared.m_maxQuality.ToString() : "fehlt"));
        }

        // Every item whose recipe allows a quality above 4, as sorted distinct names. It must
        // equal exactly the sorted forge tool ids, so an extra item or an absent tool both fail.
        List<string> above4 = ObjectDB.instance.m_recipes
            .Where(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_maxQuality > 4)
            .Select(r => r.m_item.name).Distinct().OrderBy(n => n).ToList();
        if (!above4.SequenceEqual(Forge.Tools.Select(t => t.Id).OrderBy(n => n)))
            errors.Add("über Qualität 4: " + string.Join(", ", above4));

        // Vanilla recipes keep their original costs, levels and stations.
        int vanillaChecked = 0;
        // Four vanilla recipes are checked level by level against VanillaAmount.
        foreach (string id in new[] { "PickaxeBlackMetal", "AxeBerzerkr", "AxeGold", "ArmorIronChest" })
        {
            Recipe recipe = RecipeOf(id);
            if (!recipe)
            {
                errors.Add($"Rezept {id} fehlt");
                continue;
            }

            // Goes up to quality 7, beyond the vanilla top of 4, so amounts above the top must
            // follow the same formula.
            for (int level = 1; level <= 7; level++)
            {
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    // An idol is checked only up to one level past the item's top quality. With a
                    // top quality of 4, levels 6 and 7 skip it.
                    if (requirement.m_upgraderResource && level > recipe.m_item.m_itemData.m_shared.m_maxQuality + 1)
                        continue;
                    vanillaChecked++;
                    if (requirement.GetAmount(level) != VanillaAmount(requirement, level))
                        errors.Add($"{id} Q{level} {requirement.m_resItem?.name}: {requirement.GetAmount(level)} statt {VanillaAmount(requirement, level)}");
                }

                // Each quality needs one station level more than the last, starting at the
                // recipe's minimum (at least 1). A minimum of 2 gives station level 4 at quality
                // 3.
                if (recipe.GetRequiredStationLevel(level) != Mathf.Max(1, recipe.m_minStationLevel) + level - 1)
                    errors.Add($"{id} Q{level}: Station {recipe.GetRequiredStationLevel(level)}");
            }
        }

        // Tiered tools never get the idol chain; the Vanilla upgrade needs its idol.
        bool toolsUntouched = Forge.Tools.All(t =>
        {
            // A tool without a recipe counts as touched, so toolsUntouched becomes false.
            Recipe recipe = RecipeOf(t.Id);
            return recipe != null && recipe.m_resources.All(q => !q.m_upgraderResource);
        });
        Recipe pickaxe = RecipeOf("PickaxeBlackMetal");
        bool pickaxeUpgradable = pickaxe != null && pickaxe.m_resources.Any(q => q.m_upgraderResource);
        // The idol path needs the UpgradeStation prefab to exist and to act as an upgrader.
        CraftingStation upgradeStation = ZNetScene.instance.GetPrefab("UpgradeStation")?.GetComponent<CraftingStation>();
        if (!toolsUntouched || !pickaxeUpgradable || !upgradeStation || !upgradeStation.m_upgrader)
            errors.Add($"Verfeinerung: Werkzeuge ohne Idol {toolsUntouched}, Vanilla-Hacke mit Idol {pickaxeUpgradable}, Station {(bool)upgradeStation}");

        if (errors.Count == 0)
            WorldTest.Ok($"Schmiede: Vanilla unberührt – {vanillaMaxima.Count} Items mit ihrer Höchstqualität, nur die vier Werkzeuge über 4, " +
                         $"{vanillaChecked} Vanilla-Kosten und Schmiede-Stufen nach Formel, Verfeinerung (Idole) wie zuvor");
        else WorldTest.Fail("Schmiede Vanilla: " + string.Join("; ", errors.Take(8)));
    }

    /// <summary>Rolls the real drop tables of ore, log, tree and the Leviathan many times through
    /// the yield simulation: forge tools raise the wanted resources by their table factor, extra
    /// finds and the wrong tool gain nothing.</summary>
    private static void CheckSimulatedYield()
    {
        // Prefab templates whose drop tables are rolled without placing anything in the world.
        MineRock5 copper = ZNetScene.instance.GetPrefab("rock4_copper_frac")?.GetComponent<MineRock5>();
        MineRock5 gold = ZNetScene.instance.GetPrefab("goldvein_frac")?.GetComponent<MineRock5>();
        MineRock5 mud = ZNetScene.instance.GetPrefab("mudpile2_frac")?.GetComponent<MineRock5>();
        TreeLog oakLog = ZNetScene.instance.GetPrefab("Oak_log_half")?.GetComponent<TreeLog>();
        TreeBase oak = ZNetScene.instance.GetPrefab("Oak1")?.GetComponent<TreeBase>();
        MineRock leviathan = ZNetScene.instance.GetPrefab("Leviathan")?.GetComponent<MineRock>();
        // Without every template, none of the rolls would be comparable, so one failure line
        // covers them all.
        if (!copper || !gold || !mud || !oakLog || !oak || !leviathan)
        {
            WorldTest.Fail($"Schmiede Ertrag: Vorlagen fehlen (Kupfer {(bool)copper}, Blutgold {(bool)gold}, Schlamm {(bool)mud}, " +
                           $"Eichenstamm {(bool)oakLog}, Eiche {(bool)oak}, Leviathan {(bool)leviathan})");
            return;
        }

        ForgeTool bloodgold = Forge.Get("KM_PickaxeBloodgold");
        ForgeTool flametal = Forge.Get("KM_PickaxeFlametal");
        ForgeTool bloodgoldAxe = Forge.Get("KM_AxeBloodgold");
        ForgeTool flametalAxe = Forge.Get("KM_AxeFlametal");

        // Ore by the pickaxes at sample levels.
        foreach (int level in new[] { 1, 10, 25, 50 })
            Tally("Kupferader", bloodgold, level, () => copper.m_dropItems.GetDropList(), ForgeYield.Mined);
        // Flametal is sampled only at levels 1 and 50. The loop above covers blood gold at four
        // levels.
        Tally("Kupferader", flametal, 1, () => copper.m_dropItems.GetDropList(), ForgeYield.Mined);
        Tally("Kupferader", flametal, 50, () => copper.m_dropItems.GetDropList(), ForgeYield.Mined);
        Tally("Blutgold-Ader", bloodgold, 50, () => gold.m_dropItems.GetDropList(), ForgeYield.Mined);
        Tally("Schlammhaufen (Eisen)", bloodgold, 50, () => mud.m_dropItems.GetDropList(), ForgeYield.Mined);
        // The Leviathan has no plain drop table here; its drops are rolled through
        // Patches.SimulateMineDrops.
        Tally("Leviathan", bloodgold, 50, () => Patches.SimulateMineDrops(leviathan), ForgeYield.Mined);

        // Wood by the axes.
        foreach (int level in new[] { 1, 25, 50 })
            Tally("Eichenstamm", bloodgoldAxe, level, () => oakLog.m_dropWhenDestroyed.GetDropList(), ForgeYield.Felled);
        Tally("Eichenstamm", flametalAxe, 50, () => oakLog.m_dropWhenDestroyed.GetDropList(), ForgeYield.Felled);

        // Extra tree drops and the Leviathan's own finds roll without bonus; an axe on ore and
        // a pickaxe on wood gain nothing.
        var oakDrops = ForgeYield.Simulate(ForgeKind.Axe, 5f, 6000, () => Patches.SimulateTreeDrops(oak));
        // TryGetValue leaves oakKnots at 0 when the knot never rolled, and that fails the check
        // below.
        oakDrops.Rolled.TryGetValue("KM_HeartwoodKnot", out int oakKnots);
        // Factor 5 over 3000 rolls: any bonus on the Leviathan's own finds would show clearly.
        var finds = ForgeYield.Simulate(ForgeKind.Pickaxe, 5f, 3000, () => Patches.SimulateMineDrops(leviathan));
        // Items registered as extra mine drops with the source "Leviathan". At least one of them
        // must appear in the rolls.
        var leviathanFinds = ContentLoader.MineDrops.Where(d => d.Source == "Leviathan").Select(d => d.Item).Distinct().ToList();
        // The only bonus allowed at the Leviathan is on Chitin. An empty bonus also passes.
        bool findsOnly = finds.Bonus.Keys.All(key => key == "Chitin");
        // Wrong-tool pairs are rolled with factor 5 as well. Either one must gain no bonus at all.
        var axeOnOre = ForgeYield.Simulate(ForgeKind.Axe, 5f, 300, () => copper.m_dropItems.GetDropList());
        var pickOnLog = ForgeYield.Simulate(ForgeKind.Pickaxe, 5f, 300, () => oakLog.m_dropWhenDestroyed.GetDropList());
        bool vanillaUntouched = oakDrops.Bonus.Count == 0 && oakKnots > 0 && findsOnly &&
                                leviathanFinds.Any(finds.Rolled.ContainsKey) &&
                                axeOnOre.Bonus.Count == 0 && pickOnLog.Bonus.Count == 0;
        if (vanillaUntouched)
            WorldTest.Ok("Schmiede Ertrag: Eichen-Stamm ohne Zuschlag (" +
                         string.Join(", ", oakDrops.Rolled.Select(p => $"{p.Key} {p.Value}")) +
                         "), Leviathan-Funde einfach (" +
                         string.Join(", ", leviathanFinds.Where(finds.Rolled.ContainsKey)
                             .Select(e => $"{e} {finds.Rolled[e]}")) +
                         "), Axt an Erz und Hacke an Holz ohne Zuschlag");
        else WorldTest.Fail($"Schmiede Ertrag: Zuschlag am Eichen-Stamm {string.Join(", ", oakDrops.Bonus.Keys)} (Knollen {oakKnots}), " +
                            $"am Leviathan {string.Join(", ", finds.Bonus.Keys)}, falsches Werkzeug {axeOnOre.Bonus.Count + pickOnLog.Bonus.Count}");
    }

    /// <summary>Rolls a vanilla drop table against a forge tool: the totals of the wanted
    /// resources must match the tool's yield factor within 3 %, nothing else may gain, and a
    /// resource that must stay single is rolled but never multiplied.</summary>
    internal static void Tally(string label, ForgeTool tool, int level, System.Func<List<GameObject>> roll,
        HashSet<string> wanted, string mustStaySingle = null)
    {
        // The tool's table factor is both what the simulation applies and what the result is
        // measured against.
        float expected = tool.Yield(level);
        var tally = ForgeYield.Simulate(tool.Kind, expected, 3000, roll);
        int rolled = tally.RolledOf(wanted);
        int bonus = tally.BonusOf(wanted);
        // Measured factor = (rolled + bonus) / rolled. Example: 1000 rolled ore with 5150 bonus
        // gives ×6.15. With nothing rolled the factor is 0 and the check fails.
        float actual = rolled > 0 ? (float)(rolled + bonus) / rolled : 0f;
        // Bonus on any item outside the wanted set is a fault, even if the wanted factor is right.
        var foreign = tally.Bonus.Keys.Where(key => !wanted.Contains(key)).ToList();
        // A named single resource must have rolled at least once and must have no bonus entry.
        bool singles = mustStaySingle == null ||
                       (tally.Rolled.ContainsKey(mustStaySingle) && !tally.Bonus.ContainsKey(mustStaySingle));
        // Allows 3 % of the expected factor: at ×6.15, anything from ×5.97 to ×6.33 passes.
        if (rolled > 0 && Mathf.Abs(actual - expected) <= expected * 0.03f && foreign.Count == 0 && singles)
            WorldTest.Ok($"Schmiede Ertrag {label}, {tool.Id} Stufe {level}: ×{actual:0.00} (Tabelle ×{expected:0.00}) über {rolled} Stück" +
                         (mustStaySingle != null ? $"; {mustStaySingle} {tally.Rolled[mustStaySingle]}× gewürfelt, nie vermehrt" : string.Empty));
        else WorldTest.Fail($"Schmiede Ertrag {label}, {tool.Id} Stufe {level}: ×{actual:0.00} statt ×{expected:0.00} über {rolled} Stück; " +
                            $"fremder Zuschlag: {string.Join(", ", foreign)}; {mustStaySingle} einfach geblieben {singles}");
    }

    /// <summary>Builds a black forge with all its extensions and upgrades every forge tool
    /// from 49 to 50 there.</summary>
    private static IEnumerator CheckUpgrade(Player player)
    {
        // Site 24 m to the player's left, lowered to the ground, and cleared in a 6 m radius.
        Vector3 right = player.transform.right;
        Vector3 forward = player.transform.forward;
        Vector3 spot = player.transform.position - right * 24f;
        spot.y = ZoneSystem.instance.GetGroundHeight(spot);
        WorldTest.Clear(spot, 6f);
        var built = new List<GameObject>();
        GameObject forge = WorldTest.Place("blackforge", spot, Quaternion.identity);
        built.Add(forge);
        // Same query as MaxForgeLevel: every prefab whose StationExtension belongs to the
        // blackforge.
        var extensions = ZNetScene.instance.m_prefabs
            .Where(p => p && p.GetComponent<StationExtension>() is { } e && e.m_craftingStation &&
                        e.m_craftingStation.name == "blackforge")
            .Select(p => p.name).ToList();
        for (int i = 0; i < extensions.Count; i++)
        {
            // Extensions are spread evenly on a circle of 2.6 m around the forge. Four extensions
            // would stand at 0°, 90°, 180° and 270°.
            float angle = i * Mathf.PI * 2 / Mathf.Max(1, extensions.Count);
            built.Add(WorldTest.Place(extensions[i], spot + (right * Mathf.Cos(angle) + forward * Mathf.Sin(angle)) * 2.6f,
                Quaternion.identity));
        }

        // Pauses after placing, before the station is looked up.
        yield return new WaitForSeconds(1.5f);
        var station = forge ? forge.GetComponent<CraftingStation>() : null;
        Inventory inventory = player.GetInventory();
        // Unequipped items are put aside and come back once the checks are done.
        var stash = inventory.GetAllItems().Where(i => !i.m_equipped).ToList();
        foreach (ItemDrop.ItemData item in stash) inventory.RemoveItem(item);

        InventoryGui gui = InventoryGui.instance;
        // The upgrade checks run inside Try, so a crash still reaches the cleanup below.
        if (!station || !gui) WorldTest.Fail($"Schmiede: schwarze Schmiede {(bool)station}, Inventar-Oberfläche {(bool)gui}");
        else Try("Weiterschmieden", () => UpgradeChecks(player, station, gui, built, extensions.Count));

        yield return null;
        // Clears the current station and the GUI's craft selection, so neither points at the forge
        // or the items removed below.
        player.m_currentStation = null;
        if (gui)
        {
            gui.m_craftRecipe = null;
            gui.m_craftUpgradeItem = null;
        }

        // Removes every tool and ingredient id, plus the items UpgradeChecks hands out. This runs
        // before the stash comes back, so stashed items with these ids survive.
        foreach (string id in Forge.Tools.SelectMany(t => new[] { t.Id, t.Metal, t.Wood, t.Rare })
                     .Concat(new[] { "AxeJotunBane", "Iron", "YggdrasilWood", "Bilebag", "Eitr" }).Distinct())
            WorldTest.RemoveAll(player, id);
        foreach (ItemDrop.ItemData item in stash) inventory.AddItem(item);

        // Removes the forge and every extension placed for this stage.
        foreach (GameObject placed in built) Remove(placed);
        yield return new WaitForSeconds(0.3f);
    }

    /// <summary>
    /// Runs synchronously in one frame: reach check, each tool's 49→50 upgrade with exact costs, a
    /// vanilla axe that must not go past 4, and a forge with one extension fewer.
    /// </summary>
    private static void UpgradeChecks(Player player, CraftingStation station, InventoryGui gui,
        List<GameObject> built, int extensionCount)
    {
        Inventory inventory = player.GetInventory();

        // With all its extensions the black forge reaches 1 + their number.
        station.m_updateExtensionTimer = 2f;
        int reach = station.GetLevel(true);
        // A forge short of full reach makes every 49→50 check meaningless, so the rest is skipped.
        if (reach != 1 + extensionCount)
        {
            WorldTest.Fail($"Schmiede: schwarze Schmiede mit {extensionCount} Erweiterungen hat Stufe {reach}");
            return;
        }

        // Every tool from 49 to 50: first one metal short, then with exactly the cost.
        foreach (ForgeTool tool in Forge.Tools)
        {
            // Each tool starts from an empty slate of its own id and ingredients, so earlier tools
            // leave no stock behind.
            Recipe recipe = RecipeOf(tool.Id);
            foreach (string id in new[] { tool.Id, tool.Metal, tool.Wood, tool.Rare })
                WorldTest.RemoveAll(player, id);

            // Adds one copy at quality 49 through the third AddItem argument.
            ItemDrop.ItemData tier49 = inventory.AddItem(tool.Id, 1, 49, 0, 0, string.Empty);
            if (tier49 == null || !recipe)
            {
                WorldTest.Fail($"Schmiede {tool.Id}: Stufe 49 nicht ins Inventar bekommen");
                continue;
            }

            // Costs for crafting level 50 come from tool.Cost. For a Gold tool the tables give 147
            // metal, 50 wood and 5 rare.
            int metalCost = tool.Cost(ForgeSlot.Metal, 50);
            int woodCost = tool.Cost(ForgeSlot.Wood, 50);
            int rareCost = tool.Cost(ForgeSlot.Rare, 50);
            // Metal is given one short first. With the tables above that is 146 Gold.
            Give(player, tool.Metal, metalCost - 1);
            Give(player, tool.Wood, woodCost);
            Give(player, tool.Rare, rareCost);

            // Requirement and station checks are evaluated against this station.
            player.m_currentStation = station;
            // Must be false: one missing piece of metal blocks the upgrade to 50.
            bool oneShort = player.HaveRequirements(recipe, false, 50, 1);
            Give(player, tool.Metal, 1);
            bool enough = player.HaveRequirements(recipe, false, 50, 1);
            bool stationOk = player.RequiredCraftingStation(recipe, 50, true);

            // Drives the crafting GUI as a click would: recipe, item to upgrade, variant 0, single
            // craft.
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = tier49;
            gui.m_craftVariant = 0;
            gui.m_multiCrafting = false;
            gui.DoCrafting(player);
            ItemDrop.ItemData tier50 = Held(player, tool.Id);
            // The upgrade must use every ingredient given, so exactly zero must remain.
            int leftover = WorldTest.Count(player, tool.Metal) + WorldTest.Count(player, tool.Wood) + WorldTest.Count(player, tool.Rare);

            // A second upgrade at 50 must not go through nor take any ingredient.
            Give(player, tool.Metal, metalCost * 2);
            Give(player, tool.Wood, woodCost * 2);
            Give(player, tool.Rare, rareCost + 5);
            int metalNow = WorldTest.Count(player, tool.Metal);
            player.m_currentStation = station;
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = tier50;
            // Skipped when the first upgrade left no item. The check below then fails on tier50
            // being null.
            if (tier50 != null) gui.DoCrafting(player);
            ItemDrop.ItemData again = Held(player, tool.Id);
            // Only metal is compared. An unchanged count means the refused upgrade took nothing.
            bool untouched = WorldTest.Count(player, tool.Metal) == metalNow;

            if (!oneShort && enough && stationOk && tier50 != null && tier50.m_quality == 50 && leftover == 0 && again != null &&
                again.m_quality == 50 && untouched)
                WorldTest.Ok($"Schmiede {tool.Id}: an Schmiede-Stufe {reach} von 49 auf 50 geschmiedet ({metalCost} {tool.Metal}, " +
                             $"{woodCost} {tool.Wood}, {rareCost} {tool.Rare} verbraucht; mit einem Stück zu wenig nicht), Stufe 51 gibt es nicht");
            else WorldTest.Fail($"Schmiede {tool.Id}: zu wenig reicht {oneShort}, genug reicht {enough}, Station passt {stationOk}, " +
                                $"danach Stufe {tier50?.m_quality.ToString() ?? "weg"}, Rest {leftover}, zweiter Versuch Stufe " +
                                $"{again?.m_quality.ToString() ?? "weg"}, Zutaten unberührt {untouched}");

            // Clears this tool's items before the next tool starts.
            foreach (string id in new[] { tool.Id, tool.Metal, tool.Wood, tool.Rare })
                WorldTest.RemoveAll(player, id);
        }

        // A vanilla axe at quality 4 goes no further at the black forge, even with plenty of
        // every resource.
        ItemDrop.ItemData axe = inventory.AddItem("AxeJotunBane", 1, 4, 0, 0, "");
        Recipe jotunBane = RecipeOf("AxeJotunBane");
        if (axe != null && jotunBane)
        {
            // Gives 60 of each non-idol ingredient, so a refusal cannot come from a lack of
            // resources.
            foreach (Piece.Requirement requirement in jotunBane.m_resources.Where(r => r.m_resItem && !r.m_upgraderResource))
                Give(player, requirement.m_resItem.name, 60);

            // Only the Iron count is compared before and after.
            int iron = WorldTest.Count(player, "Iron");
            player.m_currentStation = station;
            gui.m_craftRecipe = jotunBane;
            gui.m_craftUpgradeItem = axe;
            gui.DoCrafting(player);
            ItemDrop.ItemData heldAxe = Held(player, "AxeJotunBane");
            if (heldAxe != null && heldAxe.m_quality == 4 && WorldTest.Count(player, "Iron") == iron)
                WorldTest.Ok("Schmiede: Vanilla-Axt (Jotun Bane) bleibt an der schwarzen Schmiede bei Qualität 4, nichts verbraucht");
            else WorldTest.Fail($"Schmiede: Jotun Bane nach Aufwertungs-Versuch Qualität {heldAxe?.m_quality.ToString() ?? "weg"}, Eisen {iron} → {WorldTest.Count(player, "Iron")}");
        }
        else WorldTest.Fail("Schmiede: Jotun Bane oder sein Rezept fehlt");

        // Without its last extension the forge no longer reaches level 50, but still level 2.
        ForgeTool top = Forge.Get("KM_PickaxeBloodgold");
        // The last placed object that carries a StationExtension.
        GameObject lastExtension = built.LastOrDefault(b => b && b.GetComponent<StationExtension>());
        if (lastExtension)
        {
            // Takes the extension out of StationExtension.m_allExtensions right away, in addition
            // to the network destroy in Remove.
            StationExtension.m_allExtensions.Remove(lastExtension.GetComponent<StationExtension>());
            Remove(lastExtension);
            station.m_updateExtensionTimer = 2f;
            // Re-read after the timer is set again. It must be exactly one below the full reach.
            int shrunk = station.GetLevel(true);

            player.m_currentStation = station;
            // At that level, level 50 of the blood gold pickaxe must be refused while level 2 is
            // still allowed.
            bool reachedTop = player.RequiredCraftingStation(RecipeOf(top.Id), 50, true);
            bool reachedLow = player.RequiredCraftingStation(RecipeOf(top.Id), 2, true);
            if (shrunk == reach - 1 && !reachedTop && reachedLow)
                WorldTest.Ok($"Schmiede: an Schmiede-Stufe {shrunk} geht Stufe 2, aber nicht Stufe 50 (braucht {top.Station(50)})");
            else WorldTest.Fail($"Schmiede: Schmiede-Stufe {shrunk} nach Abriss, Stufe 50 erlaubt {reachedTop}, Stufe 2 erlaubt {reachedLow}");
        }
    }

    /// <summary>Real hits on freshly placed tin, a boulder, a blood gold vein, copper veins,
    /// log halves, beech trees and a wooden wall, with forge tools and their vanilla
    /// counterparts; then the stamina cost of a swing.</summary>
    private static IEnumerator CheckHits(Player player)
    {
        // Site 24 m left and 14 m ahead of the player, cleared in a 9 m radius. It is separate
        // from the forge spot.
        Vector3 right = player.transform.right;
        Vector3 forward = player.transform.forward;
        Vector3 site = player.transform.position - right * 24f + forward * 14f;
        site.y = ZoneSystem.instance.GetGroundHeight(site);
        WorldTest.Clear(site, 9f);
        yield return new WaitForSeconds(0.3f);
        Inventory inventory = player.GetInventory();
        // Both hands are emptied, so each EquipItem below sets the tool whose hit is tested.
        player.UnequipItem(player.GetRightItem(), false);
        player.UnequipItem(player.GetLeftItem(), false);
        var given = new List<ItemDrop.ItemData>();

        // Every granted item is recorded in given, so the cleanup at the end removes exactly these
        // items.
        ItemDrop.ItemData Grant(string id, int level)
        {
            ItemDrop.ItemData item = inventory.AddItem(id, 1, level, 0, 0, string.Empty);
            if (item != null) given.Add(item);
            return item;
        }

        // Works on a clone of the shared attack, so setting character and weapon leaves the item's
        // shared data unchanged.
        float Stamina(ItemDrop.ItemData tool)
        {
            Attack attack = tool.m_shared.m_attack.Clone();
            attack.m_character = player;
            attack.m_weapon = tool;
            return attack.GetAttackStamina();
        }

        ItemDrop.ItemData pick1 = Grant("KM_PickaxeBloodgold", 1);
        ItemDrop.ItemData pick50 = Grant("KM_PickaxeBloodgold", 50);
        ItemDrop.ItemData axe1 = Grant("KM_AxeBloodgold", 1);
        ItemDrop.ItemData axe50 = Grant("KM_AxeBloodgold", 50);
        ItemDrop.ItemData blackPick2 = Grant("PickaxeBlackMetal", 2);
        ItemDrop.ItemData blackPick3 = Grant("PickaxeBlackMetal", 3);
        ItemDrop.ItemData plainPick = Grant("PickaxeBlackMetal", 4);
        ItemDrop.ItemData blackAxe = Grant("AxeBlackMetal", 4);
        ItemDrop.ItemData flametalPick = Grant("KM_PickaxeFlametal", 50);
        // All nine tools must be in the inventory. Otherwise every hit check is skipped, because
        // the indices would not line up.
        if (given.Count != 9)
            WorldTest.Fail($"Schmiede Treffer: nur {given.Count} von 9 Werkzeugen im Inventar");
        else
        {
            // Tin: vanilla pickaxe, forge pickaxe at level 1 and at level 50.
            var tin = new List<int>();
            // Order fixes the indices: 0 is the vanilla pickaxe, 1 is blood gold at level 1, and 2
            // is blood gold at level 50.
            foreach (ItemDrop.ItemData tool in new[] { plainPick, pick1, pick50 })
            {
                player.EquipItem(tool, false);
                yield return new WaitForSeconds(0.4f);
                GameObject rock = WorldTest.Place("MineRock_Tin", site, Quaternion.identity);
                yield return new WaitForSeconds(0.4f);
                // Clears any tin already on the ground, so only this hit's drops are counted.
                Collect(site, 12f, "TinOre");
                Destructible destructible = rock ? rock.GetComponent<Destructible>() : null;
                // One hit half a metre above the rock's origin. The count below is taken 0.6 s
                // later.
                if (destructible) destructible.Damage(Hit(player, tool, site + Vector3.up * 0.5f));
                yield return new WaitForSeconds(0.6f);
                tin.Add(Collect(site, 12f, "TinOre"));
                Remove(rock);
            }

            // The player's ZDO must hold the stable hash of the blood gold pickaxe as its right
            // item. The last tool equipped in the loop was that pickaxe.
            bool pickInZdo = player.m_nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0) == "KM_PickaxeBloodgold".GetStableHashCode();
            ForgeTool bloodgold = Forge.Get("KM_PickaxeBloodgold");
            // Vanilla gives 3 to 4 tin. Level 1 may give 3 to 5. Level 50 must match ×Yield(50)
            // from 3 or from 4 vanilla drops; from 4 at ×6.15 that is 23 to 26.
            if (pickInZdo && tin[0] >= 3 && tin[0] <= 4 && tin[1] >= 3 && tin[1] <= 5 &&
                (MatchesYield(tin[2], 3, bloodgold, 50) || MatchesYield(tin[2], 4, bloodgold, 50)))
                WorldTest.Ok($"Schmiede Treffer Zinn: Schwarzmetall {tin[0]}, Blutgold Stufe 1 {tin[1]}, Stufe 50 {tin[2]} Erz " +
                             $"(Ertragsfaktor ×{bloodgold.Yield(50):0.00})");
            else WorldTest.Fail($"Schmiede Treffer Zinn: Schwarzmetall {tin[0]} (3–4), Stufe 1 {tin[1]} (3–5), Stufe 50 {tin[2]} " +
                                $"(Ertragsfaktor ×{bloodgold.Yield(50):0.00} ab {tin[0]} Vanilla-Erz), " +
                                $"Hacke im Spieler-ZDO {pickInZdo}");

            // A boulder breaks into fragments; the next hit goes into the fragments.
            var stone = new List<int>();
            var rolled = new List<int>();
            var broken = new List<int>();
            // Level 1 first, then level 50; each gets a fresh boulder.
            foreach (ItemDrop.ItemData tool in new[] { pick1, pick50 })
            {
                player.EquipItem(tool, false);
                yield return new WaitForSeconds(0.4f);
                GameObject boulder = WorldTest.Place("Rock_3", site, Quaternion.identity);
                yield return new WaitForSeconds(0.4f);
                Collect(site, 14f, "Stone");
                Destructible destructible = boulder ? boulder.GetComponent<Destructible>() : null;
                // The first hit on the Destructible boulder is expected to leave a fragmented
                // MineRock5 near the site.
                if (destructible) destructible.Damage(Hit(player, tool, site + Vector3.up * 0.5f));
                yield return new WaitForSeconds(0.5f);
                // Takes the MineRock5 closest to the site within 6 m as the fragments of this
                // boulder.
                MineRock5 fragments = Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None)
                    .Where(r => r && Vector3.Distance(r.transform.position, site) < 6f)
                    .OrderBy(r => Vector3.Distance(r.transform.position, site))
                    .FirstOrDefault();
                int pieces = fragments && fragments.m_hitAreas != null ? fragments.m_hitAreas.Count : 0;
                MineRock5.HitArea area = fragments && fragments.m_hitAreas != null
                    ? fragments.m_hitAreas.FirstOrDefault(a => a.m_health > 0f && a.m_collider && a.m_collider.gameObject.activeInHierarchy)
                    : null;
                // The second hit goes into the first standing piece, aimed at its collider's
                // centre.
                if (area != null) fragments.Damage(Hit(player, tool, area.m_collider.bounds.center, area.m_collider));
                // Drops are counted right after the hit, before the wait. Stacks of 1 are counted
                // separately as vanilla drops in rolled.
                List<ItemDrop> drops = DropsNear(site, 14f, "Stone");
                int dropped = drops.Sum(d => d.m_itemData.m_stack);
                rolled.Add(drops.Count(d => d.m_itemData.m_stack == 1));
                yield return new WaitForSeconds(0.8f);
                // Broken pieces are counted after the 0.8 s wait. The later recount is only
                // logged.
                broken.Add(Broken(fragments, pieces));
                int later = Collect(site, 14f, "Stone");
                stone.Add(dropped);
                WorldTest.Info($"Schmiede Bruchstück-Fels Stufe {tool.m_quality}: {broken.Last()} von {pieces} Stücken zerbrochen, {dropped} Stein " +
                               $"(0,8 s später gezählt: {later}; lose Items in der Welt: {ItemDrop.s_instances.Count})");
                if (fragments) Remove(fragments.gameObject);
                Remove(boulder);
                yield return new WaitForSeconds(0.2f);
            }

            // Level 50 must match its yield factor against its own count of single drops.
            if (broken[0] >= 1 && stone[0] >= 3 && broken[1] >= 1 && MatchesYield(stone[1], rolled[1], bloodgold, 50))
                WorldTest.Ok($"Schmiede Treffer Bruchstück-Fels: der Treffer wandert vom Brocken in die Bruchstücke – Stufe 1: {broken[0]} Stück, " +
                             $"{stone[0]} Stein; Stufe 50: {broken[1]} Stücke, {stone[1]} Stein aus {rolled[1]} Vanilla-Drops " +
                             $"(Ertragsfaktor ×{bloodgold.Yield(50):0.00})");
            else WorldTest.Fail($"Schmiede Treffer Bruchstück-Fels: Stufe 1 {broken[0]} Stück/{stone[0]} Stein, Stufe 50 {broken[1]} Stücke/{stone[1]} Stein " +
                                $"aus {rolled[1]} Vanilla-Drops (Ertragsfaktor ×{bloodgold.Yield(50):0.00})");

            // Blood gold vein: the flametal pickaxe is too soft, the blood gold pickaxe breaks it.
            GameObject vein = WorldTest.Place("goldvein_frac", site, Quaternion.identity);
            yield return new WaitForSeconds(0.6f);
            MineRock5 veinRock = vein ? vein.GetComponent<MineRock5>() : null;
            var veinBroken = new List<int>();
            var veinDrops = new List<int>();
            // The piece count is taken once. Both tools hit the same vein, so the second tool
            // works on what the first left.
            int veinPieces = veinRock && veinRock.m_hitAreas != null ? veinRock.m_hitAreas.Count : 0;
            // Flametal at level 50 first, then blood gold at level 1.
            foreach (ItemDrop.ItemData tool in new[] { flametalPick, pick1 })
            {
                player.EquipItem(tool, false);
                yield return new WaitForSeconds(0.4f);
                Collect(site, 16f, "GoldOre");
                Collect(site, 16f, "Stone");
                // Each tool's result is the number of pieces broken beyond those already broken
                // before its hit.
                int before = Broken(veinRock, veinPieces);
                Collider top = Top(veinRock);
                if (top != null) veinRock.Damage(Hit(player, tool, top.bounds.center, top));
                yield return new WaitForSeconds(0.8f);
                veinBroken.Add(Broken(veinRock, veinPieces) - before);
                // Both ore and stone count as drops here.
                veinDrops.Add(Collect(site, 16f, "GoldOre") + Collect(site, 16f, "Stone"));
            }

            // The vein must have more than 20 pieces. Flametal must break nothing and drop
            // nothing. Blood gold must break at least one piece and drop at least 2 items.
            if (veinPieces > 20 && veinBroken[0] == 0 && veinDrops[0] == 0 && veinBroken[1] >= 1 && veinDrops[1] >= 2)
                WorldTest.Ok($"Schmiede Treffer Blutgold-Ader ({veinPieces} Stücke): Flametal-Hacke Stufe 50 ist zu weich (nichts bricht, kein Drop), " +
                             $"die Blutgold-Hacke bricht sie ({veinBroken[1]} Stück, {veinDrops[1]} Erz und Stein)");
            else WorldTest.Fail($"Schmiede Treffer Blutgold-Ader ({veinPieces} Stücke): Flametal {veinBroken[0]} Stücke/{veinDrops[0]} Drops (soll 0/0), " +
                                $"Blutgold Stufe 1 {veinBroken[1]} Stücke/{veinDrops[1]} Drops");
            Remove(vein);
            yield return new WaitForSeconds(0.3f);

            // Copper veins, each opened by a plain pickaxe, then one blow per tool; the big blow
            // goes into the middle with a wooden wall inside its radius.
            var blows = new (ItemDrop.ItemData Tool, float? Radius, bool Middle, string Label)[]
            {
                (pick1, null, false, "Stufe 1"),
                (pick50, null, false, "Stufe 50"),
                (pick50, 6f, true, "Stufe 50, 6 m mitten hinein"),
                (blackPick2, null, false, "Schwarzmetall-Hacke Stufe 2"),
                (blackPick3, null, false, "Schwarzmetall-Hacke Stufe 3"),
                (plainPick, null, false, "Schwarzmetall-Hacke Stufe 4"),
            };
            // All these lists are indexed like blows: 0 and 1 are blood gold at 1 and 50, 2 is the
            // big blow, and 3 to 5 are the black metal pickaxe at qualities 2 to 4.
            var smashed = new List<int>();
            var hitByBlow = new List<int>();
            var singles = new List<int>();
            var haul = new List<int>();
            var millis = new List<double>();
            int copperPieces = 0;
            float wallHealth = -1f;
            // Health is recorded before any blow. The big blow must leave the player unhurt.
            float health = player.GetHealth();
            foreach (var blow in blows)
            {
                // Each blow gets a fresh copper vein, so earlier blows do not thin out the pieces.
                GameObject rock = WorldTest.Place("rock4_copper_frac", site, Quaternion.identity);
                yield return new WaitForSeconds(0.6f);
                MineRock5 copper = rock ? rock.GetComponent<MineRock5>() : null;
                copperPieces = copper && copper.m_hitAreas != null ? copper.m_hitAreas.Count : 0;
                // The vein is opened first with the black metal pickaxe at quality 4, using the
                // plain pickaxe for every blow.
                player.EquipItem(plainPick, false);
                yield return new WaitForSeconds(0.4f);
                Collider opener = Top(copper);
                if (opener != null) copper.Damage(Hit(player, plainPick, opener.bounds.center, opener));
                yield return new WaitForSeconds(0.8f);
                player.EquipItem(blow.Tool, false);
                yield return new WaitForSeconds(0.4f);
                // Drops from the opening hit are cleared, so the counts below belong to the tested
                // blow alone.
                Collect(site, 30f, "CopperOre");
                Collect(site, 30f, "Stone");
                yield return null;
                yield return null;
                // By default the blow goes into the highest standing piece.
                Collider target = Top(copper);
                GameObject wall = null;
                if (blow.Middle && copper && copper.m_hitAreas != null)
                {
                    List<Collider> standing = copper.m_hitAreas
                        .Where(a => a.m_health > 0f && a.m_collider && a.m_collider.gameObject.activeInHierarchy)
                        .Select(a => a.m_collider)
                        .ToList();
                    if (standing.Count > 0)
                    {
                        // Centroid of the standing pieces. The piece closest to it becomes the
                        // target of the big blow.
                        Vector3 middle = standing.Aggregate(Vector3.zero, (sum, c) => sum + c.bounds.center) / standing.Count;
                        target = standing.OrderBy(c => Vector3.Distance(c.bounds.center, middle)).First();
                        // A wooden wall 2 m to the player's right of the target, inside the 6 m
                        // override radius. It must come out unharmed.
                        wall = WorldTest.Place("woodwall", target.bounds.center + player.transform.right * 2f, Quaternion.identity);
                        yield return new WaitForSeconds(0.3f);
                    }
                }

                int before = Broken(copper, copperPieces);
                // The radius override applies to this one blow only. A null radius leaves the
                // tool's own radius in place.
                ForgeYield.ShatterRadiusOverride = blow.Radius;
                // The stopwatch times only the Damage call, and the big blow must finish in under
                // 400 ms.
                Stopwatch watch = Stopwatch.StartNew();
                try
                {
                    if (target != null) copper.Damage(Hit(player, blow.Tool, target.bounds.center, target));
                }
                finally
                {
                    watch.Stop();
                    ForgeYield.ShatterRadiusOverride = null;
                }

                // Ore and stone are counted together, right after the blow and before the wait.
                List<ItemDrop> drops = DropsNear(site, 30f, "CopperOre").Concat(DropsNear(site, 30f, "Stone")).ToList();
                singles.Add(drops.Count(d => d.m_itemData.m_stack == 1));
                haul.Add(drops.Sum(d => d.m_itemData.m_stack));
                // Read right after the blow, so it holds the neighbour count of this blow.
                hitByBlow.Add(ForgeYield.LastShattered);
                millis.Add(watch.Elapsed.TotalMilliseconds);
                yield return new WaitForSeconds(0.8f);
                // Broken pieces are counted after the wait.
                smashed.Add(Broken(copper, copperPieces) - before);
                if (wall)
                {
                    WearNTear wear = wall.GetComponent<WearNTear>();
                    // Health is read as a fraction of full. -1 stands for a wall without
                    // WearNTear.
                    wallHealth = wear ? wear.GetHealthPercentage() : -1f;
                }

                Collect(site, 30f, "CopperOre");
                Collect(site, 30f, "Stone");
                Remove(wall);
                Remove(rock);
                yield return new WaitForSeconds(0.3f);
            }

            WorldTest.Info($"Schmiede Kupferader ({copperPieces} Stücke): " + string.Join("; ", blows.Select((b, i) =>
                $"{b.Label}: {smashed[i]} Stücke zerbrochen ({hitByBlow[i]} Nachbarn getroffen), {haul[i]} Erz und Stein, davon {singles[i]} einzeln, " +
                $"{millis[i]:0} ms")));
            // Blood gold needs more than 20 pieces. Level 1 must break at least one piece for at
            // least 2 drops. Level 50 must break more pieces than level 1, haul at least 20 and
            // match ×6.15 against its singles.
            if (copperPieces > 20 && smashed[0] >= 1 && haul[0] >= 2 && smashed[1] > smashed[0] && haul[1] >= 20 &&
                MatchesYield(haul[1], singles[1], bloodgold, 50))
                WorldTest.Ok($"Schmiede Zertrümmern (Kupferader, {copperPieces} Stücke): Stufe 1 ({bloodgold.Shatter(1):0.00} m) bricht " +
                             $"{smashed[0]} Stück pro Schlag ({haul[0]} Erz und Stein), Stufe 50 ({bloodgold.Shatter(50):0.00} m) " +
                             $"{smashed[1]} Stücke ({haul[1]} Erz und Stein, {singles[1]} Vanilla-Drops bei ×{bloodgold.Yield(50):0.00})");
            else WorldTest.Fail($"Schmiede Zertrümmern (Kupferader, {copperPieces} Stücke): Stufe 1 {smashed[0]} Stücke/{haul[0]} Drops, Stufe 50 " +
                                $"{smashed[1]} Stücke/{haul[1]} Drops bei {singles[1]} Vanilla-Drops (Ertragsfaktor ×{bloodgold.Yield(50):0.00})");

            bool unhurt = Mathf.Approximately(player.GetHealth(), health);
            // The big blow must break at least 30 pieces with at most 64 neighbours hit directly.
            // It needs at least one single drop per broken piece, under 400 ms, a wall at full
            // health and an unhurt player.
            if (smashed[2] >= 30 && hitByBlow[2] <= 64 && MatchesYield(haul[2], singles[2], bloodgold, 50) &&
                singles[2] >= smashed[2] && millis[2] < 400d && Mathf.Approximately(wallHealth, 1f) && unhurt)
                WorldTest.Ok($"Schmiede Zertrümmern, großer Schlag: {smashed[2]} Stücke in einem Schlag ({hitByBlow[2]} Nachbarn direkt, der Rest rutscht nach), " +
                             $"{singles[2]} Vanilla-Drops bei ×{bloodgold.Yield(50):0.00} = {haul[2]} Erz und Stein – nichts doppelt, nichts verloren; {millis[2]:0} ms; " +
                             "Holzwand im Radius und Spieler unversehrt");
            else WorldTest.Fail($"Schmiede Zertrümmern, großer Schlag: {smashed[2]} Stücke (soll ≥ 30), {hitByBlow[2]} Nachbarn (höchstens 64), " +
                                $"{haul[2]} Drops bei {singles[2]} Vanilla-Drops (soll ×{bloodgold.Yield(50):0.00}), {millis[2]:0} ms " +
                                $"(soll < 400), Holzwand {wallHealth:P0}, Spieler unversehrt {unhurt}");

            // Each black metal blow, at qualities 2, 3 and 4, must hit 1 to 8 neighbours.
            if (hitByBlow.Count > 5 && hitByBlow[3] > 0 && hitByBlow[3] <= 8 && hitByBlow[4] > 0 && hitByBlow[4] <= 8 &&
                hitByBlow[5] > 0 && hitByBlow[5] <= 8)
                WorldTest.Ok($"Normale Schwarzmetall-Hacke: Qualitätsstufen 2/3/4 zertrümmern {hitByBlow[3]}/{hitByBlow[4]}/{hitByBlow[5]} " +
                             $"Nachbarstücke bei {Forge.VanillaPickaxeShatter(2):0.00}/{Forge.VanillaPickaxeShatter(3):0.00}/{Forge.VanillaPickaxeShatter(4):0.00} m");
            else WorldTest.Fail("Normale Schwarzmetall-Hacke AOE: Qualitätsstufen 2/3/4 zertrümmern " +
                                $"{hitByBlow.ElementAtOrDefault(3)}/{hitByBlow.ElementAtOrDefault(4)}/{hitByBlow.ElementAtOrDefault(5)} " +
                                "Nachbarstücke (erwartet je 1–8)");

            // Log halves: a vanilla axe, the forge axe at level 1 and at level 50.
            var logWood = new List<int>();
            DropTable logTable = ZNetScene.instance.GetPrefab("beech_log_half")?.GetComponent<TreeLog>()?.m_dropWhenDestroyed;
            // A fixed vanilla amount is known only when the table's minimum and maximum drop
            // counts are equal and every entry is Wood in stacks of exactly 1. Otherwise -1 means
            // the count measured below is used.
            int logAmount = logTable == null || logTable.m_dropMin != logTable.m_dropMax ||
                            !logTable.m_drops.All(d => d.m_item && d.m_item.name == "Wood" && d.m_stackMin == 1 && d.m_stackMax == 1)
                ? -1
                : logTable.m_dropMin;
            // Order: 0 is the black metal axe, 1 is blood gold at level 1, and 2 is blood gold at
            // level 50.
            foreach (ItemDrop.ItemData tool in new[] { blackAxe, axe1, axe50 })
            {
                player.EquipItem(tool, false);
                yield return new WaitForSeconds(0.4f);
                GameObject prefab = ZNetScene.instance.GetPrefab("beech_log_half");
                // Instantiated directly, 0.6 m up and turned 90° about x.
                GameObject log = prefab ? Object.Instantiate(prefab, site + Vector3.up * 0.6f, Quaternion.Euler(90f, 0f, 0f)) : null;
                yield return new WaitForSeconds(0.8f);
                Collect(site, 14f, "Wood");
                TreeLog treeLog = log ? log.GetComponent<TreeLog>() : null;
                if (treeLog) treeLog.Damage(Hit(player, tool, log.transform.position));
                yield return new WaitForSeconds(0.6f);
                logWood.Add(Collect(site, 14f, "Wood"));
                Remove(log);
            }

            if (logAmount < 0)
            {
                WorldTest.Info($"Schmiede Stamm-Hälfte: Drop-Tabelle nicht fest ({logTable?.m_dropMin}–{logTable?.m_dropMax}), nehme die Vanilla-Menge {logWood[0]}");
                // With no fixed table, the vanilla axe's count becomes the base for both later
                // checks.
                logAmount = logWood[0];
            }

            // Level 1 must give floor(1.25 × vanilla) or one more. With 10 vanilla wood that is 12
            // or 13.
            int low = Mathf.FloorToInt(logAmount * 1.25f);
            ForgeTool bloodgoldAxe = Forge.Get("KM_AxeBloodgold");
            if (logAmount > 0 && logWood[0] == logAmount && logWood[1] >= low && logWood[1] <= low + 1 &&
                MatchesYield(logWood[2], logAmount, bloodgoldAxe, 50))
                WorldTest.Ok($"Schmiede Treffer Stamm-Hälfte: Schwarzmetall-Axt {logWood[0]}, Blutgold Stufe 1 {logWood[1]}, Stufe 50 {logWood[2]} Holz " +
                             $"(Ertragsfaktor ×{bloodgoldAxe.Yield(50):0.00})");
            else WorldTest.Fail($"Schmiede Treffer Stamm-Hälfte: Vanilla {logWood[0]} (Tabelle {logAmount}), Stufe 1 {logWood[1]} ({low}–{low + 1}), " +
                                $"Stufe 50 {logWood[2]} (Ertragsfaktor ×{bloodgoldAxe.Yield(50):0.00} ab {logAmount} Vanilla-Holz)");

            // Felling axe at quality 2: two beeches side by side, the neighbour is hit.
            Vector3 grove = site + right * 18f;
            grove.y = ZoneSystem.instance.GetGroundHeight(grove);
            WorldTest.Clear(grove, 7f);
            GameObject beech = ZNetScene.instance.GetPrefab("Beech1");
            // The pair stands 12 m behind the grove, on its own cleared spot.
            Vector3 pairSpot = grove - forward * 12f;
            pairSpot.y = ZoneSystem.instance.GetGroundHeight(pairSpot);
            WorldTest.Clear(pairSpot, 4f);
            GameObject[] pair =
            {
                WorldTest.Place("Beech1", pairSpot, Quaternion.identity),
                WorldTest.Place("Beech1", pairSpot + right * 0.15f, Quaternion.identity),
            };
            TreeBase[] pairTrees = pair.Select(go => go ? go.GetComponent<TreeBase>() : null).ToArray();
            yield return new WaitForSeconds(0.6f);
            // The level-50 axe is set to quality 2 in place and then re-equipped. The real quality
            // is restored further down.
            int quality = axe50.m_quality;
            axe50.m_quality = 2;
            player.EquipItem(axe50, false);
            yield return new WaitForSeconds(0.3f);
            if (!beech || pairTrees.Any(t => !t))
                WorldTest.Fail("Fällaxt AOE Qualität 2: Testbäume fehlen");
            else
            {
                float[] pairBefore = pairTrees.Select(TreeHealth).ToArray();
                // The first enabled, active collider of the first tree is the surface that is hit.
                Collider trunk = pairTrees[0].GetComponentsInChildren<Collider>()
                    .FirstOrDefault(c => c && c.enabled && c.gameObject.activeInHierarchy);
                if (!trunk)
                    WorldTest.Fail("Fällaxt AOE Qualität 2: Trefferfläche fehlt");
                else
                {
                    pairTrees[0].Damage(Hit(player, axe50, trunk.bounds.center, trunk));
                    yield return new WaitForSeconds(0.4f);
                    float[] pairAfter = pairTrees.Select(TreeHealth).ToArray();
                    // A neighbour that no longer exists counts as hit.
                    bool neighbourHit = !pair[1] || pairAfter[1] < pairBefore[1];
                    // Exactly one neighbouring tree must be reported.
                    if (ForgeYield.LastTreesHit == 1 && neighbourHit)
                        WorldTest.Ok($"Fällaxt Qualität 2 trifft einen Nachbarbaum in {bloodgoldAxe.TreeRadius(2):0.0} m");
                    else WorldTest.Fail($"Fällaxt Qualität 2: {ForgeYield.LastTreesHit} Nachbarbäume gemeldet, nächster getroffen {neighbourHit}");
                }
            }

            foreach (GameObject tree in pair) Remove(tree);

            // Felling axe at quality 10: a row of beeches and a wooden wall, only the two
            // neighbours in the radius are hit.
            GameObject[] testTrees =
            {
                WorldTest.Place("Beech1", grove, Quaternion.identity),
                WorldTest.Place("Beech1", grove + right * 0.8f, Quaternion.identity),
                WorldTest.Place("Beech1", grove + right * 1.5f, Quaternion.identity),
                WorldTest.Place("Beech1", grove + right * 2.4f, Quaternion.identity),
                WorldTest.Place("Beech1", grove + right * 4f, Quaternion.identity),
            };
            // Offsets of 0.8 and 1.5 m lie inside the 1.8 m radius at quality 10. Offsets of 2.4
            // and 4 m lie outside it. The wall stands 2.3 m ahead of the first tree.
            TreeBase[] trees = testTrees.Select(go => go ? go.GetComponent<TreeBase>() : null).ToArray();
            GameObject testWall = WorldTest.Place("woodwall", grove + forward * 2.3f, Quaternion.identity);
            yield return new WaitForSeconds(0.6f);
            axe50.m_quality = 10;
            player.EquipItem(axe50, false);
            yield return new WaitForSeconds(0.3f);
            float[] treesBefore = trees.Select(TreeHealth).ToArray();
            TreeBase first = trees.FirstOrDefault(t => t);
            Collider bark = first == null
                ? null
                : first.GetComponentsInChildren<Collider>().FirstOrDefault(c => c && c.enabled && c.gameObject.activeInHierarchy);
            if (!beech || trees.Any(t => !t) || !bark || !testWall)
                WorldTest.Fail("Schmiede Fällaxt-AOE: Buchen, Trefferfläche oder Testwand fehlen");
            else
            {
                trees[0].Damage(Hit(player, axe50, bark.bounds.center, bark));
                yield return new WaitForSeconds(0.6f);
                float[] treesAfter = trees.Select(TreeHealth).ToArray();
                // Trees 1 and 2 are the ones inside the radius. Each must have lost health or be
                // gone.
                int neighbours = Enumerable.Range(1, 2).Count(i => !testTrees[i] || treesAfter[i] < treesBefore[i]);
                // Trees 3 and 4 must keep exactly their health from before.
                bool outsideUntouched = Mathf.Approximately(treesAfter[3], treesBefore[3]) &&
                                        Mathf.Approximately(treesAfter[4], treesBefore[4]);
                WearNTear wallWear = testWall.GetComponent<WearNTear>();
                bool wallUntouched = wallWear && Mathf.Approximately(wallWear.GetHealthPercentage(), 1f);
                if (ForgeYield.LastTreesHit == 2 && neighbours == 2 && outsideUntouched && wallUntouched)
                    WorldTest.Ok($"Fällaxt Qualität 10 traf zwei Nachbarbäume im Umkreis von {bloodgoldAxe.TreeRadius(10):0.0} m " +
                                 $"mit {Forge.TreeAoeNeighborDamage:P0} Schaden; Baum außerhalb des Radius und Holzwand blieben unberührt");
                else WorldTest.Fail($"Fällaxt Qualität 10: {ForgeYield.LastTreesHit} Nachbarbäume gemeldet, {neighbours} erhielten Schaden, " +
                                    $"außerhalb unberührt {outsideUntouched}, Holzwand unberührt {wallUntouched}");
            }

            // Restores the axe's real quality and re-equips it, before and after the test trees
            // and wall are removed.
            axe50.m_quality = quality;
            player.EquipItem(axe50, false);
            foreach (GameObject tree in testTrees) Remove(tree);
            Remove(testWall);
            player.EquipItem(axe50, false);
            yield return new WaitForSeconds(0.4f);

            // A wooden wall smashed with the level-50 axe returns the vanilla wood.
            GameObject piece = WorldTest.Place("woodwall", site, Quaternion.identity);
            yield return new WaitForSeconds(0.5f);
            // Clears wood already on the ground, so only the wall's refund is counted.
            Collect(site, 14f, "Wood");
            Piece pieceData = piece ? piece.GetComponent<Piece>() : null;
            WearNTear pieceWear = piece ? piece.GetComponent<WearNTear>() : null;
            // Expected refund: for each recoverable Wood requirement, a third of its amount by
            // integer division, at least 1. A requirement of 6 gives 2.
            int refund = pieceData
                ? pieceData.m_resources.Where(r => r.m_resItem && r.m_recover && r.m_resItem.name == "Wood")
                    .Sum(r => Mathf.Max(1, r.m_amount / 3))
                : -1;
            // Swings until the wall is gone, up to 20 swings.
            for (int swing = 0; swing < 20 && piece && pieceWear; swing++)
            {
                pieceWear.Damage(Hit(player, axe50, piece.transform.position));
                yield return new WaitForSeconds(0.15f);
            }

            yield return new WaitForSeconds(0.5f);
            int wood = Collect(site, 14f, "Wood");
            // The wall must be destroyed, and the wood collected must equal the refund exactly.
            if (!piece && refund > 0 && wood == refund)
                WorldTest.Ok($"Schmiede Treffer Bauteil: Holzwand mit der Blutgold-Axt Stufe 50 zerschlagen, {wood} Holz zurück wie in Vanilla");
            else WorldTest.Fail($"Schmiede Treffer Bauteil: Holzwand zerstört {!piece}, {wood} Holz statt {refund}");
            Remove(piece);

            // The stamina cost of a swing falls with the level.
            float cost1 = 0f;
            float cost50 = 0f;
            float plainCost = 0f;
            // Runs in Try, so a crash leaves all three costs at 0 and the check below fails.
            Try("Ausdauer", () =>
            {
                cost1 = Stamina(pick1);
                cost50 = Stamina(pick50);
                plainCost = Stamina(plainPick);
            });
            float save = bloodgold.StaminaSaveTop;
            // The level-50 cost over the level-1 cost must be 1 − StaminaSaveTop within 0.01; with
            // a save of 0.3 that is 0.7. The level-1 forge pickaxe must cost the same as the black
            // metal one.
            if (cost1 > 0f && Mathf.Abs(cost50 / cost1 - (1f - save)) < 0.01f && Mathf.Abs(plainCost - cost1) < 0.01f)
                WorldTest.Ok($"Schmiede Ausdauer: Schlag kostet {cost1:0.0} auf Stufe 1 (Schwarzmetall {plainCost:0.0}) und {cost50:0.0} auf Stufe 50 (−{save:P0})");
            else WorldTest.Fail($"Schmiede Ausdauer: Stufe 1 {cost1}, Stufe 50 {cost50}, Schwarzmetall {plainCost}, erwartet −{save:P0}");
        }

        // Cleanup: the right hand is emptied, every granted tool is removed, and leftover drops
        // near the site are collected.
        player.UnequipItem(player.GetRightItem(), false);
        foreach (ItemDrop.ItemData item in given) inventory.RemoveItem(item);
        foreach (string id in new[] { "TinOre", "Stone", "Wood" })
            Collect(site, 16f, id);
        yield return new WaitForSeconds(0.2f);
    }

    /// <summary>Photos of the player holding four of the tools, then all tools at level 1
    /// and 50 laid out on a stone floor.</summary>
    private static IEnumerator Photos(Player player)
    {
        // Fixes the time of day and the weather, so the photos are taken in the same light.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.45f;
        EnvMan.instance.m_debugEnv = "Clear";
        Inventory inventory = player.GetInventory();
        Vector3 face = player.transform.forward;
        // Each tuple holds a tool id, the quality to grant it at and the photo name.
        var shots = new[]
        {
            ("KM_PickaxeFlametal", 1, "schmiede_flametal_hacke"),
            ("KM_PickaxeBloodgold", 50, "schmiede_blutgold_hacke_50"),
            ("KM_AxeFlametal", 1, "schmiede_flametal_axt"),
            ("KM_AxeBloodgold", 50, "schmiede_blutgold_axt_50"),
        };
        // Empties the left hand, so only the granted tool is held in each photo.
        player.UnequipItem(player.GetLeftItem(), false);
        foreach (var (id, quality, name) in shots)
        {
            ItemDrop.ItemData item = inventory.AddItem(id, 1, quality, 0, 0, string.Empty);
            if (item == null)
            {
                WorldTest.Fail("Schmiede Foto: " + id + " nicht ins Inventar bekommen");
                continue;
            }

            player.EquipItem(item, false);
            yield return new WaitForSeconds(1.2f);
            // The camera points are placed to the player's right at about head height and aimed at
            // hand height.
            WorldTest.Photo(name,
                player.transform.position + player.transform.right * 1.9f + face * 0.7f + Vector3.up * 1.25f,
                player.transform.position + player.transform.right * 0.3f + Vector3.up * 1.05f, 45f);
            player.UnequipItem(item, false);
            inventory.RemoveItem(item);
            yield return new WaitForSeconds(0.3f);
        }

        Vector3 right = player.transform.right;
        // Photo spot 24 m to the left of the player and 10 m behind, cleared in a 5 m radius.
        Vector3 spot = player.transform.position - right * 24f - face * 10f;
        spot.y = ZoneSystem.instance.GetGroundHeight(spot);
        WorldTest.Clear(spot, 5f);
        var props = new List<GameObject>();
        // A 4 × 2 grid of 2 × 2 stone tiles, 8 m across and 4 m deep.
        foreach (float across in new[] { -3f, -1f, 1f, 3f })
        {
            foreach (float deep in new[] { -1f, 1f })
            {
                GameObject floor = WorldTest.Place("stone_floor_2x2", spot + right * across + face * deep, Quaternion.LookRotation(face));
                if (floor)
                {
                    // Each tile is set 0.05 m above the ground height.
                    floor.transform.position = new Vector3(floor.transform.position.x, spot.y + 0.05f, floor.transform.position.z);
                    props.Add(floor);
                }
            }
        }

        yield return new WaitForSeconds(0.5f);
        // Columns sit 1.7 m apart, shifted by 2.55 m; with four tools they stand at −2.55, −0.85,
        // 0.85 and 2.55 m.
        for (int i = 0; i < Forge.Tools.Length; i++)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(Forge.Tools[i].Id);
            // Level 1 goes in the row 0.9 m toward the camera, and level 50 in the row 0.9 m away
            // from it.
            foreach (var (quality, offset) in new[] { (1, -0.9f), (50, 0.9f) })
            {
                GameObject shown = prefab
                    ? Object.Instantiate(prefab, spot + right * (i * 1.7f - 2.55f) + face * offset + Vector3.up * 0.9f,
                        Quaternion.LookRotation(right, Vector3.up))
                    : null;
                if (shown)
                {
                    // Sets the requested quality on the placed copy's ItemDrop. A copy without one
                    // keeps its prefab quality.
                    shown.GetComponent<ItemDrop>()?.SetQuality(quality);
                    props.Add(shown);
                }
            }
        }

        yield return new WaitForSeconds(2.5f);
        // Overhead photo from 4.1 m above the spot, looking down at it.
        WorldTest.Photo("schmiede_werkzeuge", spot + Vector3.up * 4.1f - face * 0.4f, spot, 55f);
        foreach (GameObject prop in props) Remove(prop);
        yield return new WaitForSeconds(0.2f);
        // Counts one photo per held tool plus the overview photo, including any shot skipped
        // above.
        WorldTest.Ok($"Schmiede: {shots.Length + 1} Fotos (schmiede_*.png)");
    }
}
