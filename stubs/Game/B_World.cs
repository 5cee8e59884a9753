// Stand-in for the game's world: zones and their vegetation and locations, global keys, biomes (Heightmap,
// WorldGenerator, BiomeSector), dungeons (Room, RoomConnection, DungeonGenerator), Location and the spawn system:
// only what the plug-in calls. The world is flat (its ground is one collider, made at the start, B_Start.cs); west of
// the coast (ZoneSystem.m_coastX) lies the sea: there the ground is the sea floor, below the water level (its own
// collider); north of ZoneSystem.m_plateauZ (the Deep North beyond its shore) the land is a plateau, higher than the
// rest (its own collider); the Mountain stands on two terraces, 75 and 120 m above the water (ZoneSystem.m_terraces,
// each its own collider). The zones within the active area around the local player are made as it stands in the
// world, each once: its location (at most one, by chance in the location's biome) and its vegetation (the game's trees
// and rocks, GameVegetation, a rock in each biome where the plug-in has rock-side finds, then what mods added), seeded
// by world, zone and rule; a dungeon places its rooms in a row. The spawn system spawns the game's creatures
// (GameSpawns) and the mods' on a ring around the local player, on its timer; what a rule that hunts the player brings
// is set on hunting (BaseAI.SetHuntPlayer).
//
// Patch targets reached here:
//   ZoneSystem.PlaceVegetation (HabitatPatches) <- a zone around the player is made (ZoneSystem.Update, SpawnZone)
//   ZoneSystem.SpawnLocation (HabitatPatches) <- a zone of a location's biome gets the location (SpawnZone)
//   DungeonGenerator.Generate(int, SpawnMode), DungeonGenerator.Save (HabitatPatches) <- a spawned location's dungeons
//     (SpawnLocation)
//   SpawnSystem.UpdateSpawnList (HuntMeads) <- the spawn system's timer in the frame loop (SpawnSystem.Update)
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    /// <summary>Id of an asset in the game's bundles.</summary>
    public struct AssetID : IEquatable<AssetID>
    {
        public uint m_value;

        public AssetID(uint value)
        {
            m_value = value;
        }

        public bool IsValid => m_value != 0u;

        public bool Equals(AssetID other) => m_value == other.m_value;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => (int)m_value;
    }

    /// <summary>A reference to an asset that is loaded on demand (here: a direct reference).</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        private T m_asset;
        private int m_loads;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_assetID = new AssetID(asset == null ? 0u : (uint)asset.name.GetStableHashCode() | 1u);
            m_loads = 0;
        }

        public bool IsValid => m_asset != null;

        public string Name => m_asset != null ? m_asset.name : string.Empty;

        public T Asset => m_asset;

        public void Load() => m_loads++;

        public void Release()
        {
            if (m_loads > 0)
            {
                m_loads--;
            }
        }
    }

    /// <summary>The asset bundle runtime.</summary>
    public static class Runtime
    {
        /// <summary>Asset paths known to the bundles (path → id): the game's prefabs, listed at its start (GameStart.Prefabs).</summary>
        public static Dictionary<string, AssetID> s_assetPaths = new Dictionary<string, AssetID>();

        public static IDictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID() => s_assetPaths;
    }
}

/// <summary>The world's zones: vegetation and location lists, ground height, global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public bool m_snapToWater;
        public float m_maxTerrainDelta = 2f;
        public float m_minTerrainDelta;
        public float m_minTilt;
        public float m_maxTilt = 90f;
        public float m_groundOffset;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public bool m_foldout;

        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = string.Empty;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public string m_group = string.Empty;
        public bool m_randomRotation = true;
        public bool m_snapToWater;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_maxDistance;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;

        public int Hash => m_prefabName.GetStableHashCode();

        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    public static ZoneSystem instance;

    /// <summary>Size of a zone in metres.</summary>
    public const float c_ZoneSize = 64f;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    public float m_waterLevel = 30f;

    /// <summary>Height of the flat stand-in ground.</summary>
    public float m_groundLevel = 32f;

    /// <summary>The stand-in world's coast: west of this x lies the sea, whose floor (at <see cref="m_seaFloor"/>) is
    /// below the water level; there the ground height is the sea floor.</summary>
    public float m_coastX = -10000f;
    public float m_seaFloor = 20f;

    /// <summary>The stand-in world's high ground: north of this z (in the Deep North, a shore at the ground level along
    /// its southern edge before it) the land is a plateau, its top at <see cref="m_plateauLevel"/>.</summary>
    public float m_plateauZ = 31000f;
    public float m_plateauLevel = 52f;

    /// <summary>The stand-in world's terraces (x and z from min to max, and their top), each its own collider: the
    /// Mountain's block (B_Start.cs) stands high, its western half 75 m above the water, its eastern half 120 m.</summary>
    public (float MinX, float MinZ, float MaxX, float MaxZ, float Top)[] m_terraces =
    {
        (28000f, -20000f, 30000f, 20000f, 105f),
        (30000f, -20000f, 32000f, 20000f, 150f),
    };

    public int m_solidRayMask;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public virtual void Awake()
    {
        instance = this;
        // What rays for solid ground meet: the ground, built pieces, trees and rocks.
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // --- zones ---

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    // --- ground ---

    /// <summary>The flat ground, the sea floor west of the coast, the plateau in the far north; on a terrace its top (the
    /// highest where colliders meet, as a ray from above meets them).</summary>
    public float GetGroundHeight(Vector3 p)
    {
        float height = p.x < m_coastX ? m_seaFloor : p.z > m_plateauZ ? m_plateauLevel : m_groundLevel;
        foreach (var terrace in m_terraces)
        {
            if (p.x >= terrace.MinX && p.x <= terrace.MaxX && p.z >= terrace.MinZ && p.z <= terrace.MaxZ)
            {
                height = Mathf.Max(height, terrace.Top);
            }
        }
        return height;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        height = GetGroundHeight(p);
        normal = Vector3.up;
        go = null;
        return true;
    }

    public float GetSolidHeight(Vector3 p)
    {
        GetSolidHeight(p, out float height);
        return height;
    }

    // --- making the zones around the player ---

    /// <summary>How many zones out from the local player's zone the world is made (1: its zone and the eight around).</summary>
    public int m_activeArea = 1;

    /// <summary>The chance that a zone of a location's biome holds that location (at most one location a zone).</summary>
    public float m_locationChance = 0.1f;

    /// <summary>How often a group looks for a spot that fits its rule before it gives up.</summary>
    private const int PlacementTries = 10;

    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    /// <summary>Each frame: every zone within the active area around the local player that is not made yet is made now.</summary>
    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Vector2s center = GetZone(player.transform.position);
        for (int y = -m_activeArea; y <= m_activeArea; y++)
        {
            for (int x = -m_activeArea; x <= m_activeArea; x++)
            {
                var zone = new Vector2s(center.x + x, center.y + y);
                if (!m_generatedZones.Contains(zone))
                {
                    SpawnZone(zone);
                }
            }
        }
    }

    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    /// <summary>The middle of a zone on the ground.</summary>
    public Vector3 GetZonePos(Vector2s zoneID) => new Vector3(zoneID.x * c_ZoneSize, m_groundLevel, zoneID.y * c_ZoneSize);

    /// <summary>Makes a zone once: its location (which keeps its area clear), then its vegetation.</summary>
    public void SpawnZone(Vector2s zoneID)
    {
        if (!m_generatedZones.Add(zoneID))
        {
            return;
        }
        Vector3 center = GetZonePos(zoneID);
        var clearAreas = new List<ClearArea>();
        var spawned = new List<GameObject>();
        PlaceLocations(zoneID, center, clearAreas, spawned);
        PlaceVegetation(zoneID, center, null, null, clearAreas, SpawnMode.Full, spawned);
    }

    /// <summary>The seed of one rule in one zone: the same world, zone and rule always give the same result.</summary>
    private static int ZoneSeed(Vector2s zoneID, int rule)
    {
        int world = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
        return world + zoneID.x * 4099 + zoneID.y * 7919 + rule;
    }

    /// <summary>Whether a rule of this biome, area, altitude and forest factor may place something at the point (the
    /// flat ground has no tilt and no terrain delta).</summary>
    private bool Fits(Heightmap.Biome biome, Heightmap.BiomeArea area, float minAltitude, float maxAltitude, float minTilt,
        float minTerrainDelta, bool inForest, float forestMin, float forestMax, Vector3 point, List<ClearArea> clearAreas)
    {
        if ((Heightmap.FindBiome(point) & biome) == 0 || (Heightmap.FindBiomeArea(point) & area) == 0)
        {
            return false;
        }
        float altitude = GetGroundHeight(point) - m_waterLevel;
        if (altitude < minAltitude || altitude > maxAltitude || minTilt > 0f || minTerrainDelta > 0f)
        {
            return false;
        }
        if (inForest)
        {
            float forest = WorldGenerator.GetForestFactor(point);
            if (forest < forestMin || forest > forestMax)
            {
                return false;
            }
        }
        if (clearAreas != null)
        {
            foreach (ClearArea clear in clearAreas)
            {
                if (Utils.DistanceXZ(clear.m_center, point) < clear.m_radius)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>How many groups a rule places in a zone: a maximum below one is the chance of one group; else between
    /// the minimum and the maximum.</summary>
    private static int GroupCount(float min, float max)
    {
        if (max < 1f)
        {
            return UnityEngine.Random.value < max ? 1 : 0;
        }
        return Mathf.RoundToInt(UnityEngine.Random.Range(min, max));
    }

    /// <summary>A random point of the zone.</summary>
    private static Vector3 PointIn(Vector3 zoneCenterPos)
    {
        float half = c_ZoneSize / 2f;
        return zoneCenterPos + new Vector3(UnityEngine.Random.Range(-half, half), 0f, UnityEngine.Random.Range(-half, half));
    }

    /// <summary>
    /// Places the zone's vegetation, rule after rule in list order (the game's trees and rocks first, then what mods
    /// added): each rule its number of groups, each group at a spot of the zone that fits the rule, its members within
    /// the group radius, standing on the ground, turned and scaled at random. The spawned objects go to
    /// <paramref name="spawnedObjects"/>.
    /// </summary>
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap,
        List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        UnityEngine.Random.State saved = UnityEngine.Random.state;
        try
        {
            foreach (ZoneVegetation veg in m_vegetation)
            {
                if (veg == null || !veg.m_enable || veg.m_prefab == null)
                {
                    continue;
                }
                UnityEngine.Random.InitState(ZoneSeed(zoneID, veg.m_prefab.name.GetStableHashCode()));
                int groups = GroupCount(veg.m_min, veg.m_max);
                for (int group = 0; group < groups; group++)
                {
                    for (int attempt = 0; attempt < PlacementTries; attempt++)
                    {
                        Vector3 spot = PointIn(zoneCenterPos);
                        if (!FitsVegetation(veg, spot, clearAreas))
                        {
                            continue;
                        }
                        int size = UnityEngine.Random.Range(veg.m_groupSizeMin, veg.m_groupSizeMax + 1);
                        for (int i = 0; i < size; i++)
                        {
                            Vector2 offset = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * veg.m_groupRadius;
                            Vector3 at = spot + new Vector3(offset.x, 0f, offset.y);
                            if (i > 0 && !FitsVegetation(veg, at, clearAreas))
                            {
                                continue;
                            }
                            at.y = GetGroundHeight(at) + veg.m_groundOffset;
                            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                            float scale = UnityEngine.Random.Range(veg.m_scaleMin, veg.m_scaleMax);
                            GameObject go = UnityEngine.Object.Instantiate(veg.m_prefab, at, rotation, parent);
                            ZNetView view = go.GetComponent<ZNetView>();
                            if (view != null)
                            {
                                view.SetLocalScale(Vector3.one * scale);
                            }
                            else
                            {
                                go.transform.localScale = Vector3.one * scale;
                            }
                            spawnedObjects?.Add(go);
                        }
                        break;
                    }
                }
            }
        }
        finally
        {
            UnityEngine.Random.state = saved;
        }
    }

    private bool FitsVegetation(ZoneVegetation veg, Vector3 point, List<ClearArea> clearAreas) =>
        Fits(veg.m_biome, veg.m_biomeArea, veg.m_minAltitude, veg.m_maxAltitude, veg.m_minTilt, veg.m_minTerrainDelta,
            veg.m_inForest, veg.m_forestTresholdMin, veg.m_forestTresholdMax, point, clearAreas);

    /// <summary>
    /// Places at most one location in the zone: each location of the list whose biome the zone's middle has gets a
    /// roll at <see cref="m_locationChance"/> (seeded by zone and location); the first that wins stands at a spot of the
    /// zone that fits it and keeps its exterior clear of vegetation.
    /// </summary>
    private void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, List<ClearArea> clearAreas, List<GameObject> spawned)
    {
        UnityEngine.Random.State saved = UnityEngine.Random.state;
        try
        {
            foreach (ZoneLocation location in m_locations)
            {
                if (location == null || !location.m_enable || !location.m_prefab.IsValid
                    || (Heightmap.FindBiome(zoneCenterPos) & location.m_biome) == 0)
                {
                    continue;
                }
                int seed = ZoneSeed(zoneID, location.Hash);
                UnityEngine.Random.InitState(seed);
                if (UnityEngine.Random.value >= m_locationChance)
                {
                    continue;
                }
                for (int attempt = 0; attempt < PlacementTries; attempt++)
                {
                    Vector3 spot = PointIn(zoneCenterPos);
                    if (!Fits(location.m_biome, location.m_biomeArea, location.m_minAltitude, location.m_maxAltitude, 0f,
                        location.m_minTerrainDelta, location.m_inForest, location.m_forestTresholdMin, location.m_forestTresholdMax,
                        spot, null))
                    {
                        continue;
                    }
                    spot.y = GetGroundHeight(spot);
                    Quaternion rotation = location.m_randomRotation
                        ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : Quaternion.identity;
                    GameObject root = SpawnLocation(location, seed, spot, rotation, SpawnMode.Full, spawned);
                    Location placed = root != null ? root.GetComponent<Location>() : null;
                    clearAreas.Add(new ClearArea(spot, placed != null ? placed.m_exteriorRadius : c_ZoneSize / 4f));
                    return;
                }
            }
        }
        finally
        {
            UnityEngine.Random.state = saved;
        }
    }

    /// <summary>Spawns a location at the given place and returns its root object; the dungeons inside it are
    /// generated from the location's seed.</summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode,
        List<GameObject> spawnedGhostObjects)
    {
        GameObject prefab = location != null ? location.m_prefab.Asset : null;
        if (prefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
        if (mode == SpawnMode.Ghost)
        {
            spawnedGhostObjects?.Add(go);
        }
        else
        {
            foreach (DungeonGenerator dungeon in go.GetComponentsInChildren<DungeonGenerator>())
            {
                dungeon.Generate(seed, mode);
            }
        }
        return go;
    }

    /// <summary>An area kept free of vegetation.</summary>
    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;

        public ClearArea(Vector3 p, float r)
        {
            m_center = p;
            m_radius = r;
        }
    }

    // --- global keys ---

    public void SetGlobalKey(string name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            m_globalKeys.Add(name.ToLowerInvariant());
        }
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public bool GetGlobalKey(string name) => !string.IsNullOrEmpty(name) && m_globalKeys.Contains(name.ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public void RemoveGlobalKey(string name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            m_globalKeys.Remove(name.ToLowerInvariant());
        }
    }

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
}

/// <summary>The game's trees and rocks, made into ZoneSystem's vegetation list at the start of the world.</summary>
public static class GameVegetation
{
    /// <summary>
    /// Each rule: prefabs (blank-separated, one entry each), biome, groups a zone (from, to; a maximum below one is the
    /// chance of one group), group size (from, to) and radius, and the forest factor it needs (both 0: anywhere). All
    /// stand above the water.
    /// </summary>
    public static readonly (string Prefabs, Heightmap.Biome Biome, float Min, float Max, int GroupMin, int GroupMax, float Radius,
        float ForestMin, float ForestMax)[] List =
    {
        ("Beech1", Heightmap.Biome.Meadows, 3f, 6f, 1, 3, 6f, 0f, 1.15f),
        ("Oak1 Birch1 Birch2", Heightmap.Biome.Meadows, 1f, 3f, 1, 1, 0f, 0f, 0f),
        ("Rock_3", Heightmap.Biome.Meadows, 1f, 3f, 1, 2, 4f, 0f, 0f),
        ("FirTree Pinetree", Heightmap.Biome.BlackForest, 2f, 4f, 1, 3, 6f, 0f, 1.15f),
        ("Rock_4 MineRock_Tin rock4_copper_frac", Heightmap.Biome.BlackForest, 0f, 2f, 1, 1, 0f, 0f, 0f),
        ("SwampTree1", Heightmap.Biome.Swamp, 3f, 6f, 1, 2, 6f, 0f, 0f),
        ("mudpile2_frac", Heightmap.Biome.Swamp, 0f, 2f, 1, 1, 0f, 0f, 0f),
        ("SnowFirTree FirTree_big", Heightmap.Biome.Mountain, 2f, 4f, 1, 3, 6f, 0f, 1.15f),
        ("Rock_7", Heightmap.Biome.Mountain, 1f, 3f, 1, 2, 4f, 0f, 0f),
        ("Birch1_aut Birch2_aut", Heightmap.Biome.Plains, 1f, 3f, 1, 2, 6f, 0f, 0f),
        ("Rock_4", Heightmap.Biome.Plains, 8f, 16f, 1, 3, 5f, 0f, 0f),
        ("YggaShoot1 YggaShoot2 YggaShoot3", Heightmap.Biome.Mistlands, 3f, 6f, 1, 2, 8f, 0f, 0f),
        ("Rock_4", Heightmap.Biome.Mistlands, 2f, 4f, 1, 2, 4f, 0f, 0f),
        ("AshlandsTree1 AshlandsTree3 AshlandsTree4 AshlandsTree5 AshlandsTree6 AshlandsTree6_big", Heightmap.Biome.AshLands,
            1f, 3f, 1, 2, 6f, 0f, 0f),
        ("goldvein_frac", Heightmap.Biome.AshLands, 0f, 0.5f, 1, 1, 0f, 0f, 0f),
        ("Rock_3", Heightmap.Biome.AshLands, 2f, 4f, 1, 2, 4f, 0f, 0f),
        ("Pinetree_01 SnowFirTree", Heightmap.Biome.DeepNorth, 1f, 3f, 1, 3, 6f, 0f, 0f),
        ("Rock_7", Heightmap.Biome.DeepNorth, 2f, 4f, 1, 2, 4f, 0f, 0f),
    };

    /// <summary>Adds the rules of the prefabs the game has (ZNetScene) to the zone system's vegetation.</summary>
    public static void Fill(ZoneSystem zones)
    {
        foreach (var rule in List)
        {
            foreach (string name in rule.Prefabs.Split(' '))
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null)
                {
                    continue;
                }
                zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation
                {
                    m_name = name, m_prefab = prefab, m_biome = rule.Biome, m_min = rule.Min, m_max = rule.Max,
                    m_groupSizeMin = rule.GroupMin, m_groupSizeMax = rule.GroupMax, m_groupRadius = rule.Radius,
                    m_minAltitude = 0.5f, m_inForest = rule.ForestMax > 0f, m_forestTresholdMin = rule.ForestMin,
                    m_forestTresholdMax = rule.ForestMax,
                });
            }
        }
    }
}

/// <summary>The terrain of a zone; here the biome types, the biome lookup, and the mark of the ground's collider.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1 << 0,
        BlackForest = 1 << 1,
        Swamp = 1 << 2,
        Mountain = 1 << 3,
        Plains = 1 << 4,
        Ocean = 1 << 5,
        Mistlands = 1 << 6,
        AshLands = 1 << 7,
        DeepNorth = 1 << 8,
        All = Meadows | BlackForest | Swamp | Mountain | Plains | Ocean | Mistlands | AshLands | DeepNorth
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = Edge | Median
    }

    /// <summary>The biome at a point (from the world generator; Meadows without one).</summary>
    public static Biome FindBiome(Vector3 point)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;
    }

    /// <summary>The edge of a biome within a quarter zone of another biome; its median further in.</summary>
    public static BiomeArea FindBiomeArea(Vector3 point)
    {
        Biome biome = FindBiome(point);
        float reach = ZoneSystem.c_ZoneSize / 4f;
        foreach (Vector3 step in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
        {
            if (FindBiome(point + step * reach) != biome)
            {
                return BiomeArea.Edge;
            }
        }
        return BiomeArea.Median;
    }
}

/// <summary>An environment setting of a biome (from EnvMan's biome list).</summary>
[Serializable]
public class BiomeEnvSetup
{
    public string m_name = string.Empty;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
    /// <summary>When set, this environment always applies in the sector.</summary>
    public string m_forceEnvironment = string.Empty;
}

/// <summary>The piece of the world one biome setting covers.</summary>
public class BiomeSector
{
    public Heightmap.Biome m_biome;
    public Vector2s m_sector;

    /// <summary>The biome's environment setting.</summary>
    public BiomeEnvSetup Biome;

    /// <summary>Other settings that also apply here (e.g. forced environments).</summary>
    public List<BiomeEnvSetup> AltBiomes = new List<BiomeEnvSetup>();

    public BiomeSector(Heightmap.Biome biome, Vector2s sector, BiomeEnvSetup setup)
    {
        m_biome = biome;
        m_sector = sector;
        Biome = setup;
    }
}

/// <summary>The world's seed and biome layout (here: the biome of every point is one configurable biome,
/// with optional rectangular areas of other biomes).</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>A rectangle (x/z from min to max) of a given biome.</summary>
    public struct BiomeArea
    {
        public float m_minX;
        public float m_minZ;
        public float m_maxX;
        public float m_maxZ;
        public Heightmap.Biome m_biome;
    }

    private readonly int m_seed;
    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Meadows;
    public List<BiomeArea> m_areas = new List<BiomeArea>();

    /// <summary>Forest factor below this counts as forest.</summary>
    public static float s_forestThreshold = 1.15f;

    private readonly Dictionary<(Heightmap.Biome, Vector2s), BiomeSector> m_sectors = new Dictionary<(Heightmap.Biome, Vector2s), BiomeSector>();

    public WorldGenerator(World world)
    {
        m_seed = world != null ? world.m_seed : 0;
    }

    public WorldGenerator(int seed)
    {
        m_seed = seed;
    }

    public int GetSeed() => m_seed;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        for (int i = m_areas.Count - 1; i >= 0; i--)
        {
            BiomeArea area = m_areas[i];
            if (wx >= area.m_minX && wx <= area.m_maxX && wy >= area.m_minZ && wy <= area.m_maxZ)
            {
                return area.m_biome;
            }
        }
        return m_defaultBiome;
    }

    /// <summary>The biome sector around a point (one object per biome and zone, so callers may key on it).</summary>
    public BiomeSector GetBiomeSector(Vector3 point, bool includeAlt)
    {
        Heightmap.Biome biome = GetBiome(point);
        Vector2s zone = ZoneSystem.GetZone(point);
        var key = (biome, zone);
        if (!m_sectors.TryGetValue(key, out BiomeSector sector))
        {
            BiomeEnvSetup setup = EnvMan.instance != null ? EnvMan.instance.GetBiomeEnvSetup(biome) : null;
            sector = new BiomeSector(biome, zone, setup);
            m_sectors[key] = sector;
        }
        return sector;
    }

    /// <summary>Where the Ashlands end to the north and the Deep North begins (the world's areas, B_Start.cs).</summary>
    public const float AshlandsNorthEdge = -30000f, DeepNorthSouthEdge = 30000f;

    /// <summary>Ashlands lie far south.</summary>
    public static bool IsAshlands(float x, float y) => y < AshlandsNorthEdge;

    /// <summary>The Deep North lies far north.</summary>
    public static bool IsDeepnorth(float x, float y) => y > DeepNorthSouthEdge;

    /// <summary>Forest factor at a point (here: a smooth pattern from the coordinates).</summary>
    public static float GetForestFactor(Vector3 pos)
    {
        return 1f + 0.5f * Mathf.Sin(pos.x * 0.01f) * Mathf.Cos(pos.z * 0.01f);
    }

    public static bool InForest(Vector3 pos) => GetForestFactor(pos) < s_forestThreshold;
}

/// <summary>A room of a dungeon.</summary>
public class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        None = 0,
        ForestCrypt = 1 << 0,
        ForestCryptHildir = 1 << 1,
        SunkenCrypt = 1 << 2,
        Cave = 1 << 3,
        CaveHildir = 1 << 4,
        DvergerTown = 1 << 5,
        GoblinCamp = 1 << 6,
        MeadowsVillage = 1 << 7
    }

    public Vector3Int m_size = new Vector3Int(8, 4, 8);
    public Theme m_theme = Theme.ForestCrypt;
    public bool m_enabled = true;
    public bool m_entrance;
    public bool m_divider;
    public float m_weight = 1f;

    /// <summary>The doorways of the room (its RoomConnection children).</summary>
    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(false);
}

/// <summary>A doorway of a room.</summary>
public class RoomConnection : MonoBehaviour
{
    public string m_type = string.Empty;
    public bool m_entrance;
}

/// <summary>Builds a dungeon from rooms.</summary>
public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm
    {
        Dungeon,
    }

    public Algorithm m_algorithm;
    public Room.Theme m_themes = Room.Theme.ForestCrypt;

    /// <summary>Rooms placed by the generation running now.</summary>
    public static List<Room> m_placedRooms = new List<Room>();

    /// <summary>Rooms the generator may place (room prefabs: the entrance ones and the others).</summary>
    public List<Room> m_rooms = new List<Room>();

    /// <summary>How many rooms a generation places.</summary>
    public int m_maxRooms = 30;

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        Generate(ZoneSystem.GetZone(transform.position).GetHashCode(), mode);
    }

    /// <summary>
    /// Places copies of this dungeon's rooms (those of its themes in <see cref="m_rooms"/>) under it, in a row along its
    /// forward axis, doorway to doorway, on its level: an entrance room first, then the others in turn, up to
    /// <see cref="m_maxRooms"/>; then saves them.
    /// </summary>
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        m_placedRooms.Clear();
        List<Room> fitting = m_rooms.FindAll(room => room != null && room.m_enabled && (room.m_theme & m_themes) != 0);
        List<Room> others = fitting.FindAll(room => !room.m_entrance);
        var order = new List<Room>();
        Room entrance = fitting.Find(room => room.m_entrance);
        if (entrance != null)
        {
            order.Add(entrance);
        }
        for (int i = 0; others.Count > 0 && order.Count < m_maxRooms; i++)
        {
            order.Add(others[i % others.Count]);
        }
        float along = 0f;
        foreach (Room template in order)
        {
            Vector3 size = template.m_size;
            Vector3 middle = transform.TransformPoint(new Vector3(0f, size.y / 2f, along + size.z / 2f));
            m_placedRooms.Add(Instantiate(template, middle, transform.rotation, transform));
            along += size.z;
        }
        Save();
    }

    /// <summary>Stores the placed rooms.</summary>
    public void Save()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set("rooms", m_placedRooms.Count);
        }
    }
}

/// <summary>A placed location (village, cave, camp ...).</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;

    public virtual void Awake()
    {
        s_allLocations.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    /// <summary>The location whose area holds the point, or null.</summary>
    public static Location GetZoneLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && Utils.DistanceXZ(location.transform.position, point) <= location.m_exteriorRadius)
            {
                return location;
            }
        }
        return null;
    }
}

/// <summary>A list of spawn rules (kept on a prefab).</summary>
public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

/// <summary>
/// Spawns creatures near the local player from its lists. It stands in the zone of the local player (it moves there
/// with each pass); every few seconds of game time it passes over each of its lists (UpdateSpawnList).
/// </summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = string.Empty;
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public string m_requiredGlobalKey = string.Empty;
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public bool m_foldout;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>Seconds of game time between two passes over the lists.</summary>
    public float m_updateInterval = 4f;

    /// <summary>Creatures appear on a ring around the player, this near and this far.</summary>
    public float m_spawnRadiusMin = 45f;
    public float m_spawnRadiusMax = 100f;

    private double m_nextPass;

    /// <summary>When each rule last spawned (or was first seen) in each zone.</summary>
    private readonly Dictionary<(Vector2s Zone, SpawnData Rule), DateTime> m_lastSpawned = new Dictionary<(Vector2s, SpawnData), DateTime>();

    public virtual void Awake()
    {
        m_instances.Add(this);
    }

    public virtual void OnDestroy()
    {
        m_instances.Remove(this);
    }

    /// <summary>Whether the rule may spawn at the point (biome, forest, altitude above water); moves the point onto the ground.</summary>
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (spawn == null)
        {
            return false;
        }
        Heightmap.Biome biome = Heightmap.FindBiome(spawnPoint);
        if ((biome & spawn.m_biome) == 0)
        {
            return false;
        }
        ZoneSystem zones = ZoneSystem.instance;
        if (zones != null)
        {
            spawnPoint.y = zones.GetGroundHeight(spawnPoint);
            float altitude = spawnPoint.y - zones.m_waterLevel;
            if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude)
            {
                return false;
            }
        }
        bool forest = WorldGenerator.InForest(spawnPoint);
        if ((forest && !spawn.m_inForest) || (!forest && !spawn.m_outsideForest))
        {
            return false;
        }
        return true;
    }

    /// <summary>Each frame: on its timer, moves to the local player's zone and passes over its lists.</summary>
    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (ZNet.instance == null || player == null)
        {
            return;
        }
        double now = ZNet.instance.GetTimeSeconds();
        if (now < m_nextPass)
        {
            return;
        }
        m_nextPass = now + m_updateInterval;
        Vector2s zone = ZoneSystem.GetZone(player.transform.position);
        transform.position = new Vector3(zone.x * ZoneSystem.c_ZoneSize, player.transform.position.y, zone.y * ZoneSystem.c_ZoneSize);
        DateTime time = ZNet.instance.GetTime();
        foreach (SpawnSystemList list in m_spawnLists)
        {
            if (list != null)
            {
                UpdateSpawnList(list.m_spawners, time, false);
            }
        }
    }

    /// <summary>
    /// One pass over a spawn list for the zone this system stands in, around the local player. A rule spawns when its
    /// interval has passed since it last spawned in the zone (the first pass in a zone starts its clock), its chance
    /// comes up, its time of day, global key and weather hold, and fewer than its most of its creature are within the
    /// ring's outer radius: a group (as many as the cap leaves room for) on the ring around the player, where the rule
    /// fits (IsSpawnPointGood), outside player bases and at least its spawn distance from another of its creature,
    /// within its group radius.
    /// </summary>
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        Player player = Player.m_localPlayer;
        if (spawners == null || player == null)
        {
            return;
        }
        Vector2s zone = ZoneSystem.GetZone(transform.position);
        foreach (SpawnData spawn in spawners)
        {
            if (spawn == null || !spawn.m_enabled || spawn.m_prefab == null)
            {
                continue;
            }
            var key = (zone, spawn);
            if (!m_lastSpawned.TryGetValue(key, out DateTime last))
            {
                m_lastSpawned[key] = currentTime;
                continue;
            }
            if ((currentTime - last).TotalSeconds < spawn.m_spawnInterval)
            {
                continue;
            }
            m_lastSpawned[key] = currentTime;
            if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance || !TimeAndPlaceAllow(spawn))
            {
                continue;
            }
            int room = spawn.m_maxSpawned - CountNear(spawn.m_prefab, player.transform.position);
            if (room <= 0)
            {
                continue;
            }
            SpawnGroup(spawn, player.transform.position, room);
        }
    }

    /// <summary>The rule's time of day, global key and weather.</summary>
    private static bool TimeAndPlaceAllow(SpawnData spawn)
    {
        bool day = EnvMan.IsDay();
        if ((day && !spawn.m_spawnAtDay) || (!day && !spawn.m_spawnAtNight))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(spawn.m_requiredGlobalKey)
            && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(spawn.m_requiredGlobalKey)))
        {
            return false;
        }
        if (spawn.m_requiredEnvironments != null && spawn.m_requiredEnvironments.Count > 0)
        {
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            return env != null && spawn.m_requiredEnvironments.Contains(env.m_name);
        }
        return true;
    }

    /// <summary>The creatures of the prefab within the ring's outer radius of the point.</summary>
    private int CountNear(GameObject prefab, Vector3 point)
    {
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && Utils.GetPrefabName(character.gameObject) == prefab.name
                && Utils.DistanceXZ(character.transform.position, point) <= m_spawnRadiusMax)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>Whether another creature of the prefab stands within the distance of the point.</summary>
    private static bool OtherWithin(GameObject prefab, Vector3 point, float distance)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && Utils.GetPrefabName(character.gameObject) == prefab.name
                && Utils.DistanceXZ(character.transform.position, point) < distance)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Spawns one group of the rule (at most <paramref name="room"/>) on the ring around the point; a rule
    /// that hunts the player sets what it brings on hunting.</summary>
    private void SpawnGroup(SpawnData spawn, Vector3 around, int room)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
            float distance = UnityEngine.Random.Range(m_spawnRadiusMin, m_spawnRadiusMax);
            Vector3 spot = around + new Vector3(direction.x, 0f, direction.y) * distance;
            if (!IsSpawnPointGood(spawn, ref spot) || EffectArea.IsPointInsideArea(spot, EffectArea.Type.PlayerBase) != null
                || OtherWithin(spawn.m_prefab, spot, spawn.m_spawnDistance))
            {
                continue;
            }
            int size = Mathf.Min(room, UnityEngine.Random.Range(spawn.m_groupSizeMin, spawn.m_groupSizeMax + 1));
            for (int i = 0; i < size; i++)
            {
                Vector2 offset = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * spawn.m_groupRadius;
                Vector3 at = spot + new Vector3(offset.x, 0f, offset.y);
                if (i > 0 && !IsSpawnPointGood(spawn, ref at))
                {
                    continue;
                }
                GameObject spawned = Instantiate(spawn.m_prefab, at + Vector3.up * spawn.m_groundOffset,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                BaseAI ai = spawned.GetComponent<BaseAI>();
                if (spawn.m_huntPlayer && ai)
                {
                    ai.SetHuntPlayer(true);
                }
            }
            return;
        }
    }
}

/// <summary>The game's creatures in their biomes, made into the world's spawn list at the start of the world.</summary>
public static class GameSpawns
{
    /// <summary>
    /// Each rule: creatures (blank-separated, one rule each), biome, the most in the zones around a player, seconds
    /// between spawns, chance in percent, the least distance to another of its kind, group size (from, to), by day,
    /// by night, whether they come hunting the player. The creatures of the Ocean come up under water
    /// (<see cref="SeaDepth"/>), the others above it. By night the Greydwarfs of the Black Forest and the Draugr of the
    /// Swamp hunt.
    /// </summary>
    public static readonly (string Prefabs, Heightmap.Biome Biome, int Max, float Interval, float Chance, float Distance,
        int GroupMin, int GroupMax, bool Day, bool Night, bool Hunt)[] List =
    {
        ("Deer", Heightmap.Biome.Meadows, 2, 90f, 100f, 20f, 1, 1, true, true, false),
        ("Greyling", Heightmap.Biome.Meadows, 2, 120f, 100f, 20f, 1, 2, true, true, false),
        ("Neck", Heightmap.Biome.Meadows, 1, 150f, 100f, 20f, 1, 1, true, true, false),
        ("Greydwarf", Heightmap.Biome.BlackForest, 3, 100f, 100f, 20f, 1, 3, true, false, false),
        ("Greydwarf", Heightmap.Biome.BlackForest, 3, 100f, 100f, 20f, 1, 3, false, true, true),
        ("Greydwarf_Shaman Greydwarf_Elite", Heightmap.Biome.BlackForest, 1, 300f, 30f, 20f, 1, 1, true, true, false),
        ("Skeleton Ghost", Heightmap.Biome.BlackForest, 2, 300f, 30f, 20f, 1, 1, false, true, false),
        ("Draugr", Heightmap.Biome.Swamp, 3, 120f, 100f, 20f, 1, 2, true, false, false),
        ("Draugr", Heightmap.Biome.Swamp, 3, 120f, 100f, 20f, 1, 2, false, true, true),
        ("Wraith", Heightmap.Biome.Swamp, 1, 300f, 30f, 20f, 1, 1, false, true, false),
        ("Wolf", Heightmap.Biome.Mountain, 3, 200f, 50f, 20f, 2, 3, true, true, false),
        ("Lox", Heightmap.Biome.Plains, 2, 300f, 50f, 20f, 1, 2, true, true, false),
        ("Serpent", Heightmap.Biome.Ocean, 1, 300f, 30f, 20f, 1, 1, true, true, false),
        ("Seeker Hare", Heightmap.Biome.Mistlands, 2, 200f, 50f, 20f, 1, 2, true, true, false),
        ("Moose Seal", Heightmap.Biome.DeepNorth, 2, 300f, 50f, 20f, 1, 2, true, true, false),
    };

    /// <summary>Where the creatures of the sea come up: under water, at least this deep (metres below the water level).</summary>
    public const float SeaDepth = 4f;

    /// <summary>The world's spawn list: a rule for each listed creature the game has (ZNetScene).</summary>
    public static SpawnSystemList Make(GameObject holder)
    {
        SpawnSystemList list = holder.AddComponent<SpawnSystemList>();
        foreach (var rule in List)
        {
            foreach (string name in rule.Prefabs.Split(' '))
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null)
                {
                    continue;
                }
                list.m_spawners.Add(new SpawnSystem.SpawnData
                {
                    m_name = name, m_prefab = prefab, m_biome = rule.Biome, m_maxSpawned = rule.Max,
                    m_spawnInterval = rule.Interval, m_spawnChance = rule.Chance, m_spawnDistance = rule.Distance,
                    m_groupSizeMin = rule.GroupMin, m_groupSizeMax = rule.GroupMax, m_spawnAtDay = rule.Day,
                    m_spawnAtNight = rule.Night, m_huntPlayer = rule.Hunt,
                    // The ocean's creatures spawn in the water, the others on land.
                    m_minAltitude = rule.Biome == Heightmap.Biome.Ocean ? -1000f : 0.5f,
                    m_maxAltitude = rule.Biome == Heightmap.Biome.Ocean ? -SeaDepth : 1000f,
                });
            }
        }
        return list;
    }
}

/// <summary>Stands in the world for a location while its content is loaded.</summary>
public partial class LocationProxy : MonoBehaviour
{
}

/// <summary>Spawns loot at a point; also tells whether monsters are near.</summary>
public partial class LootSpawner : MonoBehaviour
{
    public DropTable m_items = new DropTable();
    public float m_respawnTimeMinutes = 10f;

    /// <summary>Whether a creature with monster AI is within range of the point.</summary>
    public static bool IsMonsterInRange(Vector3 point, float range)
    {
        foreach (MonsterAI monster in UnityEngine.Object.FindObjectsByType<MonsterAI>(FindObjectsSortMode.None))
        {
            if (monster != null && Vector3.Distance(monster.transform.position, point) < range)
            {
                return true;
            }
        }
        return false;
    }
}
