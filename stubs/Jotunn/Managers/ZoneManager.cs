// Stand-in for the modding library's (Jotunn) ZoneManager: only what the plug-in calls.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Keeps the mod's vegetation; at the game's start it goes into the ZoneSystem's list, prefabs into ZNetScene.</summary>
    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();

        private readonly List<CustomVegetation> vegetation = new List<CustomVegetation>();
        private readonly Dictionary<CustomVegetation, ZoneSystem.ZoneVegetation> placed =
            new Dictionary<CustomVegetation, ZoneSystem.ZoneVegetation>();

        private ZoneManager() { }

        public bool AddCustomVegetation(CustomVegetation customVegetation)
        {
            if (customVegetation == null || !customVegetation.Prefab) return false;
            if (vegetation.Contains(customVegetation)) return false;
            vegetation.Add(customVegetation);
            PrefabManager.Instance.AddPrefab(customVegetation.Prefab);
            return true;
        }

        internal void RegisterAll()
        {
            var zones = ZoneSystem.instance;
            if (!zones) return;
            foreach (var custom in vegetation)
            {
                if (!placed.TryGetValue(custom, out var entry))
                    placed[custom] = entry = Make(custom.Prefab, custom.Config);
                if (!zones.m_vegetation.Contains(entry)) zones.m_vegetation.Add(entry);
            }
        }

        /// <summary>
        /// Only the settings listed here are copied, and the entry's other fields keep their
        /// defaults, whereas Jotunn's vegetation config carries further placement settings into the
        /// entry.
        /// </summary>
        private static ZoneSystem.ZoneVegetation Make(GameObject prefab, VegetationConfig config) => new ZoneSystem.ZoneVegetation
        {
            m_name = prefab.name,
            m_prefab = prefab,
            m_enable = true,
            m_biome = config.Biome,
            m_biomeArea = config.BiomeArea,
            m_min = config.Min,
            m_max = config.Max,
            m_groupSizeMin = config.GroupSizeMin,
            m_groupSizeMax = config.GroupSizeMax,
            m_groupRadius = config.GroupRadius,
            m_minAltitude = config.MinAltitude,
            m_maxAltitude = config.MaxAltitude,
            m_maxTilt = config.MaxTilt,
            m_inForest = config.InForest,
            m_forestTresholdMin = config.ForestThresholdMin,
            m_forestTresholdMax = config.ForestThresholdMax,
            m_scaleMin = config.ScaleMin,
            m_scaleMax = config.ScaleMax
        };
    }
}
