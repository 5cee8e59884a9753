/*
 * Plain data classes for loot: entries with a count range and a weight, pools that group entries
 * under a tier, and chest, cache and rare-find definitions that point at a pool or an item.
 */
using UnityEngine;

namespace Elvatec.Content;

internal sealed class LootEntry
{
    public string Item;
    /// <summary>
    /// Min and Max both default to 1, so an entry that sets neither stands for one item.
    /// </summary>
    public int Min = 1;
    public int Max = 1;
    public float Weight = 1f;
}

internal sealed class LootPool
{
    public string Name;
    public LootTier Tier;
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public LootEntry[] Entries = System.Array.Empty<LootEntry>();
}

internal sealed class ChestFindDef
{
    public string Chest;
    public float Chance;
    public LootPool Pool;
}

internal sealed class CacheDef
{
    public string Id;
    public string Template;
    public string NameEn;
    public string HintEn;
    public Heightmap.Biome Biome;
    public Color Tint;
    public HabitatKind Kind;
    public LootPool Pool;
    public string[] Anchors = System.Array.Empty<string>();
    /// <summary>
    /// Starts from the shared cache chance in LootTables unless a definition sets its own.
    /// </summary>
    public float ZoneChance = LootTables.CacheZoneChance;
    public float MinAltitude = 1f;
    public LootEntry[] Filler = System.Array.Empty<LootEntry>();
}

internal sealed class RareFindDef
{
    public string Source;
    public string Item;
    public float Chance;
    public bool PlantedToo;
    public LootTier Tier;
    public string FoundEn;
}
