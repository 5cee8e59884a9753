/*
 * Gates chosen cooking recipes behind recipe scrolls and places scrolls in chests. Register builds
 * three lookups from Biomes.Secrets: scrolls by item name token, the scroll keys that unlock each
 * recipe token, and chest rules by prefab hash. Until Register runs, TryGetKeys and MayDiscover
 * find nothing and FillChest does nothing. Reading a scroll or calling Learn adds the scroll's
 * unique key and its recipes to the player. MayDiscover then allows a gated recipe only for a
 * player holding one of its keys. FillChest rolls a chest's rule and may add one weighted scroll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Elvatec.Dev;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Elvatec.Content
{
    /// <summary>
    /// Geheime Rezepte: Kochrezepte, die man nicht von Anfang an kennt. Eine Rezeptrolle
    /// lehrt sie; Rollen finden sich auch in Truhen.
    ///
    /// Gelernt ist ein Rezept, sobald der Schlüssel der Rolle unter den Unique-Keys
    /// des Spielers liegt.
    /// </summary>
    internal static class SecretRecipes
    {
        public const string HildirTalkToken = "km_scroll_talk_hildir";

        /// <summary>Server-Einstellung: true = geheime Rezepte nur über Rollen, false = normal entdecken.</summary>
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// When set, this replaces every rule's own Chance in Roll.
        /// </summary>
        public static float? ChanceOverride;
        public static bool? EnabledOverride;
        /// <summary>
        /// The override wins. Before Init has bound the config, enabled is null and secrets count
        /// as on.
        /// </summary>
        public static bool Enabled { get { return EnabledOverride ?? (enabled == null || enabled.Value); } }

        /// <summary>
        /// Keyed by the scroll item's shared m_name token, so any item instance can be matched in
        /// TryGetScroll.
        /// </summary>
        private static readonly Dictionary<string, ScrollDef> ScrollsByToken = new Dictionary<string, ScrollDef>();
        /// <summary>
        /// A recipe taught by several scrolls collects all their keys, and any one of them unlocks
        /// it.
        /// </summary>
        private static readonly Dictionary<string, string[]> KeysByRecipeToken = new Dictionary<string, string[]>();
        /// <summary>
        /// Keyed by the stable hash of the chest prefab name, the same value ZDO.GetPrefab returns.
        /// </summary>
        private static readonly Dictionary<int, ChestLootDef> ChestRules = new Dictionary<int, ChestLootDef>();
        private static readonly System.Random Rng = new System.Random();

        public static void Init(ConfigFile config)
        {
            enabled = config.Bind("Inhalte", "GeheimeRezepte", true, new ConfigDescription("Geheime Rezepte lernt man nur über Rezeptrollen (false = normal entdecken). Der Server gibt den Wert vor.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The secrets console command is registered alongside the setting.
            CommandManager.Instance.AddConsoleCommand(new SecretsCommand());
        }

        public static void AddTranslations(Dictionary<string, string> english)
        {
            english["km_scroll_secret"] = "Secret recipe";
            english["km_scroll_legendary"] = "Legendary recipe";
            english["km_scroll_known"] = "You already know this recipe.";
            english["km_scroll_unknown"] = "You do not know this recipe yet – use the scroll to learn it.";
            english["km_msg_scroll_learned"] = "The secret is yours: $1";
            english["km_msg_scroll_known"] = "You already know this recipe. Give the scroll to a friend or sell it to Haldor.";
            english["km_msg_scroll_unreadable"] = "The ink has run. This scroll cannot be read.";
            english[HildirTalkToken] = "Psst. I keep a few recipe scrolls under the counter. A lady has to have her secrets.";
        }

        // ----------------------------------------------------- Verdrahtung

        public static void Register()
        {
            // Clearing first lets Register run again without leaving stale entries.
            ScrollsByToken.Clear();
            KeysByRecipeToken.Clear();
            ChestRules.Clear();
            // Only items with a crafting station have a recipe of their own that can be gated.
            var recipeItems = new HashSet<string>(ContentLoader.Items.Where(i => i.Station != null).Select(i => i.Id));

            foreach (ScrollDef scroll in Biomes.Secrets.Scrolls)
            {
                ItemDrop.ItemData.SharedData shared = ContentLoader.GetItem(scroll.Id)?.ItemDrop.m_itemData.m_shared;
                // A scroll whose item is missing is logged and skipped entirely.
                if (shared == null) { Logger.LogError($"Rezeptrolle {scroll.Id} fehlt"); continue; }
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_subtitle = scroll.Legendary ? "$km_scroll_legendary" : "$km_scroll_secret";
                // The scroll is registered even if its product or taught items are missing below;
                // those are only logged.
                ScrollsByToken[shared.m_name] = scroll;

                if (ContentLoader.GetItem(scroll.Product) == null)
                {
                    Logger.LogError($"{scroll.Id}: Produkt '{scroll.Product}' fehlt");
                }
                foreach (string teach in scroll.Teaches)
                {
                    if (!recipeItems.Contains(teach))
                    {
                        Logger.LogError($"{scroll.Id}: '{teach}' hat kein eigenes Rezept und kann nicht geheim sein");
                        continue;
                    }
                    string token = "$" + ContentLoader.Token(teach);
                    string[] keys;
                    // Append builds a new array. Example: scrolls a and b both teach X → "$X" maps
                    // to ["km_secret_a", "km_secret_b"].
                    KeysByRecipeToken[token] = KeysByRecipeToken.TryGetValue(token, out keys) ? keys.Append(scroll.UniqueKey).ToArray() : new[] { scroll.UniqueKey };
                }
            }

            var scrollIds = new HashSet<string>(Biomes.Secrets.Scrolls.Select(s => s.Id));
            foreach (ChestLootDef rule in Biomes.Secrets.ChestLoot)
            {
                // Item1 and Item2 are the pool's Item and Weight. Unknown scrolls and weights of
                // zero or below make the rule invalid.
                var missing = rule.Pool.Where(p => !scrollIds.Contains(p.Item1) || p.Item2 <= 0).Select(p => p.Item1).ToList();
                // The chance must lie in (0, 1], and the pool must not be empty; otherwise the
                // rule is dropped.
                if (missing.Count > 0 || rule.Pool.Length == 0 || rule.Chance <= 0 || rule.Chance > 1)
                { Logger.LogError($"Truhen-Fund {rule.Chest}: Chance {rule.Chance} oder Topf ungültig ({string.Join(", ", missing)})"); continue; }
                // A chest prefab that cannot be found only raises a warning; the rule is still
                // stored.
                if (PrefabManager.Instance.GetPrefab(rule.Chest)?.GetComponent<Container>() == null)
                {
                    Logger.LogWarning($"Truhen-Fund {rule.Chest}: Truhe (noch) nicht gefunden");
                }
                // If two rules name the same chest, the later one replaces the earlier.
                ChestRules[rule.Chest.GetStableHashCode()] = rule;
            }
        }

        // ----------------------------------------------------------------- Provider

        public static ScrollDef FindScroll(string key)
        {
            // The key is matched ignoring case, e.g. "honey" finds a scroll with Key "Honey".
            return Biomes.Secrets.Scrolls.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public static bool TryGetScroll(ItemDrop.ItemData item, out ScrollDef scroll)
        {
            scroll = null;
            // A null item or shared data fails the pattern, and the method returns false with
            // scroll null.
            return item?.m_shared?.m_name is string name && ScrollsByToken.TryGetValue(name, out scroll);
        }

        /// <summary>Ob ein geheimes Rezept entdeckt werden darf: true, wenn der Spieler einen
        /// seiner Schlüssel hält. Gibt null für normale Rezepte oder ohne Geheimhaltung.</summary>
        public static bool? MayDiscover(Player player, Recipe recipe)
        {
            // Null marks "not gated": secrets are off, the recipe has no keys, or there is no
            // player.
            if (!Enabled || !TryGetKeys(recipe, out string[] keys) || player == null)
            {
                return null;
            }
            foreach (string key in keys)
            {
                if (player.HaveUniqueKey(key))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool TryGetKeys(Recipe recipe, out string[] keys)
        {
            keys = null;
            // The object cast compares only the reference, bypassing Unity's overloaded null check
            // for m_item.
            if (KeysByRecipeToken.Count == 0 || (object)recipe?.m_item == null)
            {
                return false;
            }
            return recipe.m_item.m_itemData?.m_shared?.m_name is string name && KeysByRecipeToken.TryGetValue(name, out keys);
        }

        // ------------------------------------------------------------ Rezepte lehren

        public static string RecipeToken(string item) => "$" + ContentLoader.Token(item);

        public static List<Recipe> Recipes(ScrollDef scroll)
        {
            var result = new List<Recipe>();
            if (!ObjectDB.instance)
            {
                return result;
            }
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Recipes are matched by their item's prefab name against Teaches, not by the name
                // token.
                if (recipe && recipe.m_item && Array.IndexOf(scroll.Teaches, recipe.m_item.name) >= 0)
                {
                    result.Add(recipe);
                }
            }
            return result;
        }

        public static bool Knows(Player player, ScrollDef scroll)
        {
            // A scroll that teaches nothing never counts as known.
            return scroll.Teaches.Length > 0 && scroll.Teaches.All(teach => player.IsRecipeKnown(RecipeToken(teach)));
        }

        /// <summary>Liest die Rolle. Die Rolle geht nur verloren, wenn wirklich etwas
        /// gelernt wurde.</summary>
        public static void Read(Player player, Inventory inventory, ItemDrop.ItemData item, ScrollDef scroll)
        {
            List<Recipe> recipes = Recipes(scroll);
            // With no matching recipe, the player sees a message and keeps the scroll.
            if (recipes.Count == 0)
            {
                Logger.LogError($"{scroll.Id}: kein Rezept für {string.Join(", ", scroll.Teaches)} in der ObjectDB");
                player.Message(MessageHud.MessageType.Center, "$km_msg_scroll_unreadable");
                return;
            }
            if (Knows(player, scroll))
            {
                // When every recipe is already known, the key is still added so MayDiscover allows
                // them, and the scroll is kept.
                player.AddUniqueKey(scroll.UniqueKey);
                player.Message(MessageHud.MessageType.Center, "$km_msg_scroll_known");
                return;
            }
            Teach(player, scroll, recipes);
            // The scroll is removed only after its recipes have been taught.
            inventory.RemoveOneItem(item);
            // Everything below is feedback only; a failure here is logged as a warning and does
            // not undo the learning.
            try
            {
                player.OnSkillLevelup(Skills.SkillType.Cooking, 0);
                string product = Localization.instance.Localize(RecipeToken(scroll.Product));
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$km_msg_scroll_learned", product));
                if (InventoryGui.instance && InventoryGui.IsVisible())
                {
                    InventoryGui.instance.UpdateCraftingPanel(false);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"{scroll.Id}: Meldung nach dem Lesen fehlgeschlagen: {e.Message}");
            }
        }

        /// <summary>Lehrt die Rezepte ohne Rolle; false, wenn es Rezept oder ObjectDB nicht gibt.</summary>
        public static bool Learn(Player player, ScrollDef scroll)
        {
            List<Recipe> recipes = Recipes(scroll);
            if (recipes.Count == 0)
            {
                return false;
            }
            Teach(player, scroll, recipes);
            return true;
        }

        private static void Teach(Player player, ScrollDef scroll, List<Recipe> recipes)
        {
            player.AddUniqueKey(scroll.UniqueKey);
            foreach (Recipe recipe in recipes)
            {
                // Without a message HUD, the token is added straight to m_knownRecipes.
                if (MessageHud.instance)
                {
                    player.AddKnownRecipe(recipe);
                }
                else
                {
                    player.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
                }
            }
        }

        public static void Forget(Player player, ScrollDef scroll)
        {
            if (player.HaveUniqueKey(scroll.UniqueKey))
            {
                player.RemoveUniqueKey(scroll.UniqueKey);
            }
            foreach (string teach in scroll.Teaches)
            {
                // Every taught token is removed, whether or not it was known.
                player.m_knownRecipes.Remove(RecipeToken(teach));
            }
        }

        // -------------------------------------------------- Rezeptrollen in Truhen

        public static ChestLootDef ChestRule(string chest)
        {
            return chest != null && ChestRules.TryGetValue(chest.GetStableHashCode(), out ChestLootDef rule) ? rule : null;
        }

        /// <summary>Die Rolle einer Truhe: null, wenn sie nichts hergibt.</summary>
        public static string Roll(ChestLootDef rule)
        {
            // NextDouble is in [0, 1), so a chance of 0.25 passes for rolls below 0.25; a chance
            // of 1 always passes.
            if (rule == null || rule.Pool.Length == 0 || Rng.NextDouble() >= (ChanceOverride ?? rule.Chance))
            {
                return null;
            }
            int total = rule.Pool.Sum(p => p.Item2);
            if (total <= 0)
            {
                return null;
            }
            // Weighted pick, e.g. pool (A,3),(B,1): total 4, picks 0–2 give A and 3 gives B.
            int pick = Rng.Next(total);
            foreach ((string item, int weight) in rule.Pool)
            {
                pick -= weight;
                if (pick < 0)
                {
                    return item;
                }
            }
            return rule.Pool[rule.Pool.Length - 1].Item1;
        }

        /// <summary>Legt mit etwas Glück eine Rezeptrolle in die Truhe.</summary>
        public static void FillChest(Container chest)
        {
            if (ChestRules.Count == 0 || !chest || !ObjectDB.instance)
            {
                return;
            }
            ZDO zdo = chest.m_nview ? chest.m_nview.GetZDO() : null;
            Inventory inventory = chest.GetInventory();
            // The rule is found by the chest's ZDO prefab hash; a chest without a rule, ZDO or
            // inventory gets nothing.
            if (zdo == null || inventory == null || !ChestRules.TryGetValue(zdo.GetPrefab(), out ChestLootDef rule))
            {
                return;
            }
            string item = Roll(rule);
            GameObject prefab = item != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            // A full chest or a missing prefab gets no scroll, and the roll is not repeated.
            if (prefab && inventory.CanAddItem(prefab, 1))
            {
                inventory.AddItem(prefab, 1);
            }
        }
    }
}
