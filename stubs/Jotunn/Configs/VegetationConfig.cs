// Stand-in for the modding library's (Jotunn) VegetationConfig: only what the plug-in calls.
namespace Jotunn.Configs
{
    /// <summary>Where and how often a vegetation prefab is placed in the world's zones.</summary>
    public class VegetationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Edge | Heightmap.BiomeArea.Median;
        public float Min { get; set; }
        public float Max { get; set; } = 1f;
        public int GroupSizeMin { get; set; } = 1;
        public int GroupSizeMax { get; set; } = 1;
        public float GroupRadius { get; set; }
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MaxTilt { get; set; } = 90f;
        public bool InForest { get; set; }
        public float ForestThresholdMin { get; set; }
        public float ForestThresholdMax { get; set; } = 1f;
        public float ScaleMin { get; set; } = 1f;
        public float ScaleMax { get; set; } = 1f;
    }
}
