// Stand-in for the modding library's (Jotunn) CreatureConfig and SpawnConfig: only what the plug-in calls.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    /// <summary>A custom creature's settings: its spawn rules.</summary>
    public class CreatureConfig
    {
        private readonly List<SpawnConfig> spawns = new List<SpawnConfig>();

        internal IReadOnlyList<SpawnConfig> SpawnConfigs => spawns;

        public void AddSpawnConfig(SpawnConfig spawnConfig)
        {
            if (spawnConfig != null) spawns.Add(spawnConfig);
        }
    }

    /// <summary>One spawn rule of a creature: where, when and how many.</summary>
    public class SpawnConfig
    {
        public string Name { get; set; }
        public Heightmap.Biome Biome { get; set; }
        public int MaxSpawned { get; set; } = 1;
        public float SpawnInterval { get; set; } = 300f;
        public float SpawnChance { get; set; } = 100f;
        public float SpawnDistance { get; set; } = 10f;
        public int MinGroupSize { get; set; } = 1;
        public int MaxGroupSize { get; set; } = 1;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public int MaxLevel { get; set; } = 1;
        public float MaxTilt { get; set; } = 35f;
        public bool SpawnOutsideForest { get; set; } = true;
        public bool SpawnAtDay { get; set; } = true;
        public bool SpawnAtNight { get; set; } = true;
        public List<string> RequiredEnvironments { get; set; }
    }
}
