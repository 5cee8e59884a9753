/*
 * Two plain data records: OrchardWood describes one wood with its item, tree and fruit names,
 * colours, painter, health and tool tier, and OrchardWeapon describes a weapon cloned from another
 * prefab that refers back to its wood through Wood.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>Ein Holz von der Streuobstwiese.</summary>
    internal sealed class OrchardWood
    {
        public string Key;
        public string Item;
        public string Tree;
        public string Fruit;
        public string NameEn;
        public string Adjective;
        public string DescEn;
        public Color Tint;
        public Color ItemTint;
        public Color? FurnitureTint;
        public FaunaLook.Painter Paint;
        public float Health;
        public int ToolTier;
    }

    /// <summary>Eine Waffe aus einem Obstholz samt Rezept.</summary>
    internal sealed class OrchardWeapon
    {
        public string Id;
        public string CloneFrom;
        public string NameEn;
        public string DescEn;
        public OrchardWood Wood;
        public Color Tint;
        public string Station;
        /// <summary>
        /// Defaults to station level 1 when left unset.
        /// </summary>
        public int StationLevel = 1;
        /// <summary>
        /// Each entry is an item name, an amount and a per-level amount.
        /// </summary>
        public (string Item, int Amount, int PerLevel)[] Cost;
        public string EquipBuff;
        public string Lower;
        public string Upper;
        /// <summary>
        /// Optional callback handed the weapon's shared item data for extra tuning.
        /// </summary>
        public Action<ItemDrop.ItemData.SharedData> Configure;
    }
}
