// Stand-in for the modding library's (Jotunn) CustomVegetation and CustomCreature: only what the plug-in calls.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A vegetation prefab with its placement rule, for the game's zone system.</summary>
    public class CustomVegetation
    {
        public GameObject Prefab { get; }
        internal VegetationConfig Config { get; }

        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig config)
        {
            Prefab = prefab;
            Config = config ?? new VegetationConfig();
        }

        public override string ToString() => Prefab ? Prefab.name : "(CustomVegetation without prefab)";
    }

    /// <summary>
    /// A creature cloned from a game creature, with one game spawn entry per SpawnConfig (Spawns, made at once, so
    /// the caller can change them); CreatureManager.AddCreature puts them into the game's spawn systems at its start.
    /// </summary>
    public class CustomCreature
    {
        public GameObject Prefab { get; }
        public List<SpawnSystem.SpawnData> Spawns { get; } = new List<SpawnSystem.SpawnData>();

        public CustomCreature(string creatureName, string baseCreatureName, CreatureConfig creatureConfig)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(creatureName, baseCreatureName);
            if (!Prefab || creatureConfig == null) return;
            foreach (var spawn in creatureConfig.SpawnConfigs)
                Spawns.Add(new SpawnSystem.SpawnData
                {
                    m_name = string.IsNullOrEmpty(spawn.Name) ? creatureName : spawn.Name,
                    m_enabled = true,
                    m_prefab = Prefab,
                    m_biome = spawn.Biome,
                    m_maxSpawned = spawn.MaxSpawned,
                    m_spawnInterval = spawn.SpawnInterval,
                    m_spawnChance = spawn.SpawnChance,
                    m_spawnDistance = spawn.SpawnDistance,
                    m_groupSizeMin = spawn.MinGroupSize,
                    m_groupSizeMax = spawn.MaxGroupSize,
                    m_minAltitude = spawn.MinAltitude,
                    m_maxAltitude = spawn.MaxAltitude,
                    m_maxLevel = spawn.MaxLevel,
                    m_maxTilt = spawn.MaxTilt,
                    m_outsideForest = spawn.SpawnOutsideForest,
                    m_spawnAtDay = spawn.SpawnAtDay,
                    m_spawnAtNight = spawn.SpawnAtNight,
                    m_requiredEnvironments = spawn.RequiredEnvironments != null ? new List<string>(spawn.RequiredEnvironments) : new List<string>()
                });
        }

        public override string ToString() => Prefab ? Prefab.name : "(CustomCreature without prefab)";
    }
}
