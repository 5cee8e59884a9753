/*
 * Plain data records for wearable items and their sets, plants offered through pouches, and trader
 * offers, requests and dialogue lines, with no logic of their own. Field initializers supply the
 * defaults an entry gets when it omits a field: an offer has Stack 1, a pouch plant costs 1, and a
 * request has Removes set and RewardAmount 1.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content;

internal sealed class WearDef
{
    public string Id;
    public string CloneFrom;
    public string NameEn;
    public string DescEn;
    public Color? Tint;
    public Dictionary<string, MaterialPaint> Paint;
    public string EquipBuff;
    public string SetName;
    public int SetSize;
    public string SetBuff;
}

internal sealed class PouchPlantDef
{
    public string Id;
    public string Grown;
    public string Seed;        // seed item id
    public string NameEn;
    public string DescEn;
    public int Cost = 1;
    public Heightmap.Biome Biomes;
}

internal sealed class TraderOfferDef
{
    public string Trader;
    public string Item;
    public int Price;
    public string RequiredKey;
    public string HiddenWithKey;
    public int Month;
    public int MinCooking;
    public string BuyKey;
    public int AddRows;
    public string NameEn;
    public string DescEn;
    public string LookFrom;
    /// <summary>
    /// Stack starts at 1, so an offer that omits it deals in single items.
    /// </summary>
    public int Stack = 1;
    public bool Known;
}

internal sealed class TraderRequestDef
{
    public string Trader;
    public string Item;
    public string SetsKey;
    /// <summary>
    /// Removes starts true, so a request must set it to false explicitly.
    /// </summary>
    public bool Removes = true;
    public int RewardAmount = 1;
    public string DialogEn;
    public string RewardItem;
    public string RewardOnceKey;
    public string DialogAgainEn;
    public bool WholeStack;
}

internal sealed class TraderTalkDef
{
    public string Trader;
    public string TextEn;
}
