using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content;

internal sealed class FoodStats
{
    public float Health;
    public float Stamina;
    public float Eitr;
    public float Regen;
    /// <summary>
    /// Duration is in seconds.
    /// </summary>
    public float DurationSeconds;
}

/// <summary>
/// How one material on the cloned item is repainted.
/// </summary>
internal sealed class MaterialPaint
{
    public Color Color;
    /// <summary>
    /// When true the texture is removed, leaving a flat colour; otherwise the colour is applied
    /// over the texture.
    /// </summary>
    public bool RemoveTexture;

    /// <summary>Recolour, keep the texture.</summary>
    public static MaterialPaint Keep(Color color) { return new MaterialPaint { Color = color }; }

    /// <summary>Flat colour: the texture is removed.</summary>
    public static MaterialPaint Flat(Color color) { return new MaterialPaint { Color = color, RemoveTexture = true }; }
}

/// <summary>
/// A small model built by <see cref="Models"/>.
/// </summary>
internal sealed class ModelRef
{
    public string Name;
    /// <summary>
    /// Scale 1 keeps the model's built size.
    /// </summary>
    public float Scale = 1f;
    public Dictionary<string, Color> Colors;
}

internal sealed class ItemDef
{
    public string Id;
    public string CloneFrom;
    public string NameEn;
    public string DescEn;

    /// <summary>Stack size and weight of the item; -1 keeps the source prefab's own values.</summary>
    public int StackSize = -1;
    public float Weight = -1f;
    /// <summary>
    /// Food stays null for items that are not eaten.
    /// </summary>
    public FoodStats Food;          // null for non-food items
    public bool Drink;
    public string Buff;
    public Color? Tint;
    public Dictionary<string, MaterialPaint> Paint;

    public string IconFrom;

    public string FermentFrom;
    /// <summary>
    /// Defaults: 6 items per fermentation, station level 1, cooking station with 25 seconds.
    /// </summary>
    public int FermentAmount = 6;

    public string MillFrom;

    public string Station;
    public int StationLevel = 1;
    public bool AnyOne;

    public string CookFrom;

    public int Value;

    public int Amount = 1;
    /// <summary>
    /// Starts empty, not null, so items without a recipe can be looped over safely.
    /// </summary>
    public (string, int)[] Ingredients = Array.Empty<(string, int)>();
    public string CookStation = "piece_cookingstation";
    public float CookSeconds = 25f;

    public ModelRef Model;
}
