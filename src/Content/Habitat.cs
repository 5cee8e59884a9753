/*
 * Gives wild plant finds an extra hiding place beside trees or rocks and rescales how often they
 * spawn. Apply looks a plant up in Table, skips plantable ones and raises its vegetation Max by
 * the group-size ratio and the expected Share. Attach then stores the rule by prefab name and adds
 * a HabitatSnap. During vegetation placement, BeginPass, SettlePending and EndPass bracket a batch
 * of pending snaps, which settle under a fixed random seed. Count and StatsText tally the outcome
 * for each id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace Elvatec.Content;

/// <summary>
/// Ein Versteck neben der Pflanze selbst.
/// </summary>
internal sealed class HabitatRule
{
    public HabitatKind Kind;

    /// <summary>
    /// TreeFoot and TreeTrunk entries in Table list anchor prefab names here. RockSide entries
    /// leave the list empty.
    /// </summary>
    public string[] Anchors = [];
    public float SearchRadius = 8f;

    public float KeepChance;

    public bool FlatOnBark;

    public float MinHeight = 0.8f;
    public float MaxHeight = 2.2f;
}

internal static class Habitat
{
    public static readonly ContentSet Set = new() { Name = "Verstecke" };

    /// <summary>
    /// Several rules reference this same array instance.
    /// </summary>
    private static readonly string[] ForestTrees =
        ["FirTree", "Pinetree", "stubbe", "Beech", "Birch", "Oak"];

    /// <summary>
    /// Keyed by PlantDef.Id. GroupMin and GroupMax replace the config's group size only where the
    /// entry sets them.
    /// </summary>
    internal static readonly Dictionary<string, Entry> Table = new()
    {
        ["KM_Pickable_PineBark"] = new Entry
        {
            Rule = new HabitatRule { Kind = HabitatKind.TreeTrunk, Anchors = ["Pinetree", "FirTree"], MinHeight = 0.9f, MaxHeight = 2.0f, FlatOnBark = true },
            Share = 0.93f,
        },
        ["KM_Pickable_Cep"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.TreeFoot, Anchors = ForestTrees, KeepChance = 0.1f }, Share = 0.95f },
        ["KM_Pickable_Chanterelles"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.TreeFoot, Anchors = ForestTrees, KeepChance = 0.1f }, Share = 0.96f },
        ["KM_Pickable_SpruceTips"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.TreeFoot, Anchors = ["FirTree"], KeepChance = 0.15f }, Share = 0.96f },
        ["KM_Pickable_Burdock"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.TreeFoot, Anchors = ForestTrees, SearchRadius = 6f, KeepChance = 0.3f }, Share = 0.62f },

        ["KM_Pickable_IcelandMoss"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.RockSide, KeepChance = 0.25f }, Share = 0.92f },
        ["KM_Pickable_Roseroot"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.RockSide, KeepChance = 0.15f }, Share = 0.91f },
        ["KM_Pickable_WildThyme"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.RockSide, KeepChance = 0.35f }, Share = 0.93f },
        ["KM_Pickable_Mugwort"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.RockSide, SearchRadius = 10f, KeepChance = 0.45f }, Share = 0.88f },

        ["KM_Pickable_Truffles"] = new Entry
        {
            Rule = new HabitatRule { Kind = HabitatKind.TreeFoot, Anchors = ["YggaShoot", "ShootStump"], SearchRadius = 12f, KeepChance = 0.1f },
            Share = 0.69f,
            GroupMin = 1,
            GroupMax = 3,
        },
        ["KM_Pickable_GlowMoss"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.RockSide, KeepChance = 0.2f }, Share = 0.97f },

        ["KM_Pickable_YggaBuds"] = new Entry
        {
            Rule = new HabitatRule { Kind = HabitatKind.TreeTrunk, Anchors = ["YggaShoot"], SearchRadius = 14f, KeepChance = 0.25f, MinHeight = 0.9f, MaxHeight = 2.2f, FlatOnBark = true },
            Share = 0.6f,
        },
        ["KM_Pickable_FireMorels"] = new Entry
        {
            Rule = new HabitatRule { Kind = HabitatKind.TreeFoot, Anchors = ["AshlandsTree", "AshlandsBranch"], SearchRadius = 10f, KeepChance = 0.2f },
            Share = 0.64f,
        },

        ["KM_Pickable_Chaga"] = new Entry
        {
            Rule = new HabitatRule { Kind = HabitatKind.TreeTrunk, Anchors = ["Pinetree", "SnowFirTree", "FirTree"], MinHeight = 1.0f, MaxHeight = 2.4f, FlatOnBark = true },
            Share = 0.88f,
        },
        ["KM_Pickable_PineNuts"] = new Entry { Rule = new HabitatRule { Kind = HabitatKind.TreeFoot, Anchors = ["Pinetree"], SearchRadius = 10f, KeepChance = 0.15f }, Share = 0.85f },
    };

    /// <summary>
    /// Filled by Attach and read back through TryGetRule. A second Attach for the same prefab name
    /// replaces the rule.
    /// </summary>
    private static readonly Dictionary<string, HabitatRule> Rules = new();
    /// <summary>
    /// Each plant id maps to three counters indexed by outcome, as laid out in StatsText.
    /// </summary>
    private static readonly Dictionary<string, int[]> Stats = new();

    public static void AddTranslations(Dictionary<string, string> english)
    {
        english[ContentLoader.Token("KM_Find_TrollLarder")] = "Troll's larder";
    }

    public static void Apply(PlantDef def, GameObject prefab)
    {
        // Plants without a spawn config or without a Table entry return unchanged.
        if (def?.Spawn is null || !prefab || !Table.TryGetValue(def.Id, out var entry))
        {
            return;
        }

        // Etwas, das der Mensch pflanzt, entscheidet selbst, wo es wächst – dem
        // Spiel seine Spawnregeln zusätzlich in den Weg zu legen, wäre widersprüchlich.
        if ((def.PouchCost > 0 || ContentLoader.Crops.Any(c => c.Seed == def.Item)))
        {
            Jotunn.Logger.LogWarning($"{def.Id}: pflanzbar – bekommt kein Versteck");
            return;
        }

        VegetationConfig config = def.Spawn;
        float before = config.Max;

        // Example: the config's group 2–4 has mean 3. Truffles override it to 1–3, mean 2, so
        // scale becomes 3 / 2 = 1.5 and Max rises to make up for the smaller groups.
        float meanSizeBefore = (config.GroupSizeMin + config.GroupSizeMax) * 0.5f;
        if (entry.GroupMax > 0)
        {
            config.GroupSizeMin = entry.GroupMin;
            config.GroupSizeMax = entry.GroupMax;
        }

        // The floor of 0.5 keeps a 0–0 group from dividing by zero.
        float meanSizeAfter = Mathf.Max(0.5f, (config.GroupSizeMin + config.GroupSizeMax) * 0.5f);
        float scale = meanSizeBefore / meanSizeAfter;
        float scaledMax = before * scale / Mathf.Clamp(entry.Share, 0.2f, 1f);
        // A Max below 1 is capped at 0.98: before 0.5, scale 1.5 and Share 0.69 give 0.5 × 1.5 /
        // 0.69 ≈ 1.09, stored as 0.98. A Max of 1 or more is kept as computed, e.g. 2 / 0.93 ≈
        // 2.15.
        config.Max = before < 1f ? Mathf.Min(0.98f, scaledMax) : scaledMax;

        // For bark finds, the part hidden on picking moves to the prefab origin with no rotation.
        // This is skipped when m_hideWhenPicked is the root itself.
        if (entry.Rule.Kind == HabitatKind.TreeTrunk
            && entry.Rule.FlatOnBark
            && prefab.GetComponent<Pickable>() is { m_hideWhenPicked: { } cup } pick
            && cup != prefab)
        {
            cup.transform.localPosition = Vector3.zero;
            cup.transform.localRotation = Quaternion.identity;
        }

        Attach(prefab, entry.Rule);
        Jotunn.Logger.LogInfo(
            $"{def.Id}: Versteck {entry.Rule.Kind}, Max {before:0.##} → {config.Max:0.###}, " +
            $"Gruppe {config.GroupSizeMin}–{config.GroupSizeMax}, erwarteter Anteil {entry.Share:0.##}");
    }

    public static void Attach(GameObject prefab, HabitatRule rule)
    {
        if (!prefab || rule is null)
        {
            return;
        }

        // Without a ZNetView, the rule is not stored and no HabitatSnap is added.
        if (!prefab.GetComponent<ZNetView>())
        {
            Jotunn.Logger.LogWarning($"{prefab.name}: Versteck braucht ein ZNetView");
            return;
        }

        Rules[prefab.name] = rule;
        // The check keeps a single HabitatSnap even when Attach runs twice for one prefab.
        if (!prefab.GetComponent<HabitatSnap>())
        {
            prefab.AddComponent<HabitatSnap>();
        }
    }

    public static void Register()
    {
        HabitatFinds.Register();
    }

    internal static bool TryGetRule(string prefabName, out HabitatRule rule)
    {
        return Rules.TryGetValue(prefabName, out rule);
    }

    /// <summary>
    /// True only between BeginPass and SettlePending or EndPass.
    /// </summary>
    internal static bool InVegetationPass { get; private set; }

    /// <summary>
    /// Cleared at the start and end of every pass, so entries never carry over into the next zone.
    /// </summary>
    internal static readonly List<HabitatSnap> Pending = new();

    internal static void BeginPass()
    {
        Pending.Clear();
        InVegetationPass = true;
    }

    /// <summary>
    /// Setzt alle vegetationserzeugten Objekte am Stück in die Welt. Zwei Läufe mit
    /// demselben Seed sollen dasselbe Ergebnis liefern.
    /// </summary>
    internal static void SettlePending(int seed)
    {
        InVegetationPass = false;
        if (Pending.Count == 0)
        {
            return;
        }

        // The global Random state is saved and reseeded, so settling draws a repeatable sequence.
        // It is restored in finally, so other callers continue their own sequence.
        UnityEngine.Random.State before = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);
        try
        {
            // Pushes pending transform changes into the physics scene, so physics queries during
            // settling see objects placed earlier in this pass.
            Physics.SyncTransforms();
            HabitatPlacer.Reset();
            foreach (HabitatSnap snap in Pending)
            {
                // Destroyed snaps compare as null under Unity's check and are skipped.
                if (!snap)
                {
                    continue;
                }

                try
                {
                    // A failure is logged and the loop moves on, so one bad object doesn't stop
                    // the rest.
                    snap.Settle();
                }
                catch (Exception exception)
                {
                    Jotunn.Logger.LogWarning($"Versteck für {snap.name} fehlgeschlagen: {exception}");
                }
            }
        }
        finally
        {
            UnityEngine.Random.state = before;
            Pending.Clear();
        }
    }

    internal static void EndPass()
    {
        // Clears state even when the pass ended without reaching SettlePending, for example after
        // an exception.
        InVegetationPass = false;
        Pending.Clear();
    }

    /// <summary>
    /// outcome must be 0, 1 or 2, and any other value throws IndexOutOfRangeException. The counter
    /// array for an id is created on its first use.
    /// </summary>
    internal static void Count(string id, int outcome)
    {
        if (!Stats.TryGetValue(id, out int[] counts))
        {
            Stats[id] = counts = new int[3];
        }

        counts[outcome]++;
    }

    internal static string StatsText()
    {
        if (Stats.Count == 0)
        {
            return "noch keine Kandidaten";
        }

        // outcome 0 = am Platz, 1 = geblieben, 2 = entfernt
        System.Text.StringBuilder builder = new();
        foreach (KeyValuePair<string, int[]> pair in Stats.OrderBy(p => p.Key))
        {
            int total = pair.Value.Sum();
            // Share counts the in-place and stayed outcomes against all of them: 6, 2 and 2 give 8
            // / 10 = 0.80. A row of zeros gives 0.
            float share = total > 0 ? (pair.Value[0] + pair.Value[1]) / (float)total : 0f;
            builder.Append($"{pair.Key}: {pair.Value[0]} am Platz, {pair.Value[1]} geblieben, {pair.Value[2]} entfernt (Anteil {share:0.00}); ");
        }

        return builder.ToString();
    }

    /// <summary>
    /// A Share of 1 leaves Max unscaled by removals. A GroupMax of 0 keeps the config's own group
    /// size.
    /// </summary>
    internal sealed class Entry
    {
        public HabitatRule Rule;
        public float Share = 1f;
        public int GroupMin;
        public int GroupMax;
    }
}
