/*
 * Builds food, model, vegetation-spawn, resistance and buff config objects from short argument
 * lists, filling in defaults and turning minutes into seconds. The station-name constants and
 * biome level numbers are shared keys. Model colours are given as hex strings, and any string that
 * fails to parse becomes magenta. Spawn or Shore create a vegetation config that the Forest and
 * Area extensions set and return, so calls chain, e.g. Spawn(b, 2f).Forest(0.5f, 1f).Area(a).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace Elvatec.Content.Biomes
{
    internal static class Make
    {
        public const string Cauldron = "piece_cauldron";
        public const string HunterCauldron = "KM_piece_HunterCauldron";
        public const string HarvestCauldron = "KM_piece_HarvestCauldron";
        public const string MeadKetill = "piece_MeadCauldron";
        public const string PrepTable = "piece_preptable";
        public const string Spit = "piece_cookingstation";
        public const string IronSpit = "piece_cookingstation_iron";
        public const string Oven = "piece_oven";
        public const string ClayOven = "KM_piece_ClayOven";
        public const string Quern = "KM_piece_Quern";

        /// <summary>
        /// Levels rise by one per biome, from Black Forest at 1 to Deep North at 7.
        /// </summary>
        public const int BlackForestLevel = 1;
        public const int SwampLevel = 2;
        public const int MountainLevel = 3;
        public const int PlainsLevel = 4;
        public const int MistlandsLevel = 5;
        public const int AshlandsLevel = 6;
        public const int DeepNorthLevel = 7;

        public const string ModelCarrier = "Raspberry";
        public const string DrinkCarrier = "MeadTasty";
        /// <summary>
        /// Bitwise OR gives one mask that holds all three biome flags.
        /// </summary>
        public const Heightmap.Biome Temperate = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

        /// <summary>
        /// Only these three names count as cauldrons; MeadKetill does not.
        /// </summary>
        public static bool IsCauldron(string station) => station == Cauldron || station == HunterCauldron || station == HarvestCauldron;

        /// <summary>
        /// Duration is stored in seconds: the default 30 minutes becomes 1800.
        /// </summary>
        public static FoodStats Food(float health, float stamina, float regen = 1f, float minutes = 30f, float eitr = 0f) =>
            new FoodStats { Health = health, Stamina = stamina, Regen = regen, DurationSeconds = minutes * 60f, Eitr = eitr };

        /// <summary>
        /// ToDictionary throws if two pairs share a colour key, so each part name may appear once.
        /// </summary>
        public static ModelRef Model(string name, float scale, params (string Color, string Hex)[] colors) =>
            new ModelRef { Name = name, Scale = scale, Colors = colors.ToDictionary(c => c.Color, c => Hex(c.Hex)) };

        /// <summary>
        /// The "#" is added here, so callers pass bare digits such as "D8C8A0".
        /// </summary>
        public static Color Hex(string hex) =>
            ColorUtility.TryParseHtmlString("#" + hex, out Color color) ? color : Color.magenta;

        /// <summary>
        /// Components run from 0 to 1, not 0 to 255, and alpha is 1.
        /// </summary>
        public static Color Rgb(float r, float g, float b) => new Color(r, g, b);

        /// <summary>
        /// The result is a one-entry map keyed by material name; PaintFlat below differs only in
        /// using MaterialPaint.Flat.
        /// </summary>
        public static Dictionary<string, MaterialPaint> PaintKeep(string material, Color color) =>
            new Dictionary<string, MaterialPaint> { [material] = MaterialPaint.Keep(color) };

        public static Dictionary<string, MaterialPaint> PaintFlat(string material, Color color) =>
            new Dictionary<string, MaterialPaint> { [material] = MaterialPaint.Flat(color) };

        /// <summary>
        /// The same array is returned, so callers can list item and amount pairs inline.
        /// </summary>
        public static (string Item, int Amount)[] Use(params (string Item, int Amount)[] items) => items;

        /// <summary>
        /// The presets below fix each model's name, scale and part names; callers supply only the
        /// hex colours.
        /// </summary>
        public static ModelRef Horn(string drink) => Model("drinking_horn", 1.4f,
            ("horn", "D8C8A0"), ("metal", drink));

        public static ModelRef Kuksa(string liquid) => Model("kuksa", 1.5f,
            ("wood", "9A6A3E"), ("liquid", liquid));

        public static ModelRef Pile(string color, float scale = 1.4f) => Model("seed_pile", scale,
            ("seed", color));

        public static ModelRef Flatbread(string bread, string spots) => Model("flatbread", 1.5f,
            ("bread", bread), ("spot", spots));

        public static ModelRef Dough(string dough, string flour = "F2EEE4") => Model("dough_ball", 1.4f,
            ("dough", dough), ("flour", flour));

        public static ModelRef Fillet(string flesh, string skin) => Model("fish_fillet", 1.4f,
            ("flesh", flesh), ("skin", skin));

        public static ModelRef Herring(string body, string belly, string fin) => Model("herring", 1.4f,
            ("body", body), ("belly", belly), ("fin", fin));

        /// <summary>
        /// Only max is required; the defaults give groups of 1 to 3 within radius 3, altitude 1 to
        /// 1000 and tilt up to 30.
        /// </summary>
        public static VegetationConfig Spawn(Heightmap.Biome biome, float max,
            int groupMin = 1, int groupMax = 3, float radius = 3f,
            float min = 0f, float minAltitude = 1f, float maxAltitude = 1000f,
            float maxTilt = 30f) => new VegetationConfig
            {
                Biome = biome,
                Min = min,
                Max = max,
                GroupSizeMin = groupMin,
                GroupSizeMax = groupMax,
                GroupRadius = radius,
                MinAltitude = minAltitude,
                MaxAltitude = maxAltitude,
                MaxTilt = maxTilt
            };

        /// <summary>
        /// Holds spawns to the altitude band from -0.3 to 1.2, with tighter groups (radius 2) and
        /// flatter ground (tilt 20).
        /// </summary>
        public static VegetationConfig Shore(Heightmap.Biome biome, float max, int groupMin, int groupMax) =>
            Spawn(biome, max, groupMin, groupMax, radius: 2f,
                minAltitude: -0.3f, maxAltitude: 1.2f, maxTilt: 20f);

        /// <summary>
        /// Sets the forest flag and both thresholds on the given config and returns it for
        /// chaining.
        /// </summary>
        public static VegetationConfig Forest(this VegetationConfig config, float min, float max)
        {
            config.InForest = true;
            config.ForestThresholdMin = min;
            config.ForestThresholdMax = max;
            return config;
        }

        public static VegetationConfig Area(this VegetationConfig config, Heightmap.BiomeArea area)
        {
            config.BiomeArea = area;
            return config;
        }

        public static HitData.DamageModPair Resist(HitData.DamageType type, HitData.DamageModifier modifier) =>
            new HitData.DamageModPair { m_type = type, m_modifier = modifier };

        /// <summary>
        /// The configure callback is only stored here, not run; the duration is converted to
        /// seconds as in Food.
        /// </summary>
        public static BuffDef Buff(string id, string name, string tooltip, float minutes, string iconFrom,
            string category, Action<SE_Stats> configure) => new BuffDef
            {
                Id = id,
                NameEn = name,
                TooltipEn = tooltip,
                DurationSeconds = minutes * 60f,
                IconFrom = iconFrom,
                Category = category,
                Configure = configure
            };
    }
}
