/*
 * Bundles one content package as a set of definition arrays, one for each kind of content: items
 * and feasts; plants, crops and trees; drops and buffs; and wear and trader entries. Every array
 * starts empty rather than null, so a package fills only the kinds it provides and the rest can
 * still be looped over.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content;

/// <summary>
/// A content package: everything the mod adds beyond the base game.
/// </summary>
internal sealed class ContentSet
{
    public string Name;
    public bool Hidden;

    public ItemDef[] Items = Array.Empty<ItemDef>();
    public FeastDef[] Feasts = Array.Empty<FeastDef>();

    public PlantDef[] Plants = Array.Empty<PlantDef>();
    public CropDef[] Crops = Array.Empty<CropDef>();
    public TreeDef[] Trees = Array.Empty<TreeDef>();

    public DropDef[] Drops = Array.Empty<DropDef>();
    public MineDropDef[] MineDrops = Array.Empty<MineDropDef>();
    public BuffDef[] Buffs = Array.Empty<BuffDef>();

    public WearDef[] Wears = Array.Empty<WearDef>();
    public PouchPlantDef[] PouchPlants = Array.Empty<PouchPlantDef>();
    public TraderOfferDef[] Offers = Array.Empty<TraderOfferDef>();
    public TraderRequestDef[] Requests = Array.Empty<TraderRequestDef>();
    public TraderTalkDef[] Talk = Array.Empty<TraderTalkDef>();
}
