/*
 * Drives the plug-in's console commands through the game console and checks both the printed lines
 * and the world, player and content state they change. Type captures output by hooking
 * Terminal.OnLineAdded only for the duration of one command. WithCheats snapshots the cheat
 * switch, the player's knowledge sets, inventory and root objects, then restores them in its
 * finally block, so each test can spawn, give and learn freely. MaxStack and SharedName read item
 * prefabs from ObjectDB so expected counts and inventory lookups follow the live item data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    // The plug-in's console commands as a user types them, each checked on what it printed and what it changed.
    public class CommandTests
    {
        /// <summary>
        /// xUnit builds a fresh instance for every test, so Host.Start runs before each one.
        /// </summary>
        public CommandTests() => Host.Start();

        /// <summary>Runs one console line and returns what the console printed for it.</summary>
        private static List<string> Type(string line)
        {
            // Every line the console adds while the command runs lands here, in the order it was
            // printed.
            var said = new List<string>();
            void Heard(string text) => said.Add(text);
            // The handler is attached just around the command, so lines printed by other tests or
            // by the game before or after are not captured.
            Terminal.OnLineAdded += Heard;
            // The handler is removed in finally, so a throwing command cannot leave it attached
            // and feed later tests' lists.
            try { GameStart.Console.TryRunCommand(line); }
            finally { Terminal.OnLineAdded -= Heard; }
            return said;
        }

        /// <summary>Runs <paramref name="body"/> with dev commands on; the cheat switch, the player's inventory and
        /// knowledge (recipes, materials, unique keys, tips) and the live objects are put back afterwards.</summary>
        private static void WithCheats(Action body)
        {
            bool cheat = Terminal.m_cheat;
            // The live sets themselves are kept, not copies, so the restore below refills the very
            // objects the player uses.
            var sets = new[] { Me.m_knownRecipes, Me.m_knownMaterial, Me.m_uniques, Me.m_shownTutorials };
            // Copies of their contents, taken before the body can change them; kept[i] pairs with
            // sets[i].
            var kept = sets.Select(k => k.ToList()).ToList();
            var texts = new Dictionary<string, string>(Me.m_knownTexts);
            // Every object that exists now; anything not in here after the body was spawned by it.
            var before = new HashSet<GameObject>(Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None));
            // Each item is paired with its stack size, because commands may add to an existing
            // stack as well as create new items.
            var items = Me.GetInventory().GetAllItems().Select(i => (i, i.m_stack)).ToList();
            Terminal.m_cheat = true;
            try { body(); }
            finally
            {
                Terminal.m_cheat = cheat;
                // Only spawned root objects are destroyed; their children go with them, and the
                // implicit Unity check skips objects already destroyed.
                foreach (var go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
                    if (go && !before.Contains(go) && go.transform.parent == null) Object.DestroyImmediate(go);
                var inventory = Me.GetInventory();
                // Items are compared by reference against the snapshot, and the query is
                // materialised first so removing does not disturb the enumeration.
                foreach (var item in inventory.GetAllItems().Where(i => !items.Any(k => k.i == i)).ToList())
                    inventory.RemoveItem(item);
                // Old items get their old stack sizes back, undoing anything added onto them.
                foreach (var (item, stack) in items) item.m_stack = stack;
                // Cleared and refilled in place, so references others hold to these sets stay
                // valid.
                for (int i = 0; i < sets.Length; i++) { sets[i].Clear(); sets[i].UnionWith(kept[i]); }
                Me.m_knownTexts.Clear();
                foreach (var kv in texts) Me.m_knownTexts[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Caps the wanted count at the prefab's max stack size; for example, 10 of an item that
        /// stacks to 1 gives 1, and 10 of one that stacks to 50 stays 10.
        /// </summary>
        private static int MaxStack(string id, int wanted) =>
            Mathf.Min(wanted, ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);

        private static string SharedName(string id) =>
            ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        [Fact]
        public void ShowcaseLaysOutEveryVisibleSetAroundThePlayer()
        {
            WithCheats(() =>
            {
                // A second snapshot inside the body, so only what the showcase command spawned is
                // counted, not objects left from setup.
                var before = new HashSet<GameObject>(Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None));
                Type("km_showcase");
                var spawned = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)
                    .Where(go => !before.Contains(go) && go.transform.parent == null).ToList();
                // The chests line up 2.2 m apart from 6 m behind the player; the rest lies within 30 m.
                Vector3 at = Me.transform.position;
                // Each chest in the row pushes the farthest allowed spot out by 2.2 m; with 5
                // chests the bound is 30 + 11 = 41 m.
                float reach = 30f + 2.2f * spawned.Count(go => Utils.GetPrefabName(go) == "piece_chest_blackmetal");
                Assert.All(spawned, go => Assert.True(Vector3.Distance(go.transform.position, at) < reach, go.name + " far off"));
                int Spawned(string prefab) => spawned.Count(go => Utils.GetPrefabName(go) == prefab);

                // Plants, grown crops and trees stand in front of the player, each as often as the sets name it.
                foreach (var id in ContentLoader.Plants.Select(p => p.Id).Concat(ContentLoader.Crops.Select(c => c.GrownId)).Distinct())
                    Assert.True(Spawned(id) >= ContentLoader.Plants.Count(p => p.Id == id) + ContentLoader.Crops.Count(c => c.GrownId == id), "plant " + id);
                // Each tree must stand there at the scale of the first definition with its id,
                // compared with Mathf.Approximately to allow float error.
                foreach (var tree in ContentLoader.Trees)
                    Assert.Contains(spawned, go => Utils.GetPrefabName(go) == tree.Id
                        && Mathf.Approximately(go.transform.localScale.x, ContentLoader.Trees.First(t => t.Id == tree.Id).Scale));
                // Each crafting station is placed exactly once, no matter how many sets use it.
                foreach (var station in new[] { "piece_cauldron", "KM_piece_ClayOven", "KM_piece_Quern", "fermenter" })
                    Assert.Equal(1, Spawned(station));

                // One chest (and one sign) per 32 items of each visible set, plus the vanilla chest(s).
                var chests = spawned.Where(go => Utils.GetPrefabName(go) == "piece_chest_blackmetal")
                    .Select(go => go.GetComponent<Container>().GetInventory()).ToList();
                // Every spawned sign's text; the implicit Unity bool drops objects without a Sign.
                var signs = spawned.Select(go => go.GetComponent<Sign>()).Where(s => s).Select(s => s.GetText()).ToList();
                var visible = ContentLoader.VisibleSets.Where(s => s.Items.Length > 0).ToList();
                // Each visible set needs ceil(items/32) chests, computed as (n + 31) / 32; 32
                // items give 1 chest, 33 give 2. Chests with a sign starting "Vanilla" are not
                // counted against the sets.
                Assert.Equal(visible.Sum(s => (s.Items.Length + 31) / 32), chests.Count - signs.Count(t => t.StartsWith("Vanilla")));
                Assert.Equal(chests.Count, signs.Count);
                foreach (var set in visible) Assert.Contains(set.Name, signs);
                Assert.Contains("Vanilla", signs);

                // Each visible set's item lies there ten times (or a full stack); hidden sets' items nowhere.
                int InChests(string id) => chests.Sum(c => c.CountItems(SharedName(id)));
                foreach (var id in visible.SelectMany(s => s.Items).Select(i => i.Id).Distinct())
                    Assert.Equal(visible.SelectMany(s => s.Items).Count(i => i.Id == id) * MaxStack(id, 10), InChests(id));
                var shown = new HashSet<string>(visible.SelectMany(s => s.Items).Select(i => i.Id));
                // Items that appear only in hidden sets, skipping ids with no prefab in ObjectDB,
                // must be absent from every chest.
                foreach (var id in ContentLoader.Sets.Where(s => s.Hidden).SelectMany(s => s.Items).Select(i => i.Id).Where(i => !shown.Contains(i)))
                    if (ObjectDB.instance.GetItemPrefab(id)) Assert.Equal(0, InChests(id));
                // A lower bound, since the same items may also come from a set's chest; Coal
                // capped at its stack size.
                foreach (var (id, stack) in new[] { ("Wood", 50), ("Honey", 50), ("Coal", 20) })
                    Assert.True(InChests(id) >= MaxStack(id, stack), id + " in the vanilla chest");

                // The tools go into the inventory.
                foreach (var tool in new[] { "Cultivator", "Hoe", "KM_ChefHat", "KM_NjordsRod" })
                    Assert.True(Me.GetInventory().CountItems(SharedName(tool)) >= 1, tool + " in the inventory");
            });
        }

        [Fact]
        public void SecretsLearnForgetGiveAndRollChangeWhatThePlayerKnowsAndHolds()
        {
            // A scroll that teaches at least one recipe, so learning it has something visible to
            // check.
            var scroll = Content.Biomes.Secrets.Scrolls.First(s => s.Teaches.Length > 0);
            WithCheats(() =>
            {
                var recipe = SecretRecipes.Recipes(scroll)[0];
                // Forgetting first makes the learn step observable whatever the saved character
                // already knew.
                SecretRecipes.Forget(Me, scroll);
                Assert.False(SecretRecipes.Knows(Me, scroll));

                // The key is lowercased, so the command must match scroll keys regardless of case.
                Assert.Contains("  " + scroll.Key + ": gelernt", Type("km_secrets learn " + scroll.Key.ToLowerInvariant()));
                Assert.True(SecretRecipes.Knows(Me, scroll));
                Assert.True(Me.HaveUniqueKey(scroll.UniqueKey));
                Assert.All(scroll.Teaches, t => Assert.True(Me.IsRecipeKnown(SecretRecipes.RecipeToken(t))));
                // Discovery is checked only while secret recipes are enabled.
                if (SecretRecipes.Enabled) Assert.True(SecretRecipes.MayDiscover(Me, recipe));
                Assert.Contains(Type("km_secrets list"), l => l.StartsWith("  " + scroll.Key + " → ") && l.Contains("bekannt ja, gelesen ja"));

                Assert.Contains("  " + scroll.Key + ": vergessen", Type("km_secrets forget " + scroll.Key));
                Assert.False(SecretRecipes.Knows(Me, scroll));
                Assert.False(Me.HaveUniqueKey(scroll.UniqueKey));
                if (SecretRecipes.Enabled) Assert.False(SecretRecipes.MayDiscover(Me, recipe));

                // An unknown key prints one line that lists every valid scroll key and changes
                // nothing.
                var unknown = Type("km_secrets learn NoSuchScroll");
                Assert.Single(unknown);
                Assert.StartsWith("Unbekannte Rolle 'NoSuchScroll'. Schlüssel: ", unknown[0]);
                Assert.All(Content.Biomes.Secrets.Scrolls, s => Assert.Contains(s.Key, unknown[0]));
                Assert.False(SecretRecipes.Knows(Me, scroll));

                // give: one of every scroll into the inventory.
                var inventory = Me.GetInventory();
                // Counts per scroll before giving, so the check below measures exactly one added
                // of each.
                var counts = Content.Biomes.Secrets.Scrolls.ToDictionary(s => s.Id, s => inventory.CountItems(SharedName(s.Id)));
                int all = Content.Biomes.Secrets.Scrolls.Length;
                Assert.Contains($"{all} von {all} Rollen ins Inventar gelegt", Type("km_secrets give"));
                Assert.All(Content.Biomes.Secrets.Scrolls, s => Assert.Equal(counts[s.Id] + 1, inventory.CountItems(SharedName(s.Id))));
            });
        }

        [Fact]
        public void SecretsRollReportsHitRatesOfAChestAndRefusesWhatItDoesNotKnow()
        {
            // The first chest-loot rule that SecretRecipes can resolve for its chest, so the roll
            // command has a rule to report on.
            var rule = Content.Biomes.Secrets.ChestLoot.First(c => SecretRecipes.ChestRule(c.Chest) != null);
            // The short chest name without its prefix; both forms are fed to the command below.
            string shortName = rule.Chest.Replace("TreasureChest_", string.Empty);
            WithCheats(() =>
            {
                (int Total, int N, List<string> Lines) Roll(string line)
                {
                    // The first line is a header: hits, number of rolls, the measured rate and the
                    // target rate; every later line names a pool item with its hit count.
                    var said = Type(line);
                    var head = System.Text.RegularExpressions.Regex.Match(said[0],
                        "^" + rule.Chest + @": (\d+) von (\d+) Truhen mit Rolle \([\d.,]+ %, soll ([\d.,]+) %\)$");
                    Assert.True(head.Success, said[0]);
                    // The target rate printed is Chance × 100 in "0.##" form; a chance of 0.125
                    // must read "12.5".
                    Assert.Equal((rule.Chance * 100f).ToString("0.##"), head.Groups[3].Value);
                    var hits = said.Skip(1).Select(l => System.Text.RegularExpressions.Regex.Match(l, @"^  (\S+): (\d+) \(")).ToList();
                    // Every reported item must belong to the rule's pool, and their counts must
                    // add up to the header's hits.
                    Assert.All(hits, h => Assert.True(h.Success && rule.Pool.Any(p => p.Item1 == h.Groups[1].Value), h.Value));
                    Assert.Equal(int.Parse(head.Groups[1].Value), hits.Sum(h => int.Parse(h.Groups[2].Value)));
                    return (int.Parse(head.Groups[1].Value), int.Parse(head.Groups[2].Value), said);
                }

                // An explicit count is used as given; with the full chest name and no count, 1000
                // rolls are made.
                var plain = Roll("km_secrets roll " + shortName + " 2000");
                Assert.Equal(2000, plain.N);
                Assert.InRange(plain.Total, 1, 2000);
                Assert.Equal(1000, Roll("km_secrets roll " + rule.Chest).N);
                // A count of 0 is raised to 1, a non-number falls back to 1000, and 5,000,000 is
                // capped at 1,000,000.
                Assert.Equal(1, Roll("km_secrets roll " + shortName + " 0").N);
                Assert.Equal(1000, Roll("km_secrets roll " + shortName + " many").N);
                Assert.Equal(1000000, Roll("km_secrets roll " + shortName + " 5000000").N);

                // The override is saved and put back in finally, so later tests roll at the rule's
                // own chance.
                float? chance = SecretRecipes.ChanceOverride;
                SecretRecipes.ChanceOverride = 1f;
                try
                {
                    var sure = Roll("km_secrets roll " + shortName + " 500");
                    // With a chance of 1, every chest rolls a scroll, and every distinct pool item
                    // must show up among the 500 hits.
                    Assert.Equal(500, sure.Total);
                    Assert.Equal(rule.Pool.Select(p => p.Item1).Distinct().Count(), sure.Lines.Count - 1);
                }
                finally { SecretRecipes.ChanceOverride = chance; }

                // An unknown chest prints one line that lists the known chests, including the
                // short name.
                var none = Type("km_secrets roll nowhere");
                Assert.Single(none);
                Assert.StartsWith("Keine Fund-Regel für 'nowhere'. Truhen: ", none[0]);
                Assert.Contains(shortName, none[0]);
            });
        }

        [Fact]
        public void GuestWhyExplainsTheNearestHearthAndHerbalistComesAndGoes()
        {
            WithCheats(() =>
            {
                // A character who knows one crafted dish, so the guest has something to wish for.
                var dish = Guest.Dishes.First(d => d.Station != null && !Guest.IsSecretFor(Me, d) && ObjectDB.instance.GetItemPrefab(d.Id));
                Me.m_knownMaterial.Add(SharedName(dish.Id));
                Me.m_knownRecipes.Add(SecretRecipes.RecipeToken(dish.Id));
                // The list is copied first because the loop destroys the guests it walks; no skald
                // may be left over from earlier tests.
                foreach (var g in GuestVisitor.Instances.ToList()) Object.DestroyImmediate(g.gameObject);
                Vector3 at = Me.transform.position + Vector3.forward * 3f;
                // With no hearth nearby, the command prints this single line.
                Assert.Equal(new[] { "No hearth within 20 m – the skald sits at campfires, iron fire pits, hearths and bonfires." },
                    Type("km_guest_why"));
                var hearth = Object.Instantiate(ZNetScene.instance.GetPrefab("hearth"), at, Quaternion.identity);
                // Two steps pass so the new hearth is live before it is looked up.
                Example.Program.Steps(2);
                var fire = hearth.GetComponent<Fireplace>();
                Assert.Equal(fire, GuestCommand.NearestHearth(Me.transform.position));

                // The underscore form and the space-separated subcommand must print the same
                // report.
                foreach (var line in new[] { "km_guest_why", "km_guest why" })
                {
                    var said = Type(line);
                    Assert.StartsWith($"The wandering skald at the {Guest.PieceName(fire)} 3 m from you (day ", said[0]);
                    Assert.True(said.Last() == "Nothing keeps him away from this fire right now." || said.Last().StartsWith("Not now – "), said.Last());
                    // One header, one line per arrival-report entry, and one verdict line at the
                    // end.
                    Assert.Equal(Guest.ArrivalReport(fire).Count + 2, said.Count);
                }
                // Without cheats the underscore form still works but the space-separated form is
                // refused; cheats are turned back on right away for the rest of the body.
                Terminal.m_cheat = false;
                Assert.StartsWith("The wandering skald at the ", Type("km_guest_why")[0]);
                Assert.Equal(new[] { "'km_guest why' is not valid in the current context." }, Type("km_guest why"));
                Terminal.m_cheat = true;
                // Asking why spawns nobody.
                Assert.Empty(GuestVisitor.Instances);

                var came = Type("km_guest herbalist");
                Assert.Single(came);
                var guest = Assert.Single(GuestVisitor.Instances);
                Assert.True(guest.Herbalist, came[0]);
                Assert.Equal($"{guest.DisplayName} buys herbs ({guest.Purse} coins in her purse).", came[0]);
                // He sits at the hearth 3 m ahead of the player (on a seat up to 3 m from it) and may walk in from up
                // to 24 m off.
                Assert.True(Vector3.Distance(guest.transform.position, Me.transform.position) <= 30f);
                Example.Program.Steps(2);

                Assert.Equal(new[] { "1 skald(s) sent on their way." }, Type("km_guest away"));
                Example.Program.Steps(2);
                Assert.Empty(GuestVisitor.Instances);
            });
        }

        [Fact]
        public void HuginResetForgetsEveryTipAndAKeyShowsOneAgain()
        {
            // An active tip, so asking for it by key queues it rather than reporting missing
            // content.
            var tip = Hugin.Tips.First(t => Hugin.IsActive(t.Key));
            try
            {
                WithCheats(() =>
                {
                    // Every tip is marked seen, so the reset has something to undo.
                    foreach (var t in Hugin.Tips) Me.SetSeenTutorial(t.Key);
                    Assert.Equal(new[] { "Hugin forgot everything he told you." }, Type("km_hugin reset"));
                    Assert.All(Hugin.Tips, t => Assert.False(Me.HaveSeenTutorial(t.Key), t.Key));
                    Assert.All(Hugin.Tips, t => Assert.False(Hugin.IsQueued(t.Key), t.Key));

                    Me.SetSeenTutorial(tip.Key);
                    // The "km_" prefix is dropped and the word is uppercased, so the command must
                    // accept a bare, case-insensitive name.
                    string word = tip.Key.StartsWith("km_") ? tip.Key.Substring(3) : tip.Key;
                    Assert.Contains("Hugin is on his way: " + tip.Key, Type("km_hugin " + word.ToUpperInvariant()));
                    Assert.False(Me.HaveSeenTutorial(tip.Key));
                    Assert.True(Hugin.IsQueued(tip.Key));
                    Assert.Contains(Type("km_hugin"), l => l.StartsWith(tip.Key + " [waiting] "));

                    Assert.Contains("Hugin knows no tip called 'nosuchtip'.", Type("km_hugin nosuchtip"));
                    // A tip without content, if any; the check is skipped when every tip is
                    // active.
                    var silent = Hugin.Tips.FirstOrDefault(t => !Hugin.IsActive(t.Key));
                    if (silent != null)
                        Assert.Contains($"Hugin has nothing to say about {silent.Key}: its content is missing.", Type("km_hugin " + silent.Key));
                });
            }
            finally
            {
                // Runs even if the body fails, so the tip queued by this test does not stay
                // waiting for later tests.
                Hugin.Forget(Me, tip.Key);
            }
        }
    }
}
