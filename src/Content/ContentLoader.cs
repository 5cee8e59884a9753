/*
 * Collects content definitions from a fixed array of content sets and registers them with Jotunn.
 * Init adds all English translations right away and then waits for vanilla prefabs before Register
 * builds status effects, items, wear, plants, trees, crops, saplings, conversions, drops and
 * feasts. Register runs in a fixed order because later steps look up earlier results by id: buffs
 * go into StatusEffects before items reference them, and items go into CustomItems before icons
 * and buff icons are copied from them. Fruit trees get their fruit baked into one mesh on the
 * crown, and per-tree placement data is kept in Hung.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static Elvatec.Content.ContentLoader;

namespace Elvatec.Content
{
    /// <summary>
    /// Registriert die Einträge aller Sets bei Jotunn.
    /// </summary>
    internal static class ContentLoader
    {
        /// <summary>
        /// The order of this array sets the order of every aggregate property below. That fixes the
        /// registration order and also the per-trader index used in talk translation keys, so
        /// reordering sets changes those keys.
        /// </summary>
        public static readonly ContentSet[] Sets =
        {
            Biomes.Meadows.Set,
            Biomes.BlackForest.Set,
            Biomes.Swamp.Set,
            Biomes.Mountains.Set,
            Biomes.Plains.Set,
            Biomes.Ocean.Set,
            Biomes.Mistlands.Set,
            Biomes.Ashlands.Set,
            Biomes.DeepNorth.Set,
            Biomes.Meads.Set,
            Biomes.Hildir.Set,
            Apiary.Set,
            Lumber.Set,
            NjordsRod.Set,
            Biomes.Secrets.Set,
            Habitat.Set,
            Loot.Set,
            EasterEggs.Set,
            Fauna.Set,
            Fauna.FrostSet,
            Fauna.PenguinSet,
            NorthLantern.Set,
            Smokehouse.Set,
            Guest.Set,
            Biomes.Pantry.Set,
            Rites.Set,
            Orchard.Set,
            Mysteries.Set,
            Pockets.Set,
            Belts.Set,
            Seasoning.Set,
            HerbTrade.Set,
            Refining.Set
        };

        /// <summary>
        /// Maps vanilla mead prefab names to status-effect categories. At the end of Register each
        /// category is written only when the vanilla effect's category is empty, so an existing
        /// category is never overwritten.
        /// </summary>
        public static readonly Dictionary<string, string> VanillaMeadCategories = new Dictionary<string, string>
        {
            ["MeadStrength"] = "km_carry",
            ["MeadHasty"] = "km_speed",
            ["MeadSwimmer"] = "km_swim",
            ["MeadLightfoot"] = "km_jump",
            ["BarleyWine"] = "km_fire",
            ["MeadFrostResist"] = "km_frost",
            ["MeadPoisonResist"] = "km_poison",
        };

        /// <summary>
        /// Filled by AddBuff and keyed by BuffDef.Id. AddItem, AddWear, AddFeast and SetBuffIcon
        /// read from it, so buffs must be registered first; an id that is not found leaves the
        /// item's effect null.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> StatusEffects = new Dictionary<string, SE_Stats>();
        /// <summary>
        /// Keyed by item id and filled by AddItem, AddWear and AddFeast (the feast material). Items
        /// whose template is missing are never stored, so SetIcon, SetBuffIcon and GetItem simply
        /// find nothing for them.
        /// </summary>
        private static readonly Dictionary<string, CustomItem> CustomItems = new Dictionary<string, CustomItem>();
        /// <summary>
        /// One record per tree id, written by PlaceFruits only after the fruit mesh bakes
        /// successfully.
        /// </summary>
        internal static readonly Dictionary<string, HungFruits> Hung = new Dictionary<string, HungFruits>();
        /// <summary>
        /// Stays null until Init binds it. The SeasonalAlways property treats null as false.
        /// </summary>
        private static ConfigEntry<bool> seasonalAlways;

        /// <summary>
        /// None of these properties caches anything: each read walks all sets again, in array order
        /// and then in each set's own list order.
        /// </summary>
        public static IEnumerable<ItemDef> Items => Sets.SelectMany(s => s.Items);
        public static IEnumerable<PlantDef> Plants => Sets.SelectMany(s => s.Plants);
        public static IEnumerable<CropDef> Crops => Sets.SelectMany(s => s.Crops);
        public static IEnumerable<TreeDef> Trees => Sets.SelectMany(s => s.Trees);
        public static IEnumerable<DropDef> Drops => Sets.SelectMany(s => s.Drops);
        public static IEnumerable<MineDropDef> MineDrops => Sets.SelectMany(s => s.MineDrops);
        public static IEnumerable<BuffDef> Buffs => Sets.SelectMany(s => s.Buffs);
        public static IEnumerable<FeastDef> Feasts => Sets.SelectMany(s => s.Feasts);
        public static IEnumerable<WearDef> Wears => Sets.SelectMany(s => s.Wears);
        public static IEnumerable<PouchPlantDef> PouchPlants => Sets.SelectMany(s => s.PouchPlants);
        public static IEnumerable<TraderOfferDef> Offers => Sets.SelectMany(s => s.Offers);
        public static IEnumerable<TraderRequestDef> Requests => Sets.SelectMany(s => s.Requests);
        public static IEnumerable<TraderTalkDef> Talk => Sets.SelectMany(s => s.Talk);
        /// <summary>
        /// Leaves out sets flagged Hidden.
        /// </summary>
        public static IEnumerable<ContentSet> VisibleSets => Sets.Where(s => !s.Hidden);

        /// <summary>Sind Saisonfeste das ganze Jahr herstellbar?</summary>
        public static bool SeasonalAlways => seasonalAlways != null && seasonalAlways.Value;

        /// <summary>Sprachschlüssel eines Anforderungs-Dialogs.</summary>
        public static string RequestToken(TraderRequestDef def) => Token("km_req_" + def.Trader + "_" + def.Item);

        /// <summary>Sprachschlüssel einer Gesprächszeile: Händler und Position unter dessen Zeilen.</summary>
        public static string TalkToken(TraderTalkDef def) =>
            Token($"km_talk_{def.Trader}_{Talk.Where(t => t.Trader == def.Trader).ToList().IndexOf(def)}");

        /// <summary>
        /// Call this once at startup. It binds the setting, builds translations immediately, and
        /// defers prefab work to PrefabManager.OnVanillaPrefabsAvailable. Register unsubscribes
        /// itself after its first run, but the feast handler stays subscribed to both item events,
        /// so it can run repeatedly.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // AddFeast reads this value only once, while it registers each feast, to set the
            // recipe's Enabled flag. That is why a change needs a restart.
            seasonalAlways = config.Bind("Inhalte", "SaisonfesteImmer", false,
                "Saison-Festmähler (Julfest im Dezember, Krebsfest im August) das ganze Jahr herstellbar (wirkt nach Neustart).");

            AddTranslations();
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += RegisterFeastFoods;
            ItemManager.OnItemsRegisteredFejd += RegisterFeastFoods;
        }

        /// <summary>Sprachschlüssel: Kleinschreibung.</summary>
        public static string Token(string id) => id.ToLowerInvariant();

        /// <summary>
        /// Returns null for an unknown id or for an item whose template could not be cloned.
        /// </summary>
        public static CustomItem GetItem(string id) => CustomItems.TryGetValue(id, out var item) ? item : null;

        /// <summary>ObjectDB-Name eines Setzlings zu einem Samenbeutel-Gewächs.</summary>
        public static string PouchSaplingId(PlantDef def) => def.Id + "_Sapling";

        /// <summary>
        /// Fills one English dictionary from every definition type, lets each feature module add
        /// its own keys to the same dictionary, then registers it in a single call. Every write
        /// uses the indexer, so when two entries share a key the later one wins silently.
        /// </summary>
        private static void AddTranslations()
        {
            var english = new Dictionary<string, string>();

            // Writes the lowercased id as the name key and id plus suffix as the description key.
            // For example, id "Foo" gives "foo" and "foo_desc". A null description adds no
            // description key.
            void Add(string id, string name, string desc, string suffix = "_desc")
            {
                english[Token(id)] = name;
                if (desc != null) english[Token(id) + suffix] = desc;
            }

            foreach (var def in Items)
                Add(def.Id, def.NameEn, def.DescEn);

            // Only plants with a positive pouch cost get a pouch sapling, matching the filter used
            // in Register. The name falls back to the fruit item's name. With cost 3 and item name
            // "Blueberries", the text ends "Costs 3 blueberries.". If no item matches, both the
            // fallback name and the item word are empty.
            foreach (var def in Plants.Where(p => p.PouchCost > 0))
            {
                var item = Items.FirstOrDefault(i => i.Id == def.Item);
                Add(PouchSaplingId(def), def.PouchNameEn ?? item?.NameEn,
                    "Plant it with the seed pouch, no cultivated ground needed. Grows back after every harvest. " +
                    $"Costs {def.PouchCost} {item?.NameEn?.ToLowerInvariant()}.");
            }
            foreach (var def in Crops)
                Add(def.Id, def.NameEn, def.DescEn);
            foreach (var def in Trees)
            {
                // The grown tree gets only a name key; its sapling gets a name and a description.
                Add(def.Id, def.NameEn, null);
                Add(def.SaplingId, def.SaplingNameEn, def.SaplingDescEn);
            }

            // Buffs use the "_tooltip" suffix so the key matches the m_tooltip that AddBuff sets.
            foreach (var def in Buffs)
                Add(def.Id, def.NameEn, def.TooltipEn, "_tooltip");
            foreach (var def in Feasts)
                Add(def.Id, def.NameEn, def.DescEn);
            foreach (var def in Wears)
                Add(def.Id, def.NameEn, def.DescEn);
            foreach (var def in PouchPlants)
                Add(def.Id, def.NameEn, def.DescEn);

            // Each request gets the key km_req_<trader>_<item>, lowercased. The "_again" variant
            // exists only when a repeat dialog is defined.
            foreach (var def in Requests)
            {
                english[RequestToken(def)] = def.DialogEn;
                if (def.DialogAgainEn != null) english[RequestToken(def) + "_again"] = def.DialogAgainEn;
            }
            // The key holds the line's index among its own trader's lines, counted in Sets order.
            foreach (var def in Talk)
                english[TalkToken(def)] = def.TextEn;

            // Only offers that add rows get a name and tooltip, keyed by their buy key.
            foreach (var def in Offers.Where(o => o.AddRows > 0))
                Add(def.BuyKey, def.NameEn, def.DescEn, "_tooltip");

            // These modules write into the same dictionary after the generic entries, so any key
            // they reuse replaces the generic text.
            Kitchen.AddTranslations(english);
            Cookbook.AddTranslations(english);
            Decor.AddTranslations(english);
            Apiary.AddTranslations(english);
            Lumber.AddTranslations(english);
            NjordsRod.AddTranslations(english);
            Habitat.AddTranslations(english);
            Loot.AddTranslations(english);
            EasterEggs.AddTranslations(english);
            Fauna.AddTranslations(english);
            NorthLantern.AddTranslations(english);
            Forge.AddTranslations(english);
            Weather.AddTranslations(english);
            Smokehouse.AddTranslations(english);
            Bastu.AddTranslations(english);
            Guest.AddTranslations(english);
            Biomes.Pantry.AddTranslations(english);
            Seasoning.AddTranslations(english);
            Glass.AddTranslations(english);
            Rites.AddTranslations(english);
            Orchard.AddTranslations(english);
            Mysteries.AddTranslations(english);
            SecretRecipes.AddTranslations(english);
            Hugin.AddTranslations(english);

            // The whole dictionary is registered under the "English" language.
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", english);
        }

        /// <summary>
        /// Unsubscribes first, so the body runs once even if the event fires again.
        /// </summary>
        private static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            // Buffs come before items, because AddItem and AddWear resolve buff ids through
            // StatusEffects.
            foreach (var def in Buffs)
                AddBuff(def);
            Kitchen.RegisterStations();
            foreach (var def in Items)
                AddItem(def);
            foreach (var def in Wears)
                AddWear(def);
            // Plants and trees create the grown prefabs that AddPouchSapling and AddTreeSapling
            // later fetch by id.
            foreach (var def in Plants)
                AddPlant(def);
            foreach (var def in Trees)
                AddTree(def);
            // erst hier, wenn alle Vorlagen und damit Farben eingetragen sind
            foreach (var def in Items)
                SetIcon(def);
            // Met-Wappen vor den Buff-Icons, damit die Met-Buffs das neue Met-Icon zeigen.
            MeadBadges.Apply(Items);
            // Buff icons are copied from item icons, so this must run after SetIcon and
            // MeadBadges.
            foreach (var def in Buffs)
                SetBuffIcon(def);
            Kitchen.RegisterTools();
            Cookbook.Register();
            Decor.Register();
            Apiary.Register();
            Lumber.Register();
            NjordsRod.Register();
            Habitat.Register();
            Loot.Register();
            Fauna.Register();
            NorthLantern.Register();
            Forge.Register();
            Refining.Register();
            Weather.Register();
            Smokehouse.Register();
            Bastu.Register();
            Guest.Register();
            Biomes.Pantry.Register();
            Glass.Register();
            Rites.Register();
            Orchard.Register();
            Mysteries.Register();
            // Each crop clones its own grown prefab and then its sapling.
            foreach (var def in Crops)
                AddCrop(def);
            // A pouch sapling needs the plant prefab from AddPlant. If that prefab failed,
            // AddPouchSapling returns without logging.
            foreach (var def in Plants.Where(p => p.PouchCost > 0))
                AddPouchSapling(def);
            foreach (var def in Trees)
                AddTreeSapling(def);
            // Pouch plants always clone the beech sapling and use the seed pouch piece table.
            // Their cost and biomes come from the definition.
            foreach (var def in PouchPlants)
            {
                var grown = Jotunn.Managers.PrefabManager.Instance.GetPrefab(def.Grown);
                if (grown)
                    AddSapling(def.Id, "Beech_Sapling", def.Seed, def.Cost, grown, def.Biomes, "_KM_SeedPouchPieceTable");
                else
                    Jotunn.Logger.LogError($"{def.Id}: Strauch '{def.Grown}' fehlt");
            }

            // Gärungen, deren Quelle nicht im Metkessel entsteht, kommen zuletzt.
            var ketillBases = new HashSet<string>(Items.Where(i => i.Station == "piece_MeadCauldron").Select(i => i.Id));
            // OrderBy is stable and puts false before true. Items whose fermenter source is
            // produced at piece_MeadCauldron, or that do not ferment at all, keep their order; the
            // rest move to the end. For example, an item fermenting from a base brewed at another
            // station becomes true and is registered last.
            foreach (var def in Items.OrderBy(d => IsLateFerment(d, ketillBases)))
                AddConversions(def);
            // Hands trader offers, requests and talk lines to Patches in one call.
            Patches.SetTraders(Offers, Requests, Talk);
            foreach (var def in Drops)
                AddDrop(def);
            foreach (var def in MineDrops)
                Patches.AddMineDrop(def);
            // Feasts run after items and buffs because AddFeast looks up buffs and creates the
            // "<Id>_Material" item.
            foreach (var def in Feasts)
                AddFeast(def);
            // Festmahl-Buffs nehmen ihr Icon vom "<Id>_Material", das erst AddFeast anlegt.
            foreach (var def in Buffs.Where(b => Feasts.Any(f => b.IconFrom == f.Id + "_Material")))
                SetBuffIcon(def);

            // GetPrefab may return null for a missing vanilla mead; the null-conditional chain
            // then yields a null effect and the entry is skipped.
            foreach (var kvp in VanillaMeadCategories)
            {
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(kvp.Key);
                var effect = prefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_consumeStatusEffect;
                if (effect != null && string.IsNullOrEmpty(effect.m_category))
                    effect.m_category = kvp.Value;
            }

            // These two run last, after every other registration.
            SecretRecipes.Register();
            Hugin.Register();
            Icons.LogSummary();
        }

        /// <summary>
        /// The name and tooltip tokens match the keys AddTranslations wrote for this buff.
        /// Configure runs after the defaults are set, so it can change duration and category. A
        /// repeated id replaces the earlier effect in StatusEffects.
        /// </summary>
        private static void AddBuff(BuffDef def)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = def.Id;
            se.m_name = "$" + Token(def.Id);
            se.m_tooltip = "$" + Token(def.Id) + "_tooltip";
            se.m_ttl = def.DurationSeconds;
            se.m_category = def.Category ?? string.Empty;
            def.Configure?.Invoke(se);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            StatusEffects[def.Id] = se;
            Patches.AddSpecialBuff(def);
        }

        /// <summary>
        /// Does nothing unless IconFrom names a stored custom item and the buff has a stored
        /// effect. The icon is the source item's first icon, or null when the item has no icons.
        /// </summary>
        private static void SetBuffIcon(BuffDef def)
        {
            if (CustomItems.TryGetValue(def.IconFrom ?? string.Empty, out var source) &&
                StatusEffects.TryGetValue(def.Id, out var se))
            {
                var icons = source.ItemDrop.m_itemData.m_shared.m_icons;
                se.m_icon = icons.Length > 0 ? icons[0] : null;
            }
        }

        /// <summary>
        /// Returns null for unknown ids, including buffs not yet registered.
        /// </summary>
        public static SE_Stats GetStatusEffect(string id)
        {
            return StatusEffects.TryGetValue(id, out var se) ? se : null;
        }

        /// <summary>
        /// Ingredients become requirements only when a station is set, so an item without a station
        /// gets no recipe requirements. If the template is missing, the error is logged and the
        /// item is neither registered nor stored.
        /// </summary>
        private static void AddItem(ItemDef def)
        {
            var config = new ItemConfig
            {
                Name = "$" + Token(def.Id),
                Description = "$" + Token(def.Id) + "_desc",
                CraftingStation = def.Station,
                MinStationLevel = def.StationLevel,
                Amount = def.Amount,
                StackSize = def.StackSize,
                Weight = def.Weight,
                RequireOnlyOneIngredient = def.AnyOne
            };
            if (def.Station != null)
                foreach (var (resource, amount) in def.Ingredients)
                    config.AddRequirement(resource, amount, 0);

            var item = new CustomItem(def.Id, def.CloneFrom, config);
            if (!item.ItemPrefab)
            {
                Jotunn.Logger.LogError($"{def.Id}: Vorlage '{def.CloneFrom}' nicht gefunden");
                return;
            }

            var shared = item.ItemDrop.m_itemData.m_shared;
            // Without Food every food value is zero. The drink flag is OR-ed, so a template that
            // is already a drink stays one.
            shared.m_food = def.Food?.Health ?? 0f;
            shared.m_foodStamina = def.Food?.Stamina ?? 0f;
            shared.m_foodEitr = def.Food?.Eitr ?? 0f;
            shared.m_foodRegen = def.Food?.Regen ?? 0f;
            shared.m_foodBurnTime = def.Food?.DurationSeconds ?? 0f;
            shared.m_isDrink |= def.Drink;
            shared.m_consumeStatusEffect = def.Buff != null && StatusEffects.TryGetValue(def.Buff, out var se) ? se : null;
            // A buff id that is not found is logged, but the item is still registered without the
            // effect.
            if (def.Buff != null && shared.m_consumeStatusEffect == null)
                Jotunn.Logger.LogError($"{def.Id}: Buff '{def.Buff}' nicht gefunden");
            // Anything with food or a buff becomes a consumable; everything else becomes a
            // material.
            shared.m_itemType = def.Food != null || def.Buff != null
                ? ItemDrop.ItemData.ItemType.Consumable
                : ItemDrop.ItemData.ItemType.Material;
            // A value of zero or less keeps the template's value.
            if (def.Value > 0) shared.m_value = def.Value;

            Visuals.Apply(item.ItemPrefab, def.Tint, def.Paint);

            if (def.Model != null)
            {
                // The model goes on the template's "attach" child when one exists, otherwise on
                // the root. The original mesh is removed only if attaching succeeded.
                var attach = item.ItemPrefab.transform.Find("attach") ?? item.ItemPrefab.transform;
                var model = Models.EnsurePickupFootprint(def.Model, Models.MinimumPickupFootprint);
                if (Models.Attach(attach, model, Vector3.zero, Quaternion.identity, 1f, false))
                    Models.RemoveOriginal(item.ItemPrefab);
            }

            ItemManager.Instance.AddItem(item);
            CustomItems[def.Id] = item;
        }

        /// <summary>
        /// Wear items never lose durability. The set size applies only when a set name exists and
        /// is 0 otherwise. Ids not found in StatusEffects leave the equip and set effects null.
        /// </summary>
        private static void AddWear(WearDef def)
        {
            var config = new ItemConfig { Name = "$" + Token(def.Id), Description = "$" + Token(def.Id) + "_desc" };
            var item = new CustomItem(def.Id, def.CloneFrom, config);
            if (!item.ItemPrefab)
            {
                Jotunn.Logger.LogError($"{def.Id}: Vorlage '{def.CloneFrom}' nicht gefunden");
                return;
            }

            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_useDurability = false;
            shared.m_equipStatusEffect = def.EquipBuff != null && StatusEffects.TryGetValue(def.EquipBuff, out var se) ? se : null;
            shared.m_setName = def.SetName ?? string.Empty;
            shared.m_setSize = def.SetName != null ? def.SetSize : 0;
            shared.m_setStatusEffect = def.SetBuff != null && StatusEffects.TryGetValue(def.SetBuff, out var setSe) ? setSe : null;
            Visuals.Apply(item.ItemPrefab, def.Tint, def.Paint);

            // The icon is rendered from the tinted prefab; if rendering fails, the template's icon
            // stays.
            var icon = Visuals.RenderIcon(item.ItemPrefab);
            if (icon) shared.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(item);
            CustomItems[def.Id] = item;
        }

        /// <summary>
        /// Runs after every item exists, so IconFrom can name another item's prefab. The last
        /// argument is true only for drinks without their own model. On failure a warning is logged
        /// and the old icon is kept.
        /// </summary>
        private static void SetIcon(ItemDef def)
        {
            if (!CustomItems.TryGetValue(def.Id, out var item)) return;

            var source = def.IconFrom == null ? item.ItemPrefab
                : Jotunn.Managers.PrefabManager.Instance.GetPrefab(def.IconFrom);
            var icon = source ? Visuals.RenderItemIcon(source, def.Id, def.Drink && def.Model == null) : null;
            if (icon)
                item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            else
                Jotunn.Logger.LogWarning($"{def.Id}: Icon aus '{def.IconFrom ?? def.Id}' konnte nicht gerendert werden");
        }

        /// <summary>
        /// True when the item ferments from something not brewed at the mead cauldron.
        /// </summary>
        public static bool IsLateFerment(ItemDef def, HashSet<string> ketillBases)
            => def.FermentFrom != null && !ketillBases.Contains(def.FermentFrom);

        /// <summary>
        /// The clay oven also cooks on piece_oven, and the cooking station also cooks on its iron
        /// variant. For example, "piece_cookingstation" gives two conversions; any other station
        /// gives one.
        /// </summary>
        public static string[] CookStations(ItemDef def)
            => def.CookStation == "KM_piece_ClayOven" ? new[] { "KM_piece_ClayOven", "piece_oven" }
            : def.CookStation == "piece_cookingstation"
                ? new[] { "piece_cookingstation", "piece_cookingstation_iron" }
            : new[] { def.CookStation };

        /// <summary>
        /// An item can get a cooking, a fermenter and a windmill conversion at the same time; each
        /// is independent.
        /// </summary>
        private static void AddConversions(ItemDef def)
        {
            if (def.CookFrom != null)
                foreach (var station in CookStations(def))
                    ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
                    {
                        Station = station,
                        FromItem = def.CookFrom,
                        ToItem = def.Id,
                        CookTime = def.CookSeconds
                    }));

            if (def.FermentFrom != null)
                ItemManager.Instance.AddItemConversion(new CustomItemConversion(new FermenterConversionConfig
                {
                    FromItem = def.FermentFrom,
                    ToItem = def.Id,
                    ProducedItems = def.FermentAmount
                }));

            if (def.MillFrom != null)
                ItemManager.Instance.AddItemConversion(new CustomItemConversion(new SmelterConversionConfig
                {
                    Station = Smelters.Windmill,
                    FromItem = def.MillFrom,
                    ToItem = def.Id
                }));
        }

        /// <summary>
        /// The clone must have a Pickable and the fruit item must exist. The pickable's extra drops
        /// and override name are cleared so only the defined fruit and amount remain.
        /// </summary>
        private static void AddPlant(PlantDef def)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(def.Id, def.CloneFrom);
            var fruit = PrefabManager.Instance.GetPrefab(def.Item);
            var pickable = prefab ? prefab.GetComponent<Pickable>() : null;
            if (!pickable || !fruit)
            {
                Jotunn.Logger.LogError($"{def.Id}: Vorlage '{def.CloneFrom}' oder Item '{def.Item}' fehlt");
                return;
            }

            pickable.m_itemPrefab = fruit;
            pickable.m_amount = def.Amount;
            pickable.m_overrideName = string.Empty;
            pickable.m_respawnTimeMinutes = def.RespawnMinutes;
            pickable.m_extraDrops.m_drops.Clear();
            Visuals.Apply(prefab, def.Tint, def.Paint);

            // A fruit model replaces every mesh under the part that hides on picking, including
            // inactive ones.
            if (def.FruitModel != null && pickable.m_hideWhenPicked)
                foreach (var mesh in pickable.m_hideWhenPicked.GetComponentsInChildren<MeshFilter>(true))
                    Models.Replace(mesh, def.FruitModel);

            // The model sits on the part that hides on picking when there is one, so it disappears
            // on harvest. It is turned 37 degrees around the vertical axis.
            if (def.Model != null)
            {
                var carrier = pickable.m_hideWhenPicked ? pickable.m_hideWhenPicked.transform : prefab.transform;
                var model = Models.EnsurePickupFootprint(def.Model, Models.MinimumPickupFootprint);
                if (Models.Attach(carrier, model, Vector3.zero, Quaternion.Euler(0f, 37f, 0f), 1f, true))
                    Models.RemoveOriginal(prefab);
            }

            // A respawning plant without a hide-on-pick part gets its visible children grouped, so
            // picking can hide them.
            if (def.RespawnMinutes > 0f && !pickable.m_hideWhenPicked)
                pickable.m_hideWhenPicked = GroupVisuals(prefab);

            // The Destructible is removed only when no DropOnDestroyed exists; otherwise the plant
            // stays destructible.
            DestroyComponent(prefab.GetComponent<StaticTarget>());
            if (!prefab.GetComponent<DropOnDestroyed>())
                DestroyComponent(prefab.GetComponent<Destructible>());

            Habitat.Apply(def, prefab);
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(prefab, false, def.Spawn));
        }

        /// <summary>
        /// Scans every renderer, including inactive ones, and replaces each material whose name
        /// contains nameContains, ignoring case. A repaint that returns nothing leaves that slot
        /// alone. The array is written back only when a slot changed. Returns how many slots were
        /// replaced, or 0 for a missing prefab or painter.
        /// </summary>
        internal static int RepaintMatching(GameObject prefab, string nameContains, string look, FaunaLook.Painter painter)
        {
            if (!prefab || painter == null) return 0;
            var repainted = 0;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (!material || material.name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var replacement = FaunaLook.Repaint(material, look, painter);
                    if (!replacement) continue;
                    materials[i] = replacement;
                    changed = true;
                    repainted++;
                }
                if (changed) renderer.sharedMaterials = materials;
            }
            return repainted;
        }

        /// <summary>
        /// The raspberry bush is used only as a donor for the pick effect, skill and harvest stat.
        /// The tree is skipped if the crown, the fruit or the bush is missing.
        /// </summary>
        private static void AddTree(TreeDef def)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(def.Id, def.CloneFrom);
            var fruit = PrefabManager.Instance.GetPrefab(def.Fruit);
            var bush = PrefabManager.Instance.GetPrefab("RaspberryBush")?.GetComponent<Pickable>();
            var crown = prefab ? CrownOf(prefab) : null;
            if (!crown || !fruit || !bush)
            {
                Jotunn.Logger.LogError($"{def.Id}: Baum-Vorlage '{def.CloneFrom}' oder Frucht '{def.Fruit}' fehlt");
                return;
            }

            DestroyComponent(prefab.GetComponent<HoverText>());

            // Leaves are tinted only when a tint is set. Repainting runs in both cases and returns
            // 0 without a painter.
            if (def.LeafTint is Color leaves) Visuals.TintMatching(prefab, "leaf", leaves);
            RepaintMatching(prefab, "leaf", def.Id + "_leaf", def.LeafPaint);
            RepaintMatching(prefab, "bark", def.Id + "_bark", def.BarkPaint);

            // The fruit mesh joins the finest LOD, so it is drawn together with the detailed
            // crown.
            var hung = PlaceFruits(def, crown, prefab.layer);
            AddToFirstLod(prefab, hung.GetComponent<Renderer>());

            var pickable = prefab.AddComponent<Pickable>();
            pickable.m_itemPrefab = fruit;
            pickable.m_amount = def.Amount;
            pickable.m_respawnTimeMinutes = def.RespawnMinutes;
            pickable.m_overrideName = "$" + Token(def.Id);
            pickable.m_hideWhenPicked = hung;
            pickable.m_pickEffector = bush.m_pickEffector;
            pickable.m_pickRaiseSkill = bush.m_pickRaiseSkill;
            pickable.m_harvestStat = bush.m_harvestStat;

            // Spawn scale is ±10% around Scale; for example, 2 gives 1.8 to 2.2. This changes the
            // shared definition, and AddTreeSapling uses the same range.
            def.Spawn.ScaleMin = def.Scale * 0.9f;
            def.Spawn.ScaleMax = def.Scale * 1.1f;
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(prefab, false, def.Spawn));
        }

        /// <summary>Die Krone des Baums: das größte Laub-Drahtgitter der feinsten Detailstufe.</summary>
        internal static MeshFilter CrownOf(GameObject tree)
        {
            // Keeps only filters that have a mesh and a renderer with a material named like
            // "leaf", and picks the one with the largest squared bounds diagonal.
            static MeshFilter Largest(IEnumerable<MeshFilter> filters) => filters
                .Where(f => f && f.sharedMesh && f.GetComponent<MeshRenderer>()
                    && f.GetComponent<MeshRenderer>().sharedMaterials.Any(m => m && m.name.IndexOf("leaf", StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(f => f.sharedMesh.bounds.size.sqrMagnitude)
                .FirstOrDefault();

            // Searches LOD 0 first. A missing LOD group, or no leafy mesh in LOD 0, falls back to
            // every mesh filter in the tree. Renderers without a MeshFilter become null and are
            // filtered out.
            var lod = tree.GetComponentInChildren<LODGroup>(true);
            var lods = lod ? lod.GetLODs() : null;
            return Largest(lods is { Length: > 0 }
                    ? lods[0].renderers.Where(r => r).Select(r => r.GetComponent<MeshFilter>())
                    : Enumerable.Empty<MeshFilter>())
                ?? Largest(tree.GetComponentsInChildren<MeshFilter>(true));
        }

        /// <summary>Hängt einen Renderer an die feinste Detailstufe an.</summary>
        internal static void AddToFirstLod(GameObject prefab, Renderer renderer)
        {
            // Does nothing without a renderer, a LOD group or any LOD. GetLODs returns a copy, so
            // SetLODs is needed for the change to take effect.
            var lod = prefab.GetComponentInChildren<LODGroup>(true);
            if (!renderer || !lod) return;
            var lods = lod.GetLODs();
            if (lods.Length == 0) return;
            lods[0].renderers = (lods[0].renderers ?? Array.Empty<Renderer>()).Concat(new[] { renderer }).ToArray();
            lod.SetLODs(lods);
        }

        /// <summary>Das Wind-Material einer Krone: ein Material mit _SwayDistance, Rinde bevorzugt.</summary>
        internal static Material WindTemplate(MeshRenderer crown)
        {
            // Collects materials that have _SwayDistance, prefers one named like "bark", and
            // returns null when none exists or the crown is missing.
            var windy = crown
                ? crown.sharedMaterials.Where(m => m && m.HasProperty("_SwayDistance")).ToList()
                : new List<Material>();
            return windy.FirstOrDefault(m => m.name.IndexOf("bark", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? windy.FirstOrDefault();
        }

        /// <summary>
        /// Verteilt bis zu def.FruitCount Früchte an Ästen und in der Krone und backt sie zu einem Mesh,
        /// das mit dem Wind-Material der Krone schwingt.
        /// </summary>
        internal static GameObject PlaceFruits(TreeDef def, MeshFilter crown, int layer)
        {
            // The fruit holder is a child of the crown's transform, so all points are in that
            // transform's local space.
            var tree = crown.transform;
            var parent = new GameObject("fruits") { layer = layer };
            parent.transform.SetParent(tree, false);

            // The seed depends only on the id, so the same tree gets the same fruit layout on
            // every run. Bark is sampled before leaves from the same generator, so swapping the
            // two calls changes the layout.
            var random = new System.Random(StableSeed(def.Id));
            var bark = SurfacePoints(crown, tree, "bark", random, 600);
            var leaves = SurfacePoints(crown, tree, "leaf", random, 600);
            var all = bark.Concat(leaves).ToList();
            // With an unreadable crown the empty holder is returned. It has no renderer, so
            // AddToFirstLod skips it, but it still serves as the hide-on-pick object.
            if (all.Count == 0)
            {
                Jotunn.Logger.LogWarning($"{def.Id}: Krone nicht lesbar, keine Früchte");
                return parent;
            }

            var min = all.Min(p => p.y);
            var height = all.Max(p => p.y) - min;
            // The trunk axis is the average xz position of bark points in the lowest 15% of the
            // height. Without such points it falls back to the origin.
            var foot = bark.Where(p => p.y < min + height * 0.15f).DefaultIfEmpty(Vector3.zero).ToList();
            var axis = new Vector2(foot.Average(p => p.x), foot.Average(p => p.z));
            // The crown radius is the farthest horizontal leaf point from the axis, at least 0.3,
            // or 1 when there are no leaves.
            var crownRadius = Mathf.Max(0.3f, leaves.Count > 0 ? leaves.Max(p => Horizontal(p, axis)) : 1f);

            // The trunk radius is the farthest horizontal bark point in the lowest 30%. Branch
            // points lie above 40% and farther out than the larger of 1.6 times the trunk radius
            // and 0.12 times the crown radius. For example, a trunk of 0.2 and a crown of 3 give
            // max(0.32, 0.36) = 0.36.
            var trunk = bark.Where(p => p.y < min + height * 0.3f).Select(p => Horizontal(p, axis)).DefaultIfEmpty(0f).Max();
            var branches = bark.Where(p => p.y > min + height * 0.4f && Horizontal(p, axis) > Mathf.Max(trunk * 1.6f, crownRadius * 0.12f)).ToList();
            // Inner points are leaf points above 45% height and within 55% of the crown radius.
            // Each is pulled 35% toward the axis at its own height.
            var inner = leaves.Where(p => p.y > min + height * 0.45f && Horizontal(p, axis) < crownRadius * 0.55f)
                .Select(p => Vector3.Lerp(p, new Vector3(axis.x, p.y, axis.y), 0.35f)).ToList();

            // Dividing by Scale offsets the tree's spawn scale, so fruit keeps its size. The hang
            // offset is half the fruit's height, corrected for the transform's y scale, plus 0.01,
            // so each fruit hangs below its anchor.
            var scale = 1f / def.Scale;
            var lossy = tree.lossyScale;
            var hang = Models.Size(def.FruitModel).y * scale * 0.5f / Mathf.Max(0.01f, lossy.y) + 0.01f;
            // Fruits must be more than 22% of the crown radius apart; a crown of 3 gives 0.66.
            var spacing = crownRadius * 0.22f;

            // Greedy selection: branch points are tried first, then inner points. A point is kept
            // only if it is far enough from every kept point, and selection stops at FruitCount.
            var anchors = new List<Vector3>();
            foreach (var point in branches.Concat(inner))
            {
                if (anchors.Count >= def.FruitCount) break;
                if (anchors.All(c => (c - point).sqrMagnitude > spacing * spacing)) anchors.Add(point);
            }

            // Dividing by the lossy scale cancels the parent's scaling. NonZero stops near-zero
            // axes from blowing up the result.
            var size = def.FruitModel.Scale * scale;
            var baked = new Vector3(size / NonZero(lossy.x), size / NonZero(lossy.y), size / NonZero(lossy.z));
            var instances = new List<Matrix4x4>();
            foreach (var point in anchors)
            {
                // Each fruit gets a random tilt of ±15 degrees around x and a random turn around
                // the vertical axis.
                var turn = Quaternion.Euler((float)random.NextDouble() * 30f - 15f, (float)random.NextDouble() * 360f, 0f);
                instances.Add(Matrix4x4.TRS(point + Vector3.down * hang, turn, baked));
            }

            // Bake returns the vertex count of each fruit copy. The wind loop below relies on that
            // count to map vertices back to their anchor.
            var mesh = Models.Bake(def.FruitModel, instances, "km_fruits_" + def.Id,
                out var vertexSources, out var verticesPerPiece);
            if (!mesh)
            {
                Jotunn.Logger.LogWarning($"{def.Id}: Fruchtmodell '{def.FruitModel?.Name}' fehlt, keine Früchte");
                return parent;
            }

            // Wind data is written only when the crown's wind material has a positive _Height.
            var template = WindTemplate(crown.GetComponent<MeshRenderer>());
            var windHeight = template && template.HasProperty("_Height") ? template.GetFloat("_Height") : 0f;
            if (template && windHeight > 0f)
            {
                var vertices = mesh.vertices;
                var heights = new List<Vector2>(vertices.Length);
                // UV channel 1 gets y = clamp(windDepth · sqrt(|vertex| / |anchor|)), where
                // windDepth = anchor height / _Height. For example, an anchor at height 4 with
                // _Height 8 gives 0.5, and a vertex as far from the origin as its anchor also
                // gives 0.5.
                for (var anchor = 0; anchor < anchors.Count; anchor++)
                {
                    var a = anchors[anchor];
                    var windDepth = Mathf.Clamp01(a.y / windHeight);
                    var radius = Mathf.Max(0.01f, a.magnitude);
                    for (var vertex = anchor * verticesPerPiece;
                         vertex < (anchor + 1) * verticesPerPiece && vertex < vertices.Length; vertex++)
                        heights.Add(new Vector2(0f, Mathf.Clamp01(windDepth * Mathf.Sqrt(vertices[vertex].magnitude / radius))));
                }
                mesh.SetUVs(1, heights);
            }

            // The bounds are widened to cover the whole crown, so the fruit mesh is culled
            // together with the crown.
            var bounds = mesh.bounds;
            bounds.Encapsulate(crown.sharedMesh.bounds);
            mesh.bounds = bounds;
            parent.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = parent.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = Models.FruitMaterials(def.FruitModel, vertexSources, template);
            // Shadow and probe settings follow the crown, so the fruit is lit the same way.
            var crownRenderer = crown.GetComponent<MeshRenderer>();
            if (crownRenderer)
            {
                renderer.shadowCastingMode = crownRenderer.shadowCastingMode;
                renderer.receiveShadows = crownRenderer.receiveShadows;
                renderer.lightProbeUsage = crownRenderer.lightProbeUsage;
                renderer.reflectionProbeUsage = crownRenderer.reflectionProbeUsage;
            }

            // Records the anchors in crown-local space, the vertices per fruit and the wind height
            // used for the UVs. Without a wind template the height is 0.
            Hung[def.Id] = new HungFruits
            {
                Count = anchors.Count,
                VerticesPerFruit = verticesPerPiece,
                Anchors = anchors.ToArray(),
                Height = windHeight
            };
            Jotunn.Logger.LogInfo($"{def.Id}: {anchors.Count} Früchte ({anchors.Count(branches.Contains)} an Ästen), " +
                                  $"{branches.Count} Astpunkte, Kronenradius {crownRadius:0.00}, Stamm {trunk:0.00}, Höhe {height:0.00} (Baum-Einheiten)" +
                                  $" – ein Mesh, {mesh.vertexCount} Ecken, Wind wie '{(template ? template.name : "keiner")}'");
            if (!template) Jotunn.Logger.LogWarning($"{def.Id}: Krone ohne Wind-Shader – die Früchte stehen still");
            return parent;
        }

        /// <summary>
        /// Any magnitude below 0.0001 is treated as 1.
        /// </summary>
        private static float NonZero(float value) => Mathf.Abs(value) < 0.0001f ? 1f : value;

        /// <summary>
        /// Distance in the horizontal xz plane only; axis.y holds the z coordinate.
        /// </summary>
        private static float Horizontal(Vector3 point, Vector2 axis)
        {
            return new Vector2(point.x - axis.x, point.z - axis.y).magnitude;
        }

        /// <summary>
        /// A string hash starting at 17, multiplying by 31 and adding each character, with overflow
        /// wrapping. For example, "A" (65) gives 17·31 + 65 = 592.
        /// </summary>
        private static int StableSeed(string text)
        {
            unchecked
            {
                return text.Aggregate(17, (hash, c) => hash * 31 + c);
            }
        }

        /// <summary>Zufällige Punkte auf den Flächen eines Materials, flächengewichtet.</summary>
        private static List<Vector3> SurfacePoints(MeshFilter crown, Transform tree, string material, System.Random random, int count)
        {
            // Returns an empty list when the mesh is not CPU-readable or has no renderer.
            // Submeshes are paired with materials by index, and only those whose material name
            // contains the given text are used. Vertices are moved from crown-local space into
            // tree-local space.
            var mesh = crown.sharedMesh;
            var renderer = crown.GetComponent<MeshRenderer>();
            var points = new List<Vector3>();
            if (!mesh.isReadable || !renderer) return points;

            var vertices = mesh.vertices.Select(v => tree.InverseTransformPoint(crown.transform.TransformPoint(v))).ToArray();
            var materials = renderer.sharedMaterials;
            var triangles = new List<(Vector3 a, Vector3 b, Vector3 c, float area)>();
            for (var sub = 0; sub < mesh.subMeshCount && sub < materials.Length; sub++)
            {
                if (!materials[sub] || materials[sub].name.IndexOf(material, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var indices = mesh.GetTriangles(sub);
                for (var i = 0; i + 2 < indices.Length; i += 3)
                {
                    var a = vertices[indices[i]];
                    var b = vertices[indices[i + 1]];
                    var c = vertices[indices[i + 2]];
                    triangles.Add((a, b, c, Vector3.Cross(b - a, c - a).magnitude / 2f));
                }
            }
            var total = triangles.Sum(t => t.area);
            // Zero total area, for example no matching submesh, gives no points.
            if (total <= 0f) return points;

            for (var n = 0; n < count; n++)
            {
                // Picks a triangle in proportion to its area by subtracting areas until the target
                // runs out. The last triangle is the fallback when float rounding leaves a
                // remainder.
                var target = (float)random.NextDouble() * total;
                var pick = triangles[triangles.Count - 1];
                foreach (var t in triangles)
                {
                    target -= t.area;
                    if (target <= 0f) { pick = t; break; }
                }
                var u = (float)random.NextDouble();
                var v = (float)random.NextDouble();
                // When u + v exceeds 1, the point is folded back inside the triangle, so the
                // samples stay uniform over its area.
                if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                points.Add(pick.a + (pick.b - pick.a) * u + (pick.c - pick.a) * v);
            }
            return points;
        }

        /// <summary>
        /// Needs the tree prefab made by AddTree and returns silently without it. The sapling costs
        /// one fruit, uses the seed pouch table, and gets the same ±10% scale range as the spawned
        /// tree.
        /// </summary>
        private static void AddTreeSapling(TreeDef def)
        {
            var grown = PrefabManager.Instance.GetPrefab(def.Id);
            if (!grown) return;
            var sapling = AddSapling(def.SaplingId, def.SaplingCloneFrom, def.Fruit, 1, grown, def.SaplingBiomes, "_KM_SeedPouchPieceTable");
            var plant = sapling ? sapling.GetComponent<Plant>() : null;
            if (plant)
            {
                plant.m_minScale = def.Scale * 0.9f;
                plant.m_maxScale = def.Scale * 1.1f;
            }
        }

        /// <summary>
        /// Needs the plant prefab made by AddPlant. Pouch saplings grow in 1800 to 3600 seconds,
        /// scale 0.9 to 1.1, and need a free radius of 0.8.
        /// </summary>
        private static void AddPouchSapling(PlantDef def)
        {
            var grown = PrefabManager.Instance.GetPrefab(def.Id);
            if (!grown) return;
            var sapling = AddSapling(PouchSaplingId(def), "Beech_Sapling", def.Item, def.PouchCost, grown, def.PouchBiomes, "_KM_SeedPouchPieceTable");
            var plant = sapling ? sapling.GetComponent<Plant>() : null;
            if (!plant) return;
            plant.m_growTime = 1800f;
            plant.m_growTimeMax = 3600f;
            plant.m_minScale = 0.9f;
            plant.m_maxScale = 1.1f;
            plant.m_growRadius = 0.8f;
        }

        /// <summary>
        /// The grown crop yields Yield pieces of its own seed item and is registered as a plain
        /// prefab. The sapling goes into the cultivator table, which keeps the cultivated-ground
        /// requirement.
        /// </summary>
        private static void AddCrop(CropDef def)
        {
            var seed = PrefabManager.Instance.GetPrefab(def.Seed);
            var grown = PrefabManager.Instance.CreateClonedPrefab(def.GrownId, def.GrownCloneFrom);
            var pickable = grown ? grown.GetComponent<Pickable>() : null;
            if (!seed || !pickable)
            {
                Jotunn.Logger.LogError($"{def.Id}: Saatgut '{def.Seed}' oder Vorlage '{def.GrownCloneFrom}' fehlt");
                return;
            }

            pickable.m_itemPrefab = seed;
            pickable.m_amount = def.Yield;
            pickable.m_overrideName = string.Empty;
            pickable.m_extraDrops.m_drops.Clear();
            Visuals.Apply(grown, def.Tint, def.Paint);

            if (def.Model != null && Models.Attach(grown.transform, def.Model, Vector3.zero, Quaternion.Euler(0f, 37f, 0f), 1f, true))
                Models.RemoveOriginal(grown);

            PrefabManager.Instance.AddPrefab(grown);

            var sapling = AddSapling(def.Id, def.CloneFrom, def.Seed, 1, grown, def.Biomes, PieceTables.Cultivator);
            if (sapling) Visuals.Apply(sapling, def.Tint, def.Paint);
        }

        /// <summary>
        /// Returns null, after logging, when the template has no Plant or the seed item is missing.
        /// The sapling grows into exactly one prefab. Its menu icon is the seed's first icon, or
        /// null when the seed has none, and it costs the seed times cost.
        /// </summary>
        private static GameObject AddSapling(string id, string cloneFrom, string seed, int cost, GameObject grown, Heightmap.Biome biomes, string pieceTable)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(id, cloneFrom);
            var plant = prefab ? prefab.GetComponent<Plant>() : null;
            var seedPrefab = PrefabManager.Instance.GetPrefab(seed);
            if (!plant || !seedPrefab)
            {
                Jotunn.Logger.LogError($"{id}: Setzling-Vorlage '{cloneFrom}' oder Saatgut '{seed}' fehlt");
                return null;
            }

            plant.m_name = "$" + Token(id);
            plant.m_grownPrefabs = new[] { grown };
            plant.m_biome = biomes;
            // Außerhalb des Kultivators braucht der Setzling keinen Ackerboden.
            if (pieceTable != PieceTables.Cultivator)
            {
                plant.m_needCultivatedGround = false;
                prefab.GetComponent<Piece>().m_cultivatedGroundOnly = false;
            }

            var icon = seedPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
            var piece = new PieceConfig
            {
                Name = "$" + Token(id),
                Description = "$" + Token(id) + "_desc",
                PieceTable = pieceTable,
                Icon = icon.Length > 0 ? icon[0] : null
            };
            piece.AddRequirement(seed, cost, true);
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, piece));
            return prefab;
        }

        /// <summary>
        /// The craftable item is a material cloned from CloneFrom + "_Material", and the feast
        /// itself is placed from the serving tray for one material. A month of 0 means always
        /// available; otherwise the recipe is enabled when the setting is on or the current month
        /// matches. For example, month 12 registered in August with the setting off is disabled.
        /// </summary>
        private static void AddFeast(FeastDef def)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(def.Id, def.CloneFrom);
            var food = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!food)
            {
                Jotunn.Logger.LogError($"{def.Id}: Festmahl-Vorlage '{def.CloneFrom}' fehlt");
                return;
            }

            var materialId = def.Id + "_Material";
            var seasonal = def.OnlyInMonth == 0 || seasonalAlways.Value || DateTime.Now.Month == def.OnlyInMonth;

            var config = new ItemConfig
            {
                Name = "$" + Token(def.Id),
                Description = "$" + Token(def.Id) + "_desc",
                CraftingStation = def.Station,
                MinStationLevel = def.StationLevel,
                Enabled = seasonal
            };
            foreach (var (resource, amount) in def.Ingredients)
                config.AddRequirement(resource, amount, 0);

            var material = new CustomItem(materialId, def.CloneFrom + "_Material", config);
            Visuals.Apply(material.ItemPrefab, def.Tint);
            ItemManager.Instance.AddItem(material);
            CustomItems[materialId] = material;

            var shared = food.m_itemData.m_shared;
            shared.m_name = "$" + Token(def.Id);
            shared.m_description = "$" + Token(def.Id) + "_desc";
            shared.m_food = def.Food.Health;
            shared.m_foodStamina = def.Food.Stamina;
            shared.m_foodEitr = def.Food.Eitr;
            shared.m_foodRegen = def.Food.Regen;
            shared.m_foodBurnTime = def.Food.DurationSeconds;
            shared.m_consumeStatusEffect = def.Buff != null && StatusEffects.TryGetValue(def.Buff, out var se) ? se : null;
            Visuals.Apply(prefab, def.Tint);

            // One icon rendered from the material is used for both the food and the material. If
            // rendering fails, both keep their template icons and the piece has no icon.
            var icon = Visuals.RenderItemIcon(material.ItemPrefab, def.Id);
            if (icon)
            {
                shared.m_icons = new[] { icon };
                material.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            }

            var piece = new PieceConfig
            {
                Name = "$" + Token(def.Id),
                Description = "$" + Token(def.Id) + "_desc",
                PieceTable = PieceTables.ServingTray,
                Icon = icon
            };
            piece.AddRequirement(materialId, 1, true);
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, piece));
        }

        // Trägt Festmähler in die ObjectDB ein, die dort noch fehlen.
        private static void RegisterFeastFoods()
        {
            // Returns when ObjectDB does not exist yet, and calls UpdateRegisters only when at
            // least one feast was added. That keeps repeated calls from the two item events cheap.
            if (!ObjectDB.instance) return;
            var added = false;
            foreach (var def in Feasts)
            {
                var item = PrefabManager.Instance.GetPrefab(def.Id);
                if (item && !ObjectDB.instance.GetItemPrefab(def.Id))
                {
                    ObjectDB.instance.m_items.Add(item);
                    added = true;
                }
            }
            if (added) ObjectDB.instance.UpdateRegisters();
        }

        /// <summary>
        /// Logs and skips when the creature has no CharacterDrop or the item is missing. Max is
        /// stored one higher: Min 1 and Max 2 become 1 and 3. OnePerPlayer also turns off amount
        /// scaling.
        /// </summary>
        private static void AddDrop(DropDef def)
        {
            var creature = CreatureManager.Instance.GetCreaturePrefab(def.Creature);
            var drop = creature ? creature.GetComponent<CharacterDrop>() : null;
            var item = PrefabManager.Instance.GetPrefab(def.Item);
            if (!drop || !item)
            {
                Jotunn.Logger.LogError($"Drop {def.Item} von {def.Creature}: Kreatur oder Item fehlt");
                return;
            }

            drop.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = item,
                m_amountMin = def.Min,
                m_amountMax = def.Max + 1,
                m_chance = def.Chance,
                m_levelMultiplier = def.LevelMultiplier,
                m_onePerPlayer = def.OnePerPlayer,
                m_dontScale = def.OnePerPlayer
            });
        }

        /// <summary>
        /// Accepts null. Removal happens immediately, so later GetComponent calls on the same
        /// prefab no longer see the component.
        /// </summary>
        private static void DestroyComponent(Component component)
        {
            if (component) UnityEngine.Object.DestroyImmediate(component);
        }

        // Fasst die sichtbaren Kinder unter einem Objekt "visual" zusammen, das beim Pflücken ausgeblendet wird.
        private static GameObject GroupVisuals(GameObject prefab)
        {
            // The children are copied into a list before reparenting, because changing parents
            // while enumerating would disturb the loop. Only children with a renderer somewhere
            // below them move, and they keep their world positions.
            var visual = new GameObject("visual") { layer = prefab.layer };
            visual.transform.SetParent(prefab.transform, false);
            foreach (var child in prefab.transform.Cast<Transform>().Where(c => c != visual.transform && c.GetComponentInChildren<Renderer>(true)).ToList())
                child.SetParent(visual.transform, true);

            // Die Kapsel wandert mit den sichtbaren Teilen.
            if (prefab.GetComponent<Collider>() is CapsuleCollider body)
            {
                var copy = visual.AddComponent<CapsuleCollider>();
                copy.center = body.center;
                copy.radius = body.radius;
                copy.height = body.height;
                copy.direction = body.direction;
                copy.isTrigger = body.isTrigger;
                copy.sharedMaterial = body.sharedMaterial;
                UnityEngine.Object.DestroyImmediate(body);
            }
            return visual;
        }

        /// <summary>
        /// One entry per fruit tree, filled by PlaceFruits: the number of fruits, the vertices of
        /// each in the baked mesh, their anchor points in crown-local space, and the wind height
        /// used, or 0 when there was none.
        /// </summary>
        internal sealed class HungFruits
        {
            public int Count;
            public int VerticesPerFruit;
            public Vector3[] Anchors;
            public float Height;
        }
    }
}
