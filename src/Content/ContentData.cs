/*
 * Plain data records describing content to be registered: items, plants, crops, trees, drops,
 * buffs, feasts, clothing and trader entries. ContentSet bundles one array of each kind under a
 * name. Every array starts empty, so a set that fills only some kinds still iterates cleanly. The
 * only behaviour is the two MaterialPaint factories. The rest is field defaults, which take effect
 * whenever an initializer leaves a field out.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>Eine ganze Inhaltsreihe als Bündel; <see cref="Hidden"/> markiert
    /// sie als versteckt.</summary>
    internal sealed class ContentSet
    {
        public string Name;
        public bool Hidden;
        /// <summary>
        /// Every array defaults to an empty array, not null, so an unfilled category yields no
        /// elements when iterated.
        /// </summary>
        public ItemDef[] Items = Array.Empty<ItemDef>();
        public PlantDef[] Plants = Array.Empty<PlantDef>();
        public CropDef[] Crops = Array.Empty<CropDef>();
        public TreeDef[] Trees = Array.Empty<TreeDef>();
        public DropDef[] Drops = Array.Empty<DropDef>();
        public MineDropDef[] MineDrops = Array.Empty<MineDropDef>();
        public BuffDef[] Buffs = Array.Empty<BuffDef>();
        public FeastDef[] Feasts = Array.Empty<FeastDef>();
        public WearDef[] Wears = Array.Empty<WearDef>();
        public PouchPlantDef[] PouchPlants = Array.Empty<PouchPlantDef>();
        public TraderOfferDef[] Offers = Array.Empty<TraderOfferDef>();
        public TraderRequestDef[] Requests = Array.Empty<TraderRequestDef>();
        public TraderTalkDef[] Talk = Array.Empty<TraderTalkDef>();
    }

    /// <summary>Klonbare Kleidung mit Ausrüstungs- und Set-Buff.</summary>
    internal sealed class WearDef
    {
        public string Id;
        public string CloneFrom;
        public string NameEn;
        public string DescEn;
        /// <summary>
        /// Nullable, so "no tint" is kept distinct from any colour, including black.
        /// </summary>
        public Color? Tint;
        /// <summary>Farbregeln für Vorlagenteile per Namensteil.</summary>
        public Dictionary<string, MaterialPaint> Paint;
        public string EquipBuff;
        public string SetName;
        /// <summary>
        /// Works together with SetName and SetBuff.
        /// </summary>
        public int SetSize;
        public string SetBuff;
    }

    internal sealed class PouchPlantDef
    {
        public string Id;
        public string Grown, Seed;
        public Heightmap.Biome Biomes;
        public string NameEn, DescEn;
        /// <summary>
        /// Defaults to 1 when not set.
        /// </summary>
        public int Cost = 1;
    }

    internal sealed class TraderOfferDef
    {
        public string Trader;
        public string Item;
        /// <summary>
        /// Stack defaults to 1 and Price to 0 unless set.
        /// </summary>
        public int Stack = 1;
        public int Price;
        public string RequiredKey;
        public string HiddenWithKey;
        public int Month;
        public int MinCooking;
        public string BuyKey;
        public bool Known;
        public int AddRows;
        public string NameEn, DescEn, LookFrom;
    }

    internal sealed class TraderRequestDef
    {
        public string Trader, Item, SetsKey, DialogEn, RewardItem, RewardOnceKey, DialogAgainEn;
        public bool WholeStack;
        /// <summary>
        /// Removes defaults to true and RewardAmount to 1, so a request only has to name Trader and
        /// Item to take effect with those values.
        /// </summary>
        public bool Removes = true;
        public int RewardAmount = 1;
    }

    internal sealed class TraderTalkDef
    {
        public string Trader, TextEn;
    }

    internal sealed class FoodStats
    {
        /// <summary>
        /// All values default to 0; there is one record per food item or feast.
        /// </summary>
        public float Health, Stamina, Eitr, Regen, DurationSeconds;
    }

    /// <summary>Eine Farbregel pro Vorlagenmaterial; <see cref="RemoveTexture"/> malt
    /// das Teil flach ohne Textur.</summary>
    internal sealed class MaterialPaint
    {
        public Color Color;
        public bool RemoveTexture;
        /// <summary>
        /// Keep leaves RemoveTexture false and only tints; Flat also sets RemoveTexture.
        /// </summary>
        public static MaterialPaint Keep(Color color) => new MaterialPaint { Color = color };
        public static MaterialPaint Flat(Color color) => new MaterialPaint { Color = color, RemoveTexture = true };
    }

    /// <summary>Ein Hüllenmodell mit Farben je Teil, Skalierung und kleinstem Fußabdruck
    /// (<see cref="Models.Attach"/>).</summary>
    internal sealed class ModelRef
    {
        public string Name;
        public Dictionary<string, Color> Colors;
        /// <summary>
        /// Scale defaults to 1 and MinFootprint to -1 unless set.
        /// </summary>
        public float Scale = 1f;
        public float MinFootprint = -1f;
    }

    internal sealed class ItemDef
    {
        public string Id;
        public string CloneFrom;
        public string NameEn, DescEn;
        public FoodStats Food;
        public bool Drink;
        public string Buff;
        public Color? Tint;
        public Dictionary<string, MaterialPaint> Paint;

        public ModelRef Model;
        public string IconFrom;

        public string Station;
        /// <summary>
        /// Empty by default, like the arrays in ContentSet.
        /// </summary>
        public (string Item, int Amount)[] Ingredients = Array.Empty<(string, int)>();

        /// <summary>
        /// StationLevel and Amount default to 1.
        /// </summary>
        public int StationLevel = 1;
        public int Amount = 1;
        public bool AnyOne;

        public string CookFrom;
        /// <summary>
        /// Cooking defaults to "piece_cookingstation" with 25 seconds, used together with CookFrom.
        /// </summary>
        public string CookStation = "piece_cookingstation";
        public float CookSeconds = 25f;

        public string FermentFrom;
        /// <summary>
        /// Defaults to 6.
        /// </summary>
        public int FermentAmount = 6;

        public string MillFrom;

        public int Value;
        /// <summary>
        /// StackSize and Weight default to -1 rather than 0.
        /// </summary>
        public int StackSize = -1;
        public float Weight = -1f;
    }

    internal sealed class PlantDef
    {
        public string Id, CloneFrom, Item;
        public int Amount = 1;
        public float RespawnMinutes;
        public Color? Tint;
        public Dictionary<string, MaterialPaint> Paint;
        public ModelRef Model, FruitModel;
        /// <summary>
        /// Jotunn's VegetationConfig.
        /// </summary>
        public VegetationConfig Spawn;
        public int PouchCost;
        public string PouchNameEn;
        public Heightmap.Biome PouchBiomes;
    }

    internal sealed class CropDef
    {
        public string Id, CloneFrom, Seed;
        public string GrownId, GrownCloneFrom;
        public Heightmap.Biome Biomes;
        public string NameEn, DescEn;
        public Color? Tint;
        public Dictionary<string, MaterialPaint> Paint;
        public ModelRef Model;
        /// <summary>
        /// Defaults to 2.
        /// </summary>
        public int Yield = 2;
    }

    internal sealed class TreeDef
    {
        public string Id, NameEn;
        /// <summary>
        /// Unless set, trees clone "Beech_small1" at scale 1.7, with 12 fruit, amount 3 and 600
        /// respawn minutes. Saplings clone "Beech_Sapling".
        /// </summary>
        public string CloneFrom = "Beech_small1";
        public string Fruit;
        public ModelRef FruitModel;
        public int FruitCount = 12;
        public int Amount = 3;
        public float RespawnMinutes = 600f;
        public float Scale = 1.7f;
        public VegetationConfig Spawn;
        public string SaplingId;
        public string SaplingCloneFrom = "Beech_Sapling";
        public string SaplingNameEn, SaplingDescEn;
        public Heightmap.Biome SaplingBiomes;
        public Color? LeafTint;
        public FaunaLook.Painter LeafPaint, BarkPaint;
    }

    /// <summary>Mobdrop: <c>Creature</c> ist der Prefabname der Kreatur, deren Drops
    /// erweitert werden.</summary>
    internal sealed class DropDef
    {
        public string Creature, Item;
        /// <summary>
        /// Min, Max and Chance all default to 1.
        /// </summary>
        public int Min = 1, Max = 1;
        public float Chance = 1f;
        public bool OnePerPlayer;
        public bool LevelMultiplier;
    }

    internal sealed class MineDropDef
    {
        public string Source, Item;
        public int Min = 1, Max = 1;
        /// <summary>
        /// Same defaults as DropDef, without the per-player and level options.
        /// </summary>
        public float Chance = 1f;
    }

    internal sealed class BuffDef
    {
        public string Id, NameEn, TooltipEn;
        public float DurationSeconds;
        public string IconFrom;
        public string Category;
        /// <summary>
        /// Receives the SE_Stats instance to set stat values that have no plain field here.
        /// </summary>
        public Action<SE_Stats> Configure;
        public string[] BlockStatus;
        public float TrophyChance;
        public float FishingStamina;
        public bool NetCatch;
        public float SpawnRate;
        public bool CoinLuck;
        public int ComfortBonus;
        public float RestedFactor;
    }

    internal sealed class FeastDef
    {
        public string Id, CloneFrom;
        public string NameEn, DescEn;
        public FoodStats Food;
        public string Buff;
        public Color? Tint;
        public int OnlyInMonth;
        /// <summary>
        /// Defaults to "piece_preptable" at level 1.
        /// </summary>
        public string Station = "piece_preptable";
        public int StationLevel = 1;
        public (string Item, int Amount)[] Ingredients = Array.Empty<(string, int)>();

    }
}
