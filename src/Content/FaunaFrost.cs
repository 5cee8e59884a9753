/*
 * Adds a frysling built from the vanilla Frysling with its own night and snow-storm spawns, a
 * reindeer built from Deer, and a down cape crafted from pingvin down. FrostSet holds two buffs,
 * northern foods and drops. Register in the main part of the class calls AddFrysling, AddReindeer
 * and AddDownCape, and AddFrostTranslations is reached through AddPenguinTranslations. The
 * builders reuse the shared helpers Encounter, Clone, SetStars, SwapRagdoll, ClearDrops, Revoice
 * and Add.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Elvatec.Content.Biomes;
using static Elvatec.Content.Biomes.Make;

// The Deep North's creatures – the frysling, the reindeer herd – and their products
namespace Elvatec.Content
{
    internal static partial class Fauna
    {
        public const string Frysling = "KM_Frysling";
        public const string RimeEmber = "KM_RimeEmber";
        /// <summary>
        /// Only the meat of the elaking is defined here; its drop is attached to the vanilla
        /// Elaking creature.
        /// </summary>
        public const string ElakingMeat = "KM_ElakingMeat";
        public const string Reindeer = "KM_Reindeer";
        public const string ReindeerRagdoll = "KM_Reindeer_ragdoll";
        public const string ReindeerMeat = "KM_ReindeerMeat";
        public const string DownCape = "KM_CapePenguinDown";
        public const string DownCapeEffect = "KM_SE_DownCape";

        /// <summary>
        /// Replaces the template's health.
        /// </summary>
        public const float FryslingHealth = 180f;
        /// <summary>
        /// Above 1, so every cloned frysling sound plays higher.
        /// </summary>
        public const float FryslingPitch = 1.3f;
        /// <summary>
        /// Chance of a vanilla FrostCore on top of the rime ember, which drops every time.
        /// </summary>
        public const float FrostCoreChance = 0.25f;
        /// <summary>
        /// Root scale of the reindeer prefab, applied before SetStars so star sizes build on it.
        /// </summary>
        public const float ReindeerScale = 1.1f;

        private static readonly LevelEffects.LevelSetup[] FryslingStars =
        {
            Star(1.1f, 0.05f, 0.2f, 0.1f),
            Star(1.2f, 0.08f, -0.2f, 0.3f)
        };

        private static readonly LevelEffects.LevelSetup[] ReindeerStars =
        {
            Star(1.1f, 0f, -0.2f, 0.15f),
            Star(1.2f, 0f, -0.5f, 0.35f)
        };

        /// <summary>
        /// Static content for the frost group. The down cape buff and the hjortron liqueur buff
        /// both block Cold, and the liqueur buff lasts 1,200 seconds. The set also holds frost
        /// items, foods and drops; the elaking meat drop is keyed to the vanilla Elaking, not to a
        /// creature built here.
        /// </summary>
        public static readonly ContentSet FrostSet = new ContentSet
        {
            Name = "Frostnächte",
            Buffs = new[]
            {
                new BuffDef
                {
                    // Configure adds a Resistant modifier against frost damage on top of blocking
                    // Cold. AddDownCape makes this buff the cape's equip effect.
                    Id = DownCapeEffect, NameEn = "Pingvin down cape",
                    TooltipEn = "Down and elaking hair hold the warmth in. Resistant to frost, and the chill of the night does not reach you.",
                    BlockStatus = new[] { "Cold" },
                    Configure = se => se.m_mods.Add(Make.Resist(HitData.DamageType.Frost, HitData.DamageModifier.Resistant))
                },
                new BuffDef
                {
                    Id = "KM_SE_Hjortron", NameEn = "Warmed by hjortron",
                    TooltipEn = "Cloudberry liqueur glows in your belly. The cold of the night does not reach you, +15 % stamina regeneration.",
                    DurationSeconds = 20f * 60f, IconFrom = "KM_CloudberryLiqueur",
                    BlockStatus = new[] { "Cold" },
                    Configure = se => se.m_staminaRegenMultiplier = 1.15f
                }
            },
            Items = new[]
            {
                new ItemDef
                {
                    // Cloned from SurtlingCore with a blue-shifted tint. The frysling drops it at
                    // full chance, scaled by level.
                    Id = RimeEmber, CloneFrom = "SurtlingCore", Tint = Rgb(0.55f, 0.8f, 1.2f),
                    NameEn = "Rime ember", StackSize = 30,
                    DescEn = "The cold heart a frysling burns with. It glows blue and freezes your fingers. Feed it to a rime lantern, or use it to chill a sorbet."
                },
                new ItemDef
                {
                    Id = "KM_RimeSorbet", CloneFrom = "Raspberry", NameEn = "Hjortronsorbet",
                    Model = Make.Model("berry_handful", 1.3f, ("berry", "F2A640")),
                    DescEn = "Cloudberries and sea buckthorn syrup frozen over a rime ember until they turn to snow. Cold, sweet and gone too fast.",
                    Food = Make.Food(30f, 110f, 5f, 45f, 0f),
                    Station = "KM_piece_HarvestCauldron", StationLevel = 7, Amount = 2,
                    Ingredients = Use(("Cloudberry", 4), ("KM_SeaBuckthornSyrup", 1), (RimeEmber, 1))
                },
                new ItemDef
                {
                    Id = ElakingMeat, CloneFrom = "MooseMeat", Tint = Rgb(0.6f, 0.5f, 0.65f),
                    NameEn = "Elaking meat",
                    DescEn = "Dark, sinewy meat of the elaking. It smells of smoke and lamp oil, but roasted it is better than you fear."
                },
                new ItemDef
                {
                    Id = "KM_ElakingRoast", CloneFrom = "CookedMooseMeat", Tint = Rgb(0.7f, 0.55f, 0.6f),
                    NameEn = "Roast elaking", DescEn = "Elaking meat turned on the iron spit until the lamp-oil smell is gone.",
                    Food = Make.Food(96f, 28f, 6f, 25f, 0f),
                    CookFrom = ElakingMeat, CookStation = "piece_cookingstation_iron", CookSeconds = 40f
                },
                new ItemDef
                {
                    Id = "KM_ElakingStew", CloneFrom = "FierySvinstew", Tint = Rgb(0.75f, 0.6f, 0.7f),
                    NameEn = "Elakinggryta",
                    DescEn = "The night hunter of the north, stewed with angelica and lingonsylt. Tastes of victory and a little of smoke.",
                    Food = Make.Food(118f, 38f, 8f, 35f, 0f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 7,
                    Ingredients = Use((ElakingMeat, 2), ("KM_Angelica", 1), ("KM_Lingonsylt", 1))
                },
                new ItemDef
                {
                    Id = ReindeerMeat, CloneFrom = "DeerMeat", Tint = Rgb(0.8f, 0.6f, 0.6f),
                    NameEn = "Reindeer meat",
                    DescEn = "Lean, dark meat of the reindeer of the Deep North. The best meat for renskav."
                },
                new ItemDef
                {
                    Id = "KM_Renskav", CloneFrom = "DeerStew", Tint = Rgb(0.85f, 0.7f, 0.65f),
                    NameEn = "Renskav med lingon",
                    DescEn = "Shaved reindeer fried quickly with chanterelles and served with lingonsylt – the dish of the reindeer herders.",
                    Food = Make.Food(112f, 38f, 7f, 35f, 0f),
                    Station = "KM_piece_HunterCauldron", StationLevel = 7,
                    Ingredients = Use((ReindeerMeat, 2), ("KM_Chanterelles", 2), ("KM_Lingonsylt", 1))
                },
                new ItemDef
                {
                    Id = "KM_CloudberryLiqueur", CloneFrom = "MeadTasty", Model = Make.Horn("F2A640"),
                    NameEn = "Hjortronlikör", Drink = true,
                    DescEn = "Golden cloudberry liqueur sweetened with frost honey. A sip keeps out the cold of the night for 20 minutes and your breath comes easier (+15 % stamina regeneration). Stacks with meads.",
                    Buff = "KM_SE_Hjortron",
                    Station = "piece_cauldron", StationLevel = 7, Amount = 2,
                    Ingredients = Use(("Cloudberry", 6), ("KM_HoneyFrost", 1))
                },
                new ItemDef
                {
                    Id = "KM_SmokedBlubber", CloneFrom = "SealBlubber", Tint = Rgb(0.75f, 0.55f, 0.4f),
                    NameEn = "Rökt späck",
                    DescEn = "Seal blubber smoked slowly until it is firm and golden. Rich, salty and filling for a long time.",
                    Food = Make.Food(48f, 16f, 2f, 60f, 0f),
                    CookFrom = "SealBlubber", CookStation = "KM_piece_Smokehouse", CookSeconds = 180f
                }
            },
            Drops = new[]
            {
                new DropDef { Creature = Frysling, Item = RimeEmber, Chance = 1f, LevelMultiplier = true },
                new DropDef { Creature = Frysling, Item = "FrostCore", Chance = FrostCoreChance },
                new DropDef { Creature = "Elaking", Item = ElakingMeat, Min = 1, Max = 2, Chance = 1f, LevelMultiplier = true },
                new DropDef { Creature = Reindeer, Item = ReindeerMeat, Min = 1, Max = 2, Chance = 1f, LevelMultiplier = true },
                new DropDef { Creature = Reindeer, Item = "DeerHide", Min = 1, Max = 2, Chance = 1f }
            }
        };

        /// <summary>
        /// Reached from AddPenguinTranslations, and uses the same token keys as AddTranslations.
        /// </summary>
        private static void AddFrostTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(Frysling)] = "Frysling";
            english[ContentLoader.Token(Reindeer)] = "Reindeer";
            english[ContentLoader.Token(DownCape)] = "Pingvin down cape";
            english[ContentLoader.Token(DownCape) + "_desc"] =
                "A light cape of pingvin down lined with elaking hair. Resistant to frost, and the chill of the night does not reach you.";
        }

        // the frysling walks the Deep North at night, and by day only in a snow storm
        private static void AddFrysling()
        {
            // Local builder for the two frysling spawn rules. The night rule works in any weather,
            // while the day rule requires the SnowStorm environment. Both use DeepNorth, at most
            // two spawned, a 240 s interval, minimum altitude 10 and up to level 3.
            SpawnConfig Rule(string name, bool night, int chance) => new SpawnConfig
            {
                Name = name, Biome = Heightmap.Biome.DeepNorth, MaxSpawned = 2, SpawnInterval = 240f,
                SpawnChance = chance, SpawnDistance = 64f, MinGroupSize = 1, MaxGroupSize = 2,
                MinAltitude = 10f, MaxLevel = 3, SpawnAtDay = !night, SpawnAtNight = night,
                RequiredEnvironments = night ? null : new List<string> { "SnowStorm" }
            };

            // Clone accepts one spawn rule only, so this creature config with two rules is
            // assembled here and the name is set by hand below.
            var config = new CreatureConfig();
            config.AddSpawnConfig(Rule("KM_Frysling_night", true, 12));
            config.AddSpawnConfig(Rule("KM_Frysling_storm", false, 20));
            var creature = new CustomCreature(Frysling, "Frysling", config);
            var character = creature.Prefab ? creature.Prefab.GetComponent<Character>() : null;
            // Without a Character the template counts as absent, and nothing is registered.
            if (!character)
            {
                Jotunn.Logger.LogError($"{Frysling}: Vorlage Frysling fehlt");
                return;
            }
            var prefab = creature.Prefab;
            character.m_name = "$" + ContentLoader.Token(Frysling);
            character.m_faction = (Character.Faction)13;
            character.m_health = FryslingHealth;
            // Frost does nothing to it, and fire hits it very hard.
            character.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
            character.m_damageModifiers.m_fire = HitData.DamageModifier.VeryWeak;
            // a creature of frost carries no warmth or fire areas
            const EffectArea.Type warmth = EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.Burning | EffectArea.Type.WarmCozyArea;
            // Removes every effect area whose type shares at least one flag with the warmth mask;
            // areas with none of these flags stay.
            foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true).Where(a => (a.m_type & warmth) != 0).ToList())
                UnityEngine.Object.DestroyImmediate(area);
            // Sound clones get pitch × 1.3 and the suffix _km_frysling.
            Revoice(prefab, FryslingPitch, "_km_frysling");
            SetStars(prefab, FryslingStars);
            ClearDrops(prefab);
            Add(creature);
        }

        private static void AddReindeer()
        {
            // Built on Deer for the DeepNorth. Groups of up to three and a minimum altitude of 5
            // override the shared encounter defaults. Template drops are emptied, and FrostSet
            // lists meat and hide for it.
            var spawn = Encounter(Reindeer, Heightmap.Biome.DeepNorth, max: 3, interval: 400f, chance: 12f, distance: 64f);
            spawn.MaxGroupSize = 3;
            spawn.MinAltitude = 5f;
            var reindeer = Clone(Reindeer, "Deer", spawn);
            if (reindeer == null) return;
            var prefab = reindeer.Prefab;
            prefab.transform.localScale = Vector3.one * ReindeerScale;
            FaunaLook.Repaint(prefab, "reindeer", FaunaLook.Reindeer);
            SwapRagdoll(prefab, ReindeerRagdoll, "reindeer", FaunaLook.Reindeer);
            SetStars(prefab, ReindeerStars);
            ClearDrops(prefab);
            Add(reindeer);
        }

        private static void AddDownCape()
        {
            // Follows the same pattern as AddCape, from CapeLinen at workbench level 4, with six
            // pingvin down, four elaking hair bundles and six linen thread. The tint goes through
            // the first colour argument of Visuals.Apply instead of a kept paint.
            var recipe = new ItemConfig
            {
                Name = "$" + ContentLoader.Token(DownCape),
                Description = "$" + ContentLoader.Token(DownCape) + "_desc",
                CraftingStation = CraftingStations.Workbench, MinStationLevel = 4
            };
            recipe.AddRequirement(PenguinDown, 6, 0);
            recipe.AddRequirement("ElakingHairBundle", 4, 0);
            recipe.AddRequirement("LinenThread", 6, 0);
            var cape = new CustomItem(DownCape, "CapeLinen", recipe);
            if (!cape.ItemPrefab)
            {
                Jotunn.Logger.LogError($"{DownCape}: Vorlage CapeLinen fehlt");
                return;
            }
            var shared = cape.ItemDrop.m_itemData.m_shared;
            // Max quality 1 keeps the cape at one level, matching the per-level amounts of 0 in
            // the recipe.
            shared.m_maxQuality = 1;
            var status = ContentLoader.GetStatusEffect(DownCapeEffect);
            shared.m_equipStatusEffect = status;
            Visuals.Apply(cape.ItemPrefab, Make.Rgb(0.82f, 0.84f, 0.9f), null);
            var icon = Visuals.RenderIcon(cape.ItemPrefab);
            // The fresh icon is copied to the status effect only when the buff exists.
            if (icon)
            {
                shared.m_icons = new[] { icon };
                if (status) status.m_icon = icon;
            }
            ItemManager.Instance.AddItem(cape);
        }
    }
}
