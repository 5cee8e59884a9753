// Stand-in for the game's world: zones and their vegetation and locations, global keys, biomes (Heightmap,
// WorldGenerator, BiomeSector), dungeons (Room, RoomConnection, DungeonGenerator), Location and the spawn system:
// only what the plug-in calls. The world is flat (its ground is one collider, made at the start, B_Start.cs); zones
// generate nothing; a dungeon places its rooms in a row. West of the coast (ZoneSystem.m_coastX) lies the sea: there
// the ground is the sea floor, below the water level (its own collider).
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
        /// <summary>Asset paths known to the bundles (path → id).</summary>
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

    /// <summary>The flat ground, or the sea floor west of the coast.</summary>
    public float GetGroundHeight(Vector3 p) => p.x < m_coastX ? m_seaFloor : m_groundLevel;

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

    // --- generation hooks (the stand-in world generates nothing by itself) ---

    /// <summary>Places the zone's vegetation; the spawned objects go to <paramref name="spawnedObjects"/>.</summary>
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap,
        List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
    }

    /// <summary>Spawns a location at the given place and returns its root object.</summary>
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

    /// <summary>Ashlands lie far south.</summary>
    public static bool IsAshlands(float x, float y) => y < -8000f;

    /// <summary>The Deep North lies far north.</summary>
    public static bool IsDeepnorth(float x, float y) => y > 8000f;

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

/// <summary>Spawns creatures in the zones around the player from its lists.</summary>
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

    /// <summary>One pass over a spawn list (the stand-in spawns nothing by itself).</summary>
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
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
