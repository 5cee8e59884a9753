/*
 * Plain data records for plants, crops, trees, creature and mining drops, buffs and feasts, with
 * no logic of their own, filled by object initializers. Field initializers supply the defaults an
 * entry gets when it omits a field, for example a crop yield of 2 or a feast station level of 1.
 * Nullable tints stay null when no tint is given.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Elvatec.Content;

internal sealed class PlantDef
{
    public string Id;
    public string CloneFrom;
    public string Item;
    public int Amount = 1;
    public float RespawnMinutes;
    public Color? Tint;
    public Dictionary<string, MaterialPaint> Paint;
    public ModelRef Model;
    public ModelRef FruitModel;
    public VegetationConfig Spawn;
    public int PouchCost;
    public string PouchNameEn;
    public Heightmap.Biome PouchBiomes;
}

internal sealed class CropDef
{
    public string Id;
    public string CloneFrom;
    public string Seed;
    public string GrownId;
    public string GrownCloneFrom;
    public int Yield = 2;
    public Heightmap.Biome Biomes;
    public string NameEn;
    public string DescEn;
    public Color? Tint;
    public Dictionary<string, MaterialPaint> Paint;
    public ModelRef Model;
}

internal sealed class TreeDef
{
    public string Id;
    public string NameEn;
    /// <summary>
    /// A tree entry that sets nothing else clones Beech_small1 at scale 1.7 with a respawn time of
    /// 600 minutes, and its sapling clones Beech_Sapling.
    /// </summary>
    public string CloneFrom = "Beech_small1";
    public string Fruit;
    public int FruitCount = 12;
    public int Amount = 3;
    public float RespawnMinutes = 600f;
    public float Scale = 1.7f;
    public ModelRef FruitModel;
    public Color? LeafTint;
    public FaunaLook.Painter LeafPaint;
    public FaunaLook.Painter BarkPaint;
    public VegetationConfig Spawn;
    public string SaplingId;
    public string SaplingCloneFrom = "Beech_Sapling";
    public string SaplingNameEn;
    public string SaplingDescEn;
    public Heightmap.Biome SaplingBiomes;
}

internal sealed class DropDef
{
    public string Creature;
    public string Item;
    /// <summary>
    /// Min, Max and Chance all start at 1, so a drop entry that gives only Creature and Item
    /// describes exactly one item with chance 1. MineDropDef uses the same defaults.
    /// </summary>
    public int Min = 1;
    public int Max = 1;
    public float Chance = 1f;
    public bool OnePerPlayer;
    public bool LevelMultiplier;
}

internal sealed class MineDropDef
{
    public string Source;
    public string Item;
    public int Min = 1;
    public int Max = 1;
    public float Chance = 1f;
}

internal sealed class BuffDef
{
    public string Id;
    public string NameEn;
    public string TooltipEn;
    public float DurationSeconds;
    public string IconFrom;
    public string Category;
    /// <summary>
    /// Holds a callback that takes the SE_Stats to adjust. It is null unless an entry sets it.
    /// </summary>
    public Action<SE_Stats> Configure;
    public string[] BlockStatus;
    public float TrophyChance;
    public float FishingStamina;
    public int ComfortBonus;
    public float RestedFactor;
}

internal sealed class FeastDef
{
    public string Id;
    public string CloneFrom;
    public string NameEn;
    public string DescEn;
    public FoodStats Food;
    public string Buff;
    public Color? Tint;
    public int OnlyInMonth;
    public string Station = "piece_preptable";
    public int StationLevel = 1;
    /// <summary>
    /// Starts as an empty array rather than null, so a feast without ingredients can still be
    /// looped over.
    /// </summary>
    public (string, int)[] Ingredients = Array.Empty<(string, int)>();
}
