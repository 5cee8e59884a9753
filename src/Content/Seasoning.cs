/*
 * Defines four quern-made spice items and keeps, per player, which eaten foods are seasoned and by
 * how much. The record is a string "food=rate;food=rate" in the player's custom data; Marks parses
 * it into a shared cache and reparses only when the stored string reference changes. OnEaten takes
 * one spice from the top-left of the bag and records that spice's rate for the food. With no spice
 * carried, it clears that food's mark instead. Mark rewrites the string and keeps only foods still
 * among the player's active foods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Seasonings: quern spices that slow down how quickly a meal digests.
    /// Every meal eaten takes a pinch from the bag and is marked with it; the mark
    /// goes once that food is no longer on the plate.
    /// </summary>
    internal static class Seasoning
    {
        /// <summary>
        /// These prefab ids are the keys of Spices and are matched against inventory prefab names
        /// in NextSpice.
        /// </summary>
        public const string Leek = "KM_LeekSeasoning";
        public const string Meadow = "KM_MeadowSeasoning";
        public const string Forest = "KM_ForestSeasoning";
        public const string Kings = "KM_KingsSeasoning";

        /// <summary>Spices and how much less digestion they add to a meal.</summary>
        public static readonly (string Item, float Slower)[] Spices =
        {
            (Leek, 0.25f), (Meadow, 0.25f), (Forest, 0.25f), (Kings, 0.40f),
        };

        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Seasoning",
            Items = new[]
            {
                new ItemDef
                {
                    // The description matches the rate: time that is given back at 0.25 leaves
                    // 0.75 of the normal drain, so food lasts 1/0.75 ≈ 1.33 times as long, a third
                    // longer. King's 0.40 leaves 0.6, about 1.67 times, two thirds longer.
                    Id = Leek, CloneFrom = "Raspberry", NameEn = "Wild leek seasoning",
                    Model = Biomes.Make.Pile("7FA65A", 1.3f), Weight = 0.1f, StackSize = 50,
                    DescEn = "Ramslökskrydda: dried wild leek crushed with dill on the quern." + Carry("a third"),
                    Station = "KM_piece_Quern", Amount = 3,
                    Ingredients = Biomes.Make.Use(("KM_WildLeek", 6), ("KM_Dill", 1)),
                },
                new ItemDef
                {
                    Id = Meadow, CloneFrom = "Raspberry", NameEn = "Meadow seasoning",
                    Model = Biomes.Make.Pile("C9C27A", 1.3f), Weight = 0.1f, StackSize = 50,
                    DescEn = "Ängskrydda: sorrel, yarrow and meadowsweet, dried and ground together." + Carry("a third"),
                    Station = "KM_piece_Quern", Amount = 3,
                    Ingredients = Biomes.Make.Use(("KM_Sorrel", 2), ("KM_Yarrow", 2), ("KM_Meadowsweet", 2)),
                },
                new ItemDef
                {
                    Id = Forest, CloneFrom = "Raspberry", NameEn = "Forest seasoning",
                    Model = Biomes.Make.Pile("5E6E4A", 1.3f), Weight = 0.1f, StackSize = 50,
                    DescEn = "Skogskrydda: juniper berries and spruce tips, ground resin-sharp." + Carry("a third"),
                    Station = "KM_piece_Quern", Amount = 3,
                    Ingredients = Biomes.Make.Use(("KM_JuniperBerries", 3), ("KM_SpruceTips", 2)),
                },
                new ItemDef
                {
                    Id = Kings, CloneFrom = "Raspberry", NameEn = "King's seasoning",
                    Model = Biomes.Make.Pile("D9A13A", 1.3f), Weight = 0.1f, StackSize = 50,
                    DescEn = "Kungskrydda: Hildir's cardamom and saffron with caraway – fit for a jarl's table." + Carry("two thirds"),
                    Station = "KM_piece_Quern", Amount = 4,
                    Ingredients = Biomes.Make.Use(("KM_Cardamom", 1), ("KM_Saffron", 1), ("KM_Caraway", 2)),
                },
            },
        };

        /// <summary>Player custom data key: each eaten food and how much slower it digests.</summary>
        public const string DataKey = "km_seasoned";

        public static void AddTranslations(Dictionary<string, string> english)
        {
            // The key has no "$"; OnEaten localizes "$km_seasoned" and fills $1 with the spice's
            // name.
            english["km_seasoned"] = "Seasoned with $1 – lasts longer";
        }

        public static float SlowerOf(string spice)
        {
            // For an unknown name, FirstOrDefault returns the default tuple, whose Slower is 0.
            // Mark treats that as removing the food's mark.
            return Spices.FirstOrDefault(s => s.Item == spice).Slower;
        }

        private static string Carry(string share)
        {
            // "Top left" matches NextSpice's order: lowest row first, then lowest column.
            return $" Carry it: every meal you eat takes a pinch and lasts {share} longer. With several seasonings in your bag, the one nearest the top left goes first.";
        }

        // ---------------------------------------------------------------- the mark

        private static string parsedFrom;
        /// <summary>
        /// Shared cache for every caller; the dictionary returned by Marks must not be changed in
        /// place.
        /// </summary>
        private static Dictionary<string, float> parsed = new Dictionary<string, float>();

        public static Dictionary<string, float> Marks(Player player)
        {
            // A null player or a missing key gives raw null, which parses to an empty dictionary.
            string raw = player && player.m_customData.TryGetValue(DataKey, out string found) ? found : null;
            // The comparison is by reference, not by content, so an unchanged string costs nothing
            // per call. Each new string that Mark stores is a new reference and triggers a
            // reparse.
            if (!ReferenceEquals(raw, parsedFrom))
            {
                parsedFrom = raw;
                parsed = new Dictionary<string, float>();
                // Example: "A=0.25;B=0.4" gives {A: 0.25, B: 0.4}. Empty segments such as ";;" are
                // skipped.
                foreach (string pair in (raw ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A pair with a second '=' splits into more than two parts and is ignored, as
                    // is an unparsable rate.
                    string[] kv = pair.Split(new[] { '=' });
                    if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float rate))
                    {
                        // If a food appears twice, the later rate wins.
                        parsed[kv[0]] = rate;
                    }
                }
            }
            return parsed;
        }

        public static void Mark(Player player, string food, float slower)
        {
            // Editing a copy keeps the cached dictionary consistent with the string still held in
            // parsedFrom.
            var marks = new Dictionary<string, float>(Marks(player));
            // A rate of zero or below removes the food instead of storing it.
            if (slower > 0)
            {
                marks[food] = slower;
            }
            else
            {
                marks.Remove(food);
            }
            // Only what is still on the plate counts.
            var stillEaten = new HashSet<string>(player.m_foods.Select(f => f.m_name));
            // Rates are written with at most three decimals in invariant culture, e.g. 0.25 →
            // "0.25". Marks for foods no longer among m_foods are dropped here.
            string text = string.Join(";", marks.Where(m => stillEaten.Contains(m.Key)).Select(m => m.Key + "=" + m.Value.ToString("0.###", CultureInfo.InvariantCulture)));
            if (text.Length == 0)
            {
                // With nothing left, the key is removed, and Marks then returns an empty
                // dictionary.
                player.m_customData.Remove(DataKey);
                return;
            }
            player.m_customData[DataKey] = text;
        }

        // ------------------------------------------------------------- the meal in hand

        /// <summary>The spice an eating player uses next: top-left of the bag.</summary>
        public static ItemDrop.ItemData NextSpice(Player player)
        {
            // Returns null when no spice is carried.
            return player.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab && Spices.Any(s => s.Item == i.m_dropPrefab.name))
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .FirstOrDefault();
        }

        public static void OnEaten(Player player, string food)
        {
            ItemDrop.ItemData spice = NextSpice(player);
            if (spice == null)
            {
                // Without a spice, any earlier mark for this food is cleared, so the new serving
                // is unseasoned.
                Mark(player, food, 0);
                return;
            }

            float slower = SlowerOf(spice.m_dropPrefab.name);
            // Exactly one pinch is taken from the spice's stack before the mark is written.
            player.GetInventory().RemoveItem(spice, 1);
            Mark(player, food, slower);
            // The spice's name is localized first and then inserted as $1 into the message.
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$km_seasoned", Localization.instance.Localize(spice.m_shared.m_name)), 0, spice.GetIcon());
        }
    }
}
