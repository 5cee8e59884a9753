/*
 * Holds one upgradable tool's settings and derives its per-level values: yield, stamina saving,
 * damage, shatter radius, tree reach, material costs and station level. The value curves clamp the
 * level to 1–MaxLevel, while Cost, TotalCost and Station use it as given.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    // Ein aufwertbares Werkzeug: Werte und Kosten je Stufe.
    internal sealed class ForgeTool
    {
        public string Id;
        public string NameEn;
        public string DescEn;
        public ForgeKind Kind;
        public string CloneFrom;      //  Vanilla-Gegenstand, dem Modell und Ton gehören
        public int ToolTier;          //  Werkzeugstufe
        public float Damage, DamagePerLevel, SideDamage;
        public float Durability, Stamina;
        public float YieldBase, YieldTop, StaminaSaveTop;
        public float ShatterBase;     //  Spitzhacken: Splittern (0 = nicht)
        public string Metal, Wood, Rare;
        public int MetalCraft, WoodCraft, RareCraft;   //  Stufe 1
        public float MetalBase, MetalCurve, WoodBase, WoodCurve;  //  c·(ziel−1)² ab Stufe 2
        public int RarePerMilestone;
        public int StationLevel;              //  Grundanforderung an die Werkbank
        public (int Level, int Station)[] StationSteps;  //  ab Stufe, Werkbankstufe
        public string Look;                   //  eigenes Aussehen
        public FaunaLook.Painter Paint;
        public ModelRef Model;

        // Anteil des Weges von Stufe 1 bis 50
        private float Progress(int level) => Mathf.Clamp01((Mathf.Clamp(level, 1, Forge.MaxLevel) - 1) / 49f);
        /// <summary>
        /// Adds 0.1 per level, so level 50 gives YieldBase + 4.9, e.g. 1.10 becomes 6.00.
        /// </summary>
        public float Yield(int level) => YieldBase + 0.1f * (Mathf.Clamp(level, 1, Forge.MaxLevel) - 1);
        public float StaminaSave(int level) => StaminaSaveTop * Progress(level);
        public float DamageAt(int level) => Damage + DamagePerLevel * (Mathf.Clamp(level, 1, Forge.MaxLevel) - 1);
        /// <summary>
        /// For a flametal pickaxe at level 50 this is 0.4 · (1 + 4.9) = 2.36 m. Axes always get 0.
        /// </summary>
        public float Shatter(int level) => Kind == ForgeKind.Pickaxe && ShatterBase > 0f
            ? ShatterBase * (1f + 0.1f * (Mathf.Clamp(level, 1, Forge.MaxLevel) - 1)) : 0f;
        public float TreeRadius(int level) => Kind == ForgeKind.Axe ? Forge.TreeRadius(level) : 0f;
        public int TreeLimit(int level) => Kind == ForgeKind.Axe ? Forge.TreeLimit(level) : 1;

        /// <summary>
        /// Any slot other than Wood or Metal maps to the rare item, and CraftAmount does the same.
        /// </summary>
        public string Item(ForgeSlot slot) => slot == ForgeSlot.Wood ? Wood : slot == ForgeSlot.Metal ? Metal : Rare;

        public int CraftAmount(ForgeSlot slot)
            => slot == ForgeSlot.Wood ? WoodCraft : slot == ForgeSlot.Metal ? MetalCraft : RareCraft;
        // Stufe 1 aus dem Rezept, darüber c·(Stufe−1)²; Seltenes nur alle zehn Stufen
        public int Cost(ForgeSlot slot, int level)
        {
            // Level 1 or below costs the recipe amount. Above that, n = (level−1)², so flametal
            // metal at level 2 costs 3.05, rounded to 3, and at level 50 it costs 3 + 0.05·2401,
            // rounded to 123. Rare items are due only at multiples of ten, e.g. 2 at level 20.
            if (level <= 1) return CraftAmount(slot);
            float n = (level - 1) * (float)(level - 1);
            switch (slot)
            {
                case ForgeSlot.Metal: return Mathf.RoundToInt(MetalBase + MetalCurve * n);
                case ForgeSlot.Wood: return Mathf.RoundToInt(WoodBase + WoodCurve * n);
                default: return level % Forge.MilestoneEvery == 0 ? (level / Forge.MilestoneEvery) * RarePerMilestone : 0;
            }
        }
        /// <summary>
        /// Sums Cost over levels 2 up to the given level, so level 1 or less sums to 0.
        /// </summary>
        public int TotalCost(ForgeSlot slot, int level)
            => Enumerable.Sum(Enumerable.Range(2, Mathf.Max(0, level - 1)), l => Cost(slot, l));

        // Werkbankstufe steigt mit der Werkzeugstufe
        public int Station(int level)
        {
            // Steps only raise the requirement and need not be sorted. With FlametalSteps, level
            // 25 needs station level 5.
            int required = StationLevel;
            foreach (var (atLevel, atStation) in StationSteps ?? Array.Empty<(int, int)>())
                if (level >= atLevel) required = Mathf.Max(required, atStation);
            return required;
        }
    }
}
