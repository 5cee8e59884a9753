/*
 * Registers two cheat console commands for testing content in a running world. km_showcase lays
 * out, around the local player, a grid of every plant and grown crop, a row of scaled trees, a
 * kitchen of stations and labelled chests holding every content item plus outside ingredients,
 * then spawns tools through the terminal's own spawn command. km_secrets reports, learns, forgets
 * and hands out secret recipe scrolls, and simulates chest rolls to compare the observed hit rate
 * with the configured chance. Every object is placed through Spawn, which drops each position onto
 * the ground.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Elvatec.Dev
{
    // Lays out every content set in one place in front of the player.
    internal sealed class ShowcaseCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "km_showcase";
        public override string Help => "Dratenia's Feast: alle Pflanzen und Obstbäume, eine komplette Küche und pro Biom Truhen mit allen Items";
        public override bool IsCheat => true;

        /// <summary>
        /// Placed in a ring around the cauldron; the angle step in Run divides by the count minus
        /// one, so this array needs at least two entries.
        /// </summary>
        private static readonly string[] CauldronExtensions =
        {
            "cauldron_ext1_spice", "cauldron_ext3_butchertable", "cauldron_ext4_pots",
            "cauldron_ext5_mortarandpestle", "cauldron_ext6_rollingpins", "cauldron_ext7_smoker"
        };

        /// <summary>
        /// Fixed stacks appended to the vanilla chest after the de-duplicated ingredient ids;
        /// SpawnChest caps each one at the item's max stack size.
        /// </summary>
        private static readonly (string Id, int Stack)[] Extras =
        {
            ("Wood", 50), ("Honey", 50), ("Coal", 20)
        };

        public override void Run(string[] args, Terminal context)
        {
            var player = Player.m_localPlayer;
            // ZNetScene is checked here because Spawn looks up every prefab through it.
            if (!player || !ZNetScene.instance)
            {
                return;
            }

            var origin = player.transform.position;
            var forward = player.transform.forward;
            // Pitch is removed so the layout stays level even when the player looks up or down.
            forward.y = 0f;
            forward.Normalize();
            // Cross(up, forward) gives the horizontal right-hand direction, so side and forward
            // form the layout's two axes.
            var side = Vector3.Cross(Vector3.up, forward);
            // Stations placed with this rotation face back toward the player's facing direction.
            var inverse = Quaternion.LookRotation(-forward);

            // Wild plants come first, then the grown form of each crop, in one list laid out as a
            // grid.
            var growables = Elvatec.Content.ContentLoader.Plants.Select(p => p.Id)
                .Concat(Elvatec.Content.ContentLoader.Crops.Select(c => c.GrownId)).ToList();
            for (var i = 0; i < growables.Count; i++)
            {
                // Eight per row, rows 3 units apart from 5 ahead, columns 3 units apart centred on
                // the player; i / 8 is integer division. For i = 10: row 1 is 8 ahead, column 2 is
                // (2 - 3.5) * 3 = -4.5 along side.
                Spawn(growables[i], origin + forward * (5f + i / 8 * 3f) + side * ((i % 8 - 3.5f) * 3f), RandomYaw());
            }

            // (count + 7) / 8 is the row count rounded up, and 4 more units leave a gap. With 20
            // growables: 27 / 8 = 3 rows, so 5 + 9 + 4 = 18 units ahead; with none it is 9.
            var treeRow = 5f + (growables.Count + 7) / 8 * 3f + 4f;
            var trees = Elvatec.Content.ContentLoader.Trees.Select(t => t.Id).ToList();
            for (var i = 0; i < trees.Count; i++)
            {
                // Trees are centred 9 units apart; with three trees the offsets are -9, 0 and 9.
                var tree = Spawn(trees[i], origin + forward * treeRow + side * ((i - (trees.Count - 1) / 2f) * 9f), RandomYaw());
                if (tree)
                {
                    // The scale is read back from the tree definition with the same id; the id
                    // came from that list, so First finds a match.
                    tree.transform.localScale = Vector3.one * Elvatec.Content.ContentLoader.Trees.First(t => t.Id == trees[i]).Scale;
                }
            }

            // One kitchen: everything made there, with the preparation stations in front of it.
            var kitchen = origin - side * 9f + forward * 2f;
            Spawn("fire_pit", kitchen, inverse);
            Spawn("piece_cauldron", kitchen, inverse);
            for (var i = 0; i < CauldronExtensions.Length; i++)
            {
                // Angles run evenly from 0.2π to 1.8π; with six entries the step is 0.32π. The
                // 0.4π gap left around angle 0 points along forward.
                var angle = Mathf.PI * (0.2f + 1.6f * i / (CauldronExtensions.Length - 1));
                // Cosine goes along forward and sine along side, at a radius of 3 units from the
                // cauldron.
                var spot = kitchen + (forward * Mathf.Cos(angle) + side * Mathf.Sin(angle)) * 3f;
                // Each extension is rotated to face the cauldron.
                Spawn(CauldronExtensions[i], spot, Quaternion.LookRotation(kitchen - spot));
            }
            // Each cooking station shares its point with a fire pit, so the two are stacked.
            Spawn("fire_pit", kitchen - forward * 5f, inverse);
            Spawn("piece_cookingstation", kitchen - forward * 5f, inverse);
            Spawn("fire_pit", kitchen - forward * 5f - side * 3f, inverse);
            Spawn("piece_cookingstation_iron", kitchen - forward * 5f - side * 3f, inverse);
            Spawn("piece_oven", kitchen + forward * 6f, inverse);
            Spawn("KM_piece_ClayOven", kitchen + forward * 6f + side * 3.5f, inverse);
            Spawn("KM_piece_Quern", kitchen + forward * 3f + side * 4.5f, inverse);
            Spawn("KM_piece_Smokehouse", kitchen + forward * 10f + side * 0.5f, inverse);
            Spawn("KM_piece_DryingRack", kitchen + forward * 10f + side * 4.5f, inverse);
            Spawn("piece_workbench", kitchen - forward * 8f, inverse);
            Spawn("fire_pit", kitchen + forward * 5f - side * 4f, inverse);
            Spawn("piece_MeadCauldron", kitchen + forward * 5f - side * 4f, inverse);
            Spawn("fermenter", kitchen - side * 5f, inverse);
            Spawn("piece_preptable", kitchen + forward * 2f - side * 6f, inverse);
            Spawn("windmill", kitchen - side * 12f, inverse);

            // Vanilla ingredients have no module of their own; list them behind a sign.
            var modItems = new System.Collections.Generic.HashSet<string>(Elvatec.Content.ContentLoader.Items.Select(d => d.Id));
            // These are ids used as ingredients or cook, ferment or mill sources that are not
            // Elvatec items, at 20 each. Duplicates are dropped before the fixed extras are
            // appended, so an extra may still share a chest with the same id.
            var extras = Elvatec.Content.ContentLoader.Items
                .SelectMany(d => d.Ingredients.Select(i => i.Item1).Concat(new[] { d.CookFrom, d.FermentFrom, d.MillFrom }))
                .Concat(Elvatec.Content.ContentLoader.Feasts.SelectMany(f => f.Ingredients.Select(i => i.Item1)))
                .Where(id => id != null && !modItems.Contains(id))
                .Distinct()
                .Select(id => (id, 20))
                .Concat(Extras)
                .ToList();

            // Every item of Elvatec sits in a chest of its own module, plus one for the vanilla
            // ingredients. A chest holds 32 stacks, so larger modules get several, side by side.
            var chests = Elvatec.Content.ContentLoader.VisibleSets
                .Select(set => (set.Name, set.Items.Select(def => (def.Id, 10)).ToList()))
                .Append(("Vanilla", extras))
                .ToList();
            // Counts chests across all modules so every chest gets its own slot in the single row.
            var chestIndex = 0;
            foreach (var (name, all) in chests)
            {
                // Splits a module into chunks of 32 stacks; 70 items give parts 0, 1 and 2 (0, 32
                // and 64 are below 70). An empty list spawns no chest and no sign.
                for (var part = 0; part * 32 < all.Count; part++)
                {
                    // All chests line up along one row 7 units to the side, 2.2 units apart,
                    // starting 6 behind the player; chestIndex counts chests across every module.
                    var chestSpot = origin + side * 7f + forward * (chestIndex * 2.2f - 6f);
                    // Skip and Take hand this chest only its own 32-stack slice.
                    SpawnChest(chestSpot, Quaternion.LookRotation(-side), all.Skip(part * 32).Take(32));
                    // The sign stands 1.1 units further out and 0.2 up, facing outward; only the
                    // first chest shows the bare name, later ones add their number, such as
                    // "Vanilla 2".
                    SpawnSign(chestSpot + side * 1.1f + Vector3.up * 0.2f, Quaternion.LookRotation(side), part == 0 ? name : name + " " + (part + 1));
                    chestIndex++;
                }
            }

            // Tools and the Elvatec gear live in the inventory.
            foreach (var item in new[] { "Cultivator", "Hoe", "Feaster", "KM_SeedPouch", "KM_ChefHat", "KM_Fellir", "KM_NjordsRod", "FishingBait",
                "KM_PickaxeFlametal", "KM_AxeFlametal", "KM_PickaxeBloodgold", "KM_AxeBloodgold" })
            {
                // Runs the terminal's spawn command; silentFail keeps an unknown item from
                // interrupting the loop.
                context.TryRunCommand("spawn " + item + " 1 p", silentFail: true, skipAllowedCheck: true);
            }
            player.Message(MessageHud.MessageType.Center, "Elvatec showcase");
        }

        /// <summary>
        /// A random rotation about the vertical axis only, so plants and trees stay upright.
        /// </summary>
        private static Quaternion RandomYaw() => Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

        /// <summary>
        /// Returns null after logging when the prefab name is unknown; callers check for null
        /// before touching the result.
        /// </summary>
        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (!prefab)
            {
                Jotunn.Logger.LogWarning($"Showcase: Prefab '{prefabName}' nicht gefunden");
                return null;
            }
            // Only y is replaced, so callers pass flat coordinates and the object is set at
            // terrain height.
            position.y = ZoneSystem.instance.GetGroundHeight(position);
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        private static void SpawnChest(Vector3 position, Quaternion rotation, System.Collections.Generic.IEnumerable<(string Id, int Stack)> items)
        {
            var chest = Spawn("piece_chest_blackmetal", position, rotation);
            // Both a missing chest and a chest without a Container leave inventory null, and
            // nothing is added.
            var inventory = chest ? chest.GetComponent<Container>()?.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }
            foreach (var (id, stack) in items)
            {
                // Ids that ObjectDB does not know are skipped.
                var prefab = ObjectDB.instance.GetItemPrefab(id);
                if (prefab)
                {
                    // The requested stack is clamped to the item's max stack; asking for 50 of an
                    // item whose max is 20 adds 20.
                    inventory.AddItem(prefab, Mathf.Min(stack, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize));
                }
            }
        }

        private static void SpawnSign(Vector3 position, Quaternion rotation, string text)
        {
            var sign = Spawn("sign", position, rotation);
            // The null-conditional calls skip the text when the sign or its Sign component is
            // missing.
            sign?.GetComponent<Sign>()?.SetText(text);
        }
    }

    // Inspects secret recipe scrolls at runtime: the switch, keys, the source listing, handing out
    // every scroll, and a Monte-Carlo roll that reports deviation from the configured chance.
    internal sealed class SecretsCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "km_secrets";

        public override string Help =>
            "Dratenia's Feast: geheime Rezepte – km_secrets list | learn [key|all] | forget [key|all] | give | roll <Truhe> [n=1000]";

        public override bool IsCheat => true;

        private const string Usage = "km_secrets list | learn [key|all] | forget [key|all] | give | roll <Truhe> [n=1000]";

        public override void Run(string[] args, Terminal context)
        {
            // Writes to the terminal when there is one, otherwise to the log, so the command also
            // reports when run without a console.
            void Out(string text)
            {
                if (context)
                {
                    context.AddString(text);
                }
                else
                {
                    Jotunn.Logger.LogInfo(text);
                }
            }

            var player = Player.m_localPlayer;
            // Every action reads player state or items, so nothing runs outside a loaded world.
            if (!player || !ObjectDB.instance)
            {
                Out("km_secrets: nur in einer Welt");
                return;
            }
            // No argument means list; only the action is lower-cased, while keys are passed on as
            // typed.
            var action = args.Length > 0 ? args[0].ToLowerInvariant() : "list";
            switch (action)
            {
                case "list":
                    Out($"Geheime Rezepte: Schalter {(Content.SecretRecipes.Enabled ? "an" : "aus")}, {Content.Biomes.Secrets.Scrolls.Length} Rollen");
                    foreach (var scroll in Content.Biomes.Secrets.Scrolls)
                    {
                        // Known (from SecretRecipes.Knows) and read (the scroll's unique key on
                        // the player) are reported separately, so they can differ.
                        Out("  " + scroll.Key + " → " + Localization.instance.Localize(Content.SecretRecipes.RecipeToken(scroll.Product))
                            + (scroll.Legendary ? " (legendär)" : string.Empty)
                            + ": bekannt " + YesNo(Content.SecretRecipes.Knows(player, scroll))
                            + ", gelesen " + YesNo(player.HaveUniqueKey(scroll.UniqueKey))
                            + " · " + Sources(scroll));
                    }
                    break;

                case "learn":
                case "forget":
                    // Without a key both learn and forget apply to every scroll.
                    var key = args.Length > 1 ? args[1] : "all";
                    var scrolls = Pick(key);
                    // An unknown key yields an empty list, and the valid keys are printed instead.
                    if (scrolls.Count == 0)
                    {
                        Out($"Unbekannte Rolle '{key}'. Schlüssel: " + string.Join(", ", Content.Biomes.Secrets.Scrolls.Select(s => s.Key)));
                        break;
                    }
                    foreach (var scroll in scrolls)
                    {
                        if (action == "forget")
                        {
                            Content.SecretRecipes.Forget(player, scroll);
                            Out("  " + scroll.Key + ": vergessen");
                        }
                        else
                        {
                            // Learn returning false is reported as the recipe not being found.
                            Out("  " + scroll.Key + ": " + (Content.SecretRecipes.Learn(player, scroll) ? "gelernt" : "Rezept nicht gefunden"));
                        }
                    }
                    break;

                case "give":
                    // One of each scroll is added; only calls where AddItem returns an item are
                    // counted as given.
                    var given = Content.Biomes.Secrets.Scrolls.Count(scroll =>
                        player.GetInventory().AddItem(scroll.Id, 1, 1, 0, 0L, string.Empty, false, false) != null);
                    Out($"{given} von {Content.Biomes.Secrets.Scrolls.Length} Rollen ins Inventar gelegt");
                    break;

                case "roll":
                    Roll(args, Out);
                    break;

                default:
                    Out(Usage);
                    break;
            }
        }

        private static string YesNo(bool value) => value ? "ja" : "nein";

        /// <summary>
        /// "all" matches in any letter case; any other key goes to FindScroll, and a miss gives an
        /// empty list, not null.
        /// </summary>
        private static System.Collections.Generic.List<Content.ScrollDef> Pick(string key)
        {
            if (string.Equals(key, "all", StringComparison.OrdinalIgnoreCase))
            {
                return Content.Biomes.Secrets.Scrolls.ToList();
            }
            var scroll = Content.SecretRecipes.FindScroll(key);
            return scroll == null ? new System.Collections.Generic.List<Content.ScrollDef>() : new System.Collections.Generic.List<Content.ScrollDef> { scroll };
        }

        /// <summary>
        /// Collects every way to obtain the scroll: creature drops, trader offers and treasure
        /// chests, joined in that order.
        /// </summary>
        public static string Sources(Content.ScrollDef scroll)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Chances are stored as fractions and shown as percent; 0.05 prints as "5 %".
            parts.AddRange(Content.Biomes.Secrets.Set.Drops.Where(d => d.Item == scroll.Id)
                .Select(d => $"{d.Creature} {d.Chance * 100f:0.#} %{(d.OnePerPlayer ? " (pro Spieler)" : string.Empty)}"));
            parts.AddRange(Content.Biomes.Secrets.Set.Offers.Where(o => o.Item == scroll.Id)
                .Select(o => $"{o.Trader} {o.Price} Gold ab {o.RequiredKey}"));
            foreach (var chest in Content.Biomes.Secrets.ChestLoot)
            {
                var own = chest.Pool.Where(p => p.Item1 == scroll.Id).Sum(p => p.Item2);
                if (own > 0)
                {
                    // The effective chance is the chest chance times this scroll's share of the
                    // pool weights. With chance 0.1 and weight 2 of 8: 0.1 * 2 / 8 * 100 = 2.5 %.
                    parts.Add($"{chest.Chest.Replace("TreasureChest_", string.Empty)} {chest.Chance * own / chest.Pool.Sum(p => p.Item2) * 100f:0.##} %");
                }
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "keine Quelle";
        }

        private static void Roll(string[] args, Action<string> print)
        {
            var name = args.Length > 1 ? args[1] : string.Empty;
            // Accepts the chest name with or without the TreasureChest_ prefix.
            var rule = Content.SecretRecipes.ChestRule(name) ?? Content.SecretRecipes.ChestRule("TreasureChest_" + name);
            if (rule == null)
            {
                print($"Keine Fund-Regel für '{name}'. Truhen: "
                    + string.Join(", ", Content.Biomes.Secrets.ChestLoot.Select(c => c.Chest.Replace("TreasureChest_", string.Empty))));
                return;
            }
            // A missing or unparseable count gives 1000; other values are clamped to between 1 and
            // 1,000,000.
            int n = args.Length > 2 && int.TryParse(args[2], out var wanted) ? Math.Max(1, Math.Min(wanted, 1000000)) : 1000;
            var counts = new System.Collections.Generic.Dictionary<string, int>();
            for (var i = 0; i < n; i++)
            {
                // A null result is a chest without a scroll, and it is not counted.
                var hit = Content.SecretRecipes.Roll(rule);
                if (hit != null)
                {
                    counts[hit] = counts.TryGetValue(hit, out var c) ? c + 1 : 1;
                }
            }
            var total = counts.Values.Sum();
            // Compares the share of rolls that gave any scroll with the configured chance; 48 hits
            // in 1000 prints 4.8 %.
            print($"{rule.Chest}: {total} von {n} Truhen mit Rolle ({total * 100f / n:0.##} %, soll {rule.Chance * 100f:0.##} %)");
            // Each scroll's count is listed from most frequent to least, as a share of all n
            // rolls.
            foreach (var kv in counts.OrderByDescending(p => p.Value))
            {
                print($"  {kv.Key}: {kv.Value} ({kv.Value * 100f / n:0.##} %)");
            }
        }
    }
}
