using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Rarer finds in the world: a bountiful pick and keepsakes from wild
    /// plants, rare finds from some bushes and trees, a magpie's nest, caches in the world
    /// and extra loot in chests.
    /// </summary>
    internal static class Loot
    {
        #region Tuning

        public const float BountyChance = 0.08f;
        public const float KeepsakeChance = 0.01f;
        public const float CacheScale = 0.65f;
        public const float NestModelOffset = 0.14f;
        public const float NestDropOffset = 0.3f;

        /// <summary>Caches are pieces: these get their own translated name.</summary>
        public const string CacheNamePrefix = "$km_cache_";
        public const string NestName = "$km_magpienest";

        public const string BountyMessage = "$km_lucky_bounty";
        public const string KeepsakeMessage = "$km_lucky_keepsake";

        /// <summary>The luck find's chances, in the balance config.</summary>
        public static float? ChestChanceOverride;
        public static float? BountyChanceOverride;
        public static float? KeepsakeChanceOverride;
        public static float? RareChanceOverride;

        // The world's rules, from the tables: chest names and wild plants.
        private static readonly Dictionary<int, ChestFindDef> ChestRules = new Dictionary<int, ChestFindDef>();
        private static readonly HashSet<int> WildPlants = new HashSet<int>();
        private static readonly Dictionary<int, RareFindDef> RareRules = new Dictionary<int, RareFindDef>();

        /// <summary>The finds' translations: one name and one hint per cache, the nest's
        /// name, the luck messages and one found message per rare find.</summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (var cache in LootTables.Caches)
            {
                var token = ContentLoader.Token(cache.Id);
                english[token] = cache.NameEn;
                english[token + "_hint"] = cache.HintEn;
            }

            // Translation keys drop the leading '$' that the in-game tokens carry.
            english[NestName.Substring(1)] = "Magpie's nest";
            english[BountyMessage.Substring(1)] = "A bountiful pick!";
            english[KeepsakeMessage.Substring(1)] = "Something glints among the leaves.";

            foreach (var rare in LootTables.RareFinds)
            {
                english[FoundToken(rare.Item)] = rare.FoundEn;
            }
        }

        /// <summary>The finder's message for one item — per item, since each find text
        /// names its item.</summary>
        public static string FoundToken(string item) => ContentLoader.Token(item) + "_found";

        /// <summary>Builds the rules, the caches and the nest, then reports table problems.</summary>
        public static void Register()
        {
            ChestRules.Clear();
            foreach (var row in LootTables.Chests)
            {
                ChestRules[row.Chest.GetStableHashCode()] = row;
            }

            WildPlants.Clear();
            foreach (var plant in ContentLoader.Plants)
            {
                WildPlants.Add(plant.Id.GetStableHashCode());
            }

            RareRules.Clear();
            foreach (var rare in LootTables.RareFinds)
            {
                var source = PrefabManager.Instance.GetPrefab(rare.Source);
                // A source that is missing or has no Pickable is skipped, so it gets no rule and
                // never rolls.
                if (!source || !source.GetComponent<Pickable>())
                {
                    Jotunn.Logger.LogError("Fundstücke: Glücksfund " + rare.Item + ": Quelle '" + rare.Source + "' fehlt oder lässt sich nicht pflücken");
                    continue;
                }

                RareRules[rare.Source.GetStableHashCode()] = rare;
            }

            foreach (var cache in LootTables.Caches)
            {
                AddCache(cache);
            }

            AddNest();

            // Problems are only logged; registration goes on with whatever rules were built.
            foreach (var problem in TableProblems(name => PrefabManager.Instance.GetPrefab(name)))
            {
                Jotunn.Logger.LogError("Fundstücke: " + problem);
            }
        }


        #endregion

        #region Stages

        /// <summary>Each item of the mod's sets with its set, for the stage check.
        /// Built once, on first use.</summary>
        private static Dictionary<string, (ItemDef Item, ContentSet Set)> itemIndex;

        private static Dictionary<ContentSet, LootTier> setTiers;

        /// <summary>The products and teachings of the secret scrolls: never handed
        /// out by a finder.</summary>
        private static HashSet<string> secretProducts;

        private static readonly Dictionary<string, LootTier?> TierCache = new Dictionary<string, LootTier?>();

        private static void EnsureIndex()
        {
            if (itemIndex != null)
            {
                return;
            }

            // Each set's base tier; the mead, pantry and rite sets count as Meadows.
            setTiers = new Dictionary<ContentSet, LootTier>
            {
                { Biomes.Meadows.Set, LootTier.Meadows }, { Biomes.BlackForest.Set, LootTier.BlackForest },
                { Biomes.Ocean.Set, LootTier.Ocean }, { Biomes.Swamp.Set, LootTier.Swamp },
                { Biomes.Mountains.Set, LootTier.Mountain }, { Biomes.Plains.Set, LootTier.Plains },
                { Biomes.Mistlands.Set, LootTier.Mistlands }, { Biomes.Ashlands.Set, LootTier.Ashlands },
                { Biomes.DeepNorth.Set, LootTier.DeepNorth }, { Biomes.Meads.Set, LootTier.Meadows },
                { Biomes.Pantry.Set, LootTier.Meadows }, { Rites.Set, LootTier.Meadows },
            };

            // Both a scroll's product and everything it teaches are barred from finds.
            secretProducts = new HashSet<string>(Biomes.Secrets.Scrolls.SelectMany(s => s.Teaches.Append(s.Product)));

            var index = new Dictionary<string, (ItemDef, ContentSet)>();
            foreach (var set in ContentLoader.Sets)
            {
                foreach (var item in set.Items)
                {
                    index[item.Id] = (item, set);
                }
            }

            itemIndex = index;
        }

        /// <summary>A finder hands nothing out of these: no skill-book scroll, no gate key
        /// and no secret product.</summary>
        public static bool IsForbidden(string id)
        {
            EnsureIndex();
            // The scroll prefix is compared ordinally, so the check is case-sensitive and
            // culture-independent.
            return id.StartsWith("KM_Scroll_", StringComparison.Ordinal)
                || LootTables.Gates.Contains(id)
                || secretProducts.Contains(id);
        }

        /// <summary>The chest stage of an item, or null when its stage cannot be
        /// derived. A made item carries its set's, its station's and its ingredients'
        /// stages, whichever is latest.</summary>
        public static LootTier? TierOf(string id)
        {
            if (TierCache.TryGetValue(id, out var cached))
            {
                return cached;
            }

            // Seeded before the work: a recipe loop would come back to this id; a loop
            // gets null — an error, not a hang.
            TierCache[id] = null;
            var tier = DeriveTier(id);
            TierCache[id] = tier;
            return tier;
        }

        private static LootTier? DeriveTier(string id)
        {
            EnsureIndex();

            // Fixed tiers win over every derivation, then the pantry's own, before any recipe is
            // read.
            if (LootTables.FixedTiers.TryGetValue(id, out var fixedTier))
            {
                return fixedTier;
            }

            // The pantry's rations carry their own stages.
            if (Biomes.Pantry.Tiers.TryGetValue(id, out var pantryTier))
            {
                return pantryTier;
            }

            // A vanilla id without a fixed tier counts as Meadows.
            if (!id.StartsWith("KM_", StringComparison.Ordinal))
            {
                return LootTier.Meadows;
            }

            // A mod item outside the indexed sets has no derivable stage.
            if (!itemIndex.TryGetValue(id, out var entry) || !setTiers.TryGetValue(entry.Set, out var setTier))
            {
                return null;
            }

            var item = entry.Item;
            var ingredients = new List<string>();
            if (item.Station != null)
            {
                ingredients.AddRange(item.Ingredients.Select(i => i.Item1));

                // A cauldron from level 2 on raises the stage with its level, up to 9.
                if (Biomes.Make.IsCauldron(item.Station) && item.StationLevel >= 2)
                {
                    // Level 2 maps to tier 4 and each further level adds one, capped at 9; a level
                    // 4 cauldron gives tier 6. The result never lowers the set's tier.
                    setTier = Later(setTier, (LootTier)Mathf.Min(4 + item.StationLevel - 2, 9));
                }
            }

            if (item.CookFrom != null)
            {
                ingredients.Add(item.CookFrom);

                // A better fireplace: the iron cooking station on Swamp, an oven on Plains.
                if (item.CookStation == "piece_cookingstation_iron")
                {
                    setTier = Later(setTier, LootTier.Swamp);
                }

                if (item.CookStation == "piece_oven")
                {
                    setTier = Later(setTier, LootTier.Plains);
                }
            }

            if (item.FermentFrom != null)
            {
                ingredients.Add(item.FermentFrom);
            }

            if (item.MillFrom != null)
            {
                ingredients.Add(item.MillFrom);
                setTier = Later(setTier, LootTier.Plains); // a windmill from Plains
            }

            // Ingredients go through TierOf, so they are cached and recursive; the item's stage is
            // the latest of its set, station and every ingredient.
            foreach (var from in ingredients)
            {
                var fromTier = TierOf(from);
                if (fromTier == null)
                {
                    // One ingredient without a derivable stage makes the whole item underivable
                    // instead of falling back to the set's tier.
                    return null;
                }

                setTier = Later(setTier, fromTier.Value);
            }

            return setTier;
        }

        internal static LootTier Later(LootTier a, LootTier b) => a > b ? a : b;

        /// <summary>A biome's tier of the chests it holds.</summary>
        public static LootTier TierOfBiome(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return LootTier.BlackForest;
                case Heightmap.Biome.Swamp: return LootTier.Swamp;
                case Heightmap.Biome.Mountain: return LootTier.Mountain;
                case Heightmap.Biome.Plains: return LootTier.Plains;
                case Heightmap.Biome.Mistlands: return LootTier.Mistlands;
                case Heightmap.Biome.AshLands: return LootTier.Ashlands;
                case Heightmap.Biome.DeepNorth: return LootTier.DeepNorth;
                default: return LootTier.Meadows;
            }
        }

        /// <summary>Boss keys in the game's order, each with the tier it opens.</summary>
        private static readonly (string Key, LootTier Tier)[] BossTiers =
        {
            ("defeated_eikthyr", LootTier.BlackForest), ("defeated_gdking", LootTier.Swamp),
            ("defeated_bonemass", LootTier.Mountain), ("defeated_dragon", LootTier.Plains),
            ("defeated_goblinking", LootTier.Mistlands), ("defeated_queen", LootTier.Ashlands),
            ("defeated_fader", LootTier.DeepNorth),
        };

        /// <summary>The world's progress: the tier of the latest boss whose global key is set, else Meadows.</summary>
        public static LootTier ProgressTier()
        {
            var zones = ZoneSystem.instance;
            for (int i = BossTiers.Length - 1; zones && i >= 0; i--)
                if (zones.GetGlobalKey(BossTiers[i].Key)) return BossTiers[i].Tier;
            return LootTier.Meadows;
        }

        /// <summary>A home's tier: its biome's, raised to the world's progress.</summary>
        public static LootTier HomeTier(Vector3 position) =>
            Later(TierOfBiome(Heightmap.FindBiome(position)), ProgressTier());

        /// <summary>Every pool of loot, chests and caches both.</summary>
        public static IEnumerable<LootPool> Pools =>
            LootTables.Chests.Select(c => c.Pool).Concat(LootTables.Caches.Select(c => c.Pool)).Distinct();

        #endregion

        #region Rolling

        /// <summary>Every way the finds' tables contradict the game: an entry
        /// the game does not know, bad amounts or weights, a forbidden item, a stage that
        /// cannot be derived or passes its pool's tier, and broken rare-find rows.</summary>
        public static List<string> TableProblems(Func<string, bool> exists)
        {
            var problems = new List<string>();

            void Check(string where, LootEntry entry, LootTier? limit)
            {
                if (!exists(entry.Item))
                {
                    problems.Add(where + ": Item '" + entry.Item + "' fehlt");
                    // A missing item skips the remaining checks, which would only add noise for
                    // it.
                    return;
                }

                if (entry.Min < 1 || entry.Max < entry.Min || entry.Weight <= 0f)
                {
                    problems.Add(string.Format("{0}: {1} mit Menge {2}–{3}, Gewicht {4}",
                        where, entry.Item, entry.Min, entry.Max, entry.Weight));
                }

                if (IsForbidden(entry.Item))
                {
                    problems.Add(where + ": " + entry.Item + " ist ein Fortschritts-Schlüssel oder geheim");
                }

                // A null limit skips the stage checks; existence, amounts and forbidden items are
                // still checked.
                if (limit == null)
                {
                    return;
                }

                var stage = TierOf(entry.Item);
                if (stage == null)
                {
                    problems.Add(where + ": Stufe von " + entry.Item + " nicht ableitbar");
                }
                else if (stage > limit)
                {
                    problems.Add(string.Format("{0}: {1} ist {2}, der Fundort nur {3}", where, entry.Item, stage, limit));
                }
            }

            foreach (var pool in Pools)
            {
                if (pool.Entries.Length == 0)
                {
                    problems.Add(pool.Name + ": leer");
                }

                foreach (var entry in pool.Entries)
                {
                    Check(pool.Name, entry, pool.Tier);
                }
            }

            // A cache's pool must match its biome's tier; its filler is checked without a limit.
            foreach (var cache in LootTables.Caches)
            {
                if (cache.Pool.Tier != TierOfBiome(cache.Biome))
                {
                    problems.Add(string.Format("{0}: Topf-Stufe {1} passt nicht zum Biom {2}",
                        cache.Id, cache.Pool.Tier, cache.Biome));
                }

                foreach (var entry in cache.Filler)
                {
                    Check(cache.Id, entry, null);
                }
            }

            foreach (var entry in LootTables.NestShinies)
            {
                Check("KM_MagpieNest", entry, null);
            }

            foreach (var tier in LootTables.Keepsakes)
            {
                foreach (var entry in tier.Value)
                {
                    Check("Andenken " + tier.Key, entry, null);
                }
            }

            // The nest always drops Feathers, so their absence is a table problem even though no
            // table lists them.
            if (!exists("Feathers"))
            {
                problems.Add("KM_MagpieNest: Item 'Feathers' fehlt");
            }

            var rareItems = new HashSet<string>();
            var sources = new HashSet<string>();
            foreach (var row in LootTables.RareFinds)
            {
                var where = "Glücksfund " + row.Item;
                if (!exists(row.Item))
                {
                    problems.Add(where + ": Item fehlt");
                }
                else if (TierOf(row.Item) != null)
                {
                    problems.Add(string.Format("{0}: hat die Truhen-Stufe {1}", where, TierOf(row.Item)));
                }

                // Each item and each source may appear once, since RareRules keeps only the last
                // row per source hash.
                if (!rareItems.Add(row.Item) || !sources.Add(row.Source))
                {
                    problems.Add(where + ": Item oder Quelle " + row.Source + " steht doppelt in der Tabelle");
                }

                // The source must be one of the mod's wild plants or fruit trees.
                if (ContentLoader.Plants.All(p => p.Id != row.Source) && ContentLoader.Trees.All(t => t.Id != row.Source))
                {
                    problems.Add(where + ": Quelle " + row.Source + " ist weder Wildpflanze noch Obstbaum der Mod");
                }

                // Rare chances must lie in (0, 5 %] per harvest.
                if (row.Chance <= 0f || row.Chance > 0.05f)
                {
                    problems.Add(string.Format("{0}: Chance {1:P1} pro Ernte", where, row.Chance));
                }

                if (string.IsNullOrEmpty(row.FoundEn) || !LootTables.RareCaps.ContainsKey(row.Tier))
                {
                    problems.Add(string.Format("{0}: Meldung fehlt oder keine Obergrenze für {1}", where, row.Tier));
                }
            }

            // Rare items may not show up in any other table, so their only source stays the plant.
            foreach (var item in Pools.SelectMany(p => p.Entries)
                .Concat(LootTables.Caches.SelectMany(c => c.Filler)).Concat(LootTables.NestShinies)
                .Concat(LootTables.Keepsakes.Values.SelectMany(e => e))
                .Select(e => e.Item).Where(rareItems.Contains).Distinct())
            {
                problems.Add("Glücksfund " + item + " liegt in einer Truhe, einem Versteck, Nest oder Andenken");
            }

            return problems;
        }

        private static readonly System.Random Rng = new System.Random();

        private static List<LootEntry> Draw(IEnumerable<LootEntry> entries, int count)
        {
            var pool = entries.ToList();
            var drawn = new List<LootEntry>();

            while (drawn.Count < count && pool.Count > 0)
            {
                // The total weight is summed anew each round because the pool shrinks; with
                // weights 3, 1 and a roll of 0.5, pick is 2.0 and lands on the first entry.
                var pick = (float)Rng.NextDouble() * pool.Sum(e => e.Weight);
                // Index falls back to the last entry so that float rounding, leaving pick at or
                // just above zero after every subtraction, still yields a pick instead of no pick.
                var index = pool.Count - 1;

                for (var i = 0; i < pool.Count; i++)
                {
                    pick -= pool[i].Weight;
                    if (pick < 0f)
                    {
                        index = i;
                        break;
                    }
                }

                drawn.Add(pool[index]);
                // Removing the drawn entry makes each draw distinct, so a chest never gets the
                // same item twice; when count exceeds the pool, the loop ends early with fewer
                // items.
                pool.RemoveAt(index);
            }

            return drawn;
        }

        /// <summary>
        /// Max is exclusive in Random.Next, hence the +1; Min 2, Max 4 gives 2, 3 or 4.
        /// </summary>
        private static int Stack(LootEntry entry) => Rng.Next(entry.Min, entry.Max + 1);

        /// <summary>Which pool a named chest draws from, or null.</summary>
        public static ChestFindDef ChestRule(string chest)
        {
            return chest != null && ChestRules.TryGetValue(chest.GetStableHashCode(), out var rule) ? rule : null;
        }

        /// <summary>A chest's extra filling for one rule: the chance, then one or two
        /// different items, each with its own stack size.</summary>
        public static List<(string, int)> RollChest(ChestFindDef rule)
        {
            // The override, when set, replaces every chest's own chance; a roll at or above it
            // yields an empty list.
            if (rule == null || Rng.NextDouble() >= (ChestChanceOverride ?? rule.Chance))
            {
                return new List<(string, int)>();
            }

            // Next(1, 3) yields 1 or 2, so a winning roll adds one or two different items.
            var find = Draw(rule.Pool.Entries, Rng.Next(1, 3));
            return find.Select(e => (e.Item, Stack(e))).ToList();
        }

        /// <summary>Adds a chest's extra finds, as long as two slots stay free.</summary>
        public static void FillChest(Container chest)
        {
            if (ChestRules.Count == 0 || !chest || !ObjectDB.instance)
            {
                return;
            }

            var zdo = chest.m_nview ? chest.m_nview.GetZDO() : null;
            var inventory = chest.GetInventory();

            // Rules are keyed by the prefab hash from the ZDO, the same stable hash Register
            // builds from the chest names.
            if (zdo == null || inventory == null || !ChestRules.TryGetValue(zdo.GetPrefab(), out var rule))
            {
                return;
            }

            foreach (var (itemName, amount) in RollChest(rule))
            {
                var prefab = ObjectDB.instance.GetItemPrefab(itemName);
                // Each find needs two empty slots before it is added, so the extra loot never
                // fills a chest's last free space.
                if (prefab && inventory.GetEmptySlots() >= 2 && inventory.CanAddItem(prefab, amount))
                {
                    inventory.AddItem(prefab, amount);
                }
            }
        }


        /// <summary>The mark of a planted bush or tree.</summary>
        public static readonly int PlantedKey = "KM_planted".GetStableHashCode();

        /// <summary>Wild (never planted), a plant of the mod's own.</summary>
        public static bool IsWild(ZDO zdo)
        {
            return zdo != null && WildPlants.Contains(zdo.GetPrefab()) && !zdo.GetBool(PlantedKey);
        }

        /// <summary>Marks a grown plant of the mod's own as planted.</summary>
        public static void MarkPlanted(GameObject grown)
        {
            var nview = grown ? grown.GetComponent<ZNetView>() : null;
            var zdo = nview && nview.IsValid() ? nview.GetZDO() : null;

            if (zdo != null && WildPlants.Contains(zdo.GetPrefab()))
            {
                zdo.Set(PlantedKey, true);
            }
        }

        /// <summary>A keepsake: one item from the table of the biome's chest tier,
        /// then its stack size.</summary>
        public static (string, int) RollKeepsake(Vector3 position)
        {
            // Without a world generator the spot counts as Meadows.
            var biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(position)
                : Heightmap.Biome.Meadows;

            // The keepsake table must hold a list for every tier TierOfBiome can return, else the
            // lookup throws; an empty list would fail at drawn[0].
            var drawn = Draw(LootTables.Keepsakes[TierOfBiome(biome)], 1);
            return (drawn[0].Item, Stack(drawn[0]));
        }

        /// <summary>A rare find's rule for a bush or tree: always when wild; when
        /// planted only if the rule allows it and the plant has been picked before.</summary>
        public static RareFindDef RareRuleFor(ZDO zdo)
        {
            if (zdo == null || !RareRules.TryGetValue(zdo.GetPrefab(), out var rule))
            {
                return null;
            }

            // Planted: by this mark or by the orchard's own.
            var planted = zdo.GetBool(PlantedKey) || zdo.GetLong(Orchard.PlantedKey) != 0;
            if (!planted)
            {
                return rule;
            }

            // A planted source only counts after its first harvest: a picked time above 1 marks an
            // earlier pick.
            return rule.PlantedToo && zdo.GetLong(ZDOVars.s_pickedTime) > 1L ? rule : null;
        }

        /// <summary>One gather's roll of a rare find, with its own
        /// balance override.</summary>
        public static bool RollRare(RareFindDef row) => row != null && Rng.NextDouble() < (RareChanceOverride ?? row.Chance);

        /// <summary>The rare finds' sources of one item, as lines for its description:
        /// the tree's name, else the plant's item name, else the source id.</summary>
        public static IEnumerable<string> RareSourcesOf(string item)
        {
            foreach (var row in LootTables.RareFinds.Where(r => r.Item == item))
            {
                var plant = ContentLoader.Plants.FirstOrDefault(p => p.Id == row.Source);
                var tree = ContentLoader.Trees.FirstOrDefault(t => t.Id == row.Source);
                var fruit = ContentLoader.Items.FirstOrDefault(i => i.Id == plant?.Item);
                var name = tree?.NameEn ?? fruit?.NameEn ?? row.Source;

                yield return string.Format("Glücksfund: {0:0.#} % pro Ernte ({1}, ", row.Chance * 100f, name)
                    + (row.PlantedToo ? "wild und gepflanzt, gepflanzt ab der zweiten Ernte" : "nur wild gewachsen") + ")";
            }
        }

        #endregion

        #region Drops

        /// <summary>The owner's side of picking: a wild plant may double its drop
        /// or drop a keepsake, and a rare-find source may drop its rare item, each told on
        /// the picker's screen.</summary>
        public static void LuckyFind(Pickable pickable, long sender, ref int bonus)
        {
            var nview = pickable ? pickable.m_nview : null;
            var zdo = nview && nview.IsValid() ? nview.GetZDO() : null;

            // Only the owner rolls, and only on a plant not yet picked, so one pick is never
            // rolled twice by several peers.
            if (zdo == null || !nview.IsOwner() || pickable.m_picked)
            {
                return;
            }

            var wild = IsWild(zdo);
            var rare = RareRuleFor(zdo);
            if (!wild && rare == null)
            {
                return;
            }

            // a frozen bush gives nothing
            if (Weather.RefusesPick(pickable))
            {
                return;
            }

            // The count the plant itself drops, before the find may add to it.
            var base_ = pickable.m_dontScale
                ? pickable.m_amount
                : Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));

            var found = 0;

            if (wild && Rng.NextDouble() < (BountyChanceOverride ?? BountyChance))
            {
                // The bounty doubles the plant's own count by adding it to the caller's bonus, so
                // a pick of 2 berries yields 4.
                bonus += base_;
                Tell(sender, MessageHud.MessageType.TopLeft, BountyMessage);
            }

            if (wild && Rng.NextDouble() < (KeepsakeChanceOverride ?? KeepsakeChance))
            {
                var (keepsakeName, keepsakeAmount) = RollKeepsake(pickable.transform.position);
                var keepsake = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(keepsakeName) : null;
                if (keepsake)
                {
                    // Each drop gets a distinct index after the plant's own drops and the bounty,
                    // so the game spreads them apart; found++ moves the rare item one slot
                    // further.
                    pickable.Drop(keepsake, base_ + bonus + found++, keepsakeAmount);
                    Tell(sender, MessageHud.MessageType.Center, KeepsakeMessage);
                }
            }

            if (RollRare(rare))
            {
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(rare.Item) : null;
                if (prefab)
                {
                    pickable.Drop(prefab, base_ + bonus + found, 1);
                    Tell(sender, MessageHud.MessageType.Center, "$" + FoundToken(rare.Item));
                }
            }
        }

        private static void Tell(long peer, MessageHud.MessageType type, string text)
        {
            if (ZRoutedRpc.instance != null)
            {
                // The message is routed to the picker's peer, not shown on the owner's screen.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ShowMessage", (int)type, text);
            }
        }

        #endregion

        #region New content

        /// <summary>The rare finds' items and buffs as one content set.</summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Fundstücke",
            Items = LootTables.RareItems,
            Buffs = LootTables.RareBuffs,
        };

        /// <summary>The table's pool as a drop table: ceiling, then each entry.</summary>
        private static DropTable Table(IEnumerable<LootEntry> entries, int min, int max, float chance, string owner)
        {
            // m_oneOfEach keeps the game from drawing the same entry twice in one roll.
            var table = new DropTable { m_dropMin = min, m_dropMax = max, m_dropChance = chance, m_oneOfEach = true };

            foreach (var find in entries)
            {
                var prefab = PrefabManager.Instance.GetPrefab(find.Item);
                // An entry with no item prefab is logged and left out, so the table can end up
                // shorter than the pool, or empty.
                if (!prefab || !prefab.GetComponent<ItemDrop>())
                {
                    Jotunn.Logger.LogError(owner + ": Item '" + find.Item + "' fehlt");
                    continue;
                }

                table.m_drops.Add(new DropTable.DropData
                {
                    m_item = prefab, m_stackMin = find.Min, m_stackMax = find.Max, m_weight = find.Weight
                });
            }

            return table;
        }

        private static void AddCache(CacheDef def)
        {
            var cache = PrefabManager.Instance.CreateClonedPrefab(def.Id, def.Template);
            var container = cache ? cache.GetComponent<Container>() : null;

            if (!container)
            {
                Jotunn.Logger.LogError(def.Id + ": Truhen-Vorlage '" + def.Template + "' fehlt");
                return;
            }

            var name = "$" + ContentLoader.Token(def.Id);
            container.m_name = name;
            // Every cache drops 2–3 distinct items with certainty, from its pool and its filler
            // together.
            container.m_defaultItems = Table(def.Pool.Entries.Concat(def.Filler), LootTables.CacheStacksMin, LootTables.CacheStacksMax, 1f, def.Id);

            var piece = cache.GetComponent<Piece>();
            if (piece)
            {
                piece.m_name = name;
            }

            cache.transform.localScale = Vector3.one * CacheScale;
            Visuals.Apply(cache, def.Tint);

            // Placed as vegetation in its biome, at the cache's own scale.
            var spawn = Biomes.Make.Spawn(def.Biome, def.ZoneChance, 1, 1, 3f, 0f, def.MinAltitude, 1000f, 25f);
            // A fixed spawn scale keeps placed caches at the same size as the scaled prefab.
            spawn.ScaleMin = CacheScale;
            spawn.ScaleMax = CacheScale;

            // Placed near its anchors.
            Habitat.Attach(cache, new HabitatRule
            {
                Kind = def.Kind,
                Anchors = def.Anchors,
                SearchRadius = 10f,
                KeepChance = 0f
            });
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(cache, false, spawn));
        }

        /// <summary>The pickable magpie nest: three feathers, a shiny by luck,
        /// and a respawn after picking. A ball of moss with three sticks set into its top;
        /// the template's visuals and colliders are removed.</summary>
        private static void AddNest()
        {
            var nest = PrefabManager.Instance.CreateClonedPrefab("KM_MagpieNest", "Pickable_Dandelion");
            var pickable = nest ? nest.GetComponent<Pickable>() : null;
            var feathers = PrefabManager.Instance.GetPrefab("Feathers");

            if (!pickable || !feathers)
            {
                Jotunn.Logger.LogError("KM_MagpieNest: Vorlage 'Pickable_Dandelion' oder Item 'Feathers' fehlt");
                return;
            }

            // The template's hidden part goes; the nest's own model takes its place.
            var hide = pickable.m_hideWhenPicked;
            // The template's hidden part is only destroyed when it is a child; destroying the nest
            // itself would wipe the prefab.
            if (hide && hide != nest)
            {
                UnityEngine.Object.DestroyImmediate(hide);
            }

            Models.RemoveOriginal(nest);

            // Every collider, inactive ones too, is removed so that only the sphere hitbox added
            // below can be hit.
            foreach (var collider in nest.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            var stacking = nest.GetComponent<StaticPhysics>();
            if (stacking)
            {
                UnityEngine.Object.DestroyImmediate(stacking);
            }

            var root = new GameObject("km_nest") { layer = nest.layer };
            root.transform.SetParent(nest.transform, false);

            root.transform.localPosition = Vector3.forward * NestModelOffset;

            var bed = Biomes.Make.Model("moss_clump", 3.2f, ("moss", "6B4A2E"));
            var stick = Biomes.Make.Model("plum", 0.6f, ("skin", "A9C9C0"), ("stem", "6B4A2E"));

            // Without the moss model, the nest stays without visuals or hitbox and is still
            // registered as vegetation.
            if (!Models.Attach(root.transform, bed, Vector3.zero, Quaternion.identity, 1f))
            {
                return;
            }

            // The sticks sit just below the moss's top so they look set into it.
            var top = Models.Bounds(bed).max.y;

            // Three sticks set into the top of the moss.
            Models.Attach(root.transform, stick, new Vector3(-0.05f, top - 0.005f, 0.02f), Quaternion.Euler(90f, 20f, 0f), 1f);
            Models.Attach(root.transform, stick, new Vector3(0.04f, top - 0.005f, 0.045f), Quaternion.Euler(90f, 140f, 0f), 1f);
            Models.Attach(root.transform, stick, new Vector3(0.02f, top - 0.005f, -0.05f), Quaternion.Euler(90f, 260f, 0f), 1f);

            var hitbox = root.AddComponent<SphereCollider>();
            hitbox.center = new Vector3(0f, 0.03f, 0f);
            hitbox.radius = 0.25f;

            // Picking hides the nest; three feathers, a respawn after 900 minutes, and a
            // shiny with a chance of 0.35.
            pickable.m_hideWhenPicked = root;
            pickable.m_itemPrefab = feathers;
            pickable.m_amount = LootTables.NestFeathers;
            pickable.m_overrideName = NestName;
            pickable.m_respawnTimeMinutes = LootTables.NestRespawnMinutes;

            // A short bounce off the hollow: clear of the raised moss ring.
            pickable.m_spawnOffset = 0.2f;

            // At most one shiny, with a 35 % chance per pick.
            pickable.m_extraDrops = Table(LootTables.NestShinies, 1, 1, 0.35f, "KM_MagpieNest");

            // Spawned in Meadows and Black Forest, placed as forest vegetation.
            var spawn = Biomes.Make.Forest(Biomes.Make.Spawn(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, LootTables.NestZoneChance, 1, 1, 3f, 0f, 1f, 1000f, 30f), 0f, 1.15f);

            // On a tree trunk at 2–3 m, near one of the nest trees.
            Habitat.Attach(nest, new HabitatRule
            {
                Kind = HabitatKind.TreeTrunk,
                Anchors = LootTables.NestTrees,
                MinHeight = 2f,
                MaxHeight = 3f,
                SearchRadius = 10f,
                KeepChance = 0f
            });

            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(nest, false, spawn));
        }

        #endregion
    }
}
