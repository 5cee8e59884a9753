// Stand-in for the game's networked object data (ZDO key/value store, ZDOID, the named keys ZDOVars and the
// ZDO manager): only what the plug-in calls. Everything lives on this machine.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Id of a networked object: the session that made it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private long m_userID;
    private uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;

    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;

    public int CompareTo(ZDOID other)
    {
        int c = m_userID.CompareTo(other.m_userID);
        return c != 0 ? c : m_id.CompareTo(other.m_id);
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>Data of one networked object: typed values under int keys (string keys are hashed with
/// <see cref="StringExtensionMethods.GetStableHashCode"/>), plus prefab, position, rotation and owner.</summary>
public class ZDO
{
    public enum ObjectType
    {
        Default
    }

    public ZDOID m_uid;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private bool m_valid = true;

    public bool Persistent = true;
    public bool Distant;
    public ObjectType Type = ObjectType.Default;
    public uint DataRevision;

    public ZDO()
    {
    }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;

    /// <summary>Marks the data as gone (the manager does this when it destroys it).</summary>
    public void Invalidate() => m_valid = false;

    public void Reset()
    {
        m_ints.Clear();
        m_longs.Clear();
        m_floats.Clear();
        m_strings.Clear();
        m_vec3.Clear();
        m_quats.Clear();
        m_bytes.Clear();
        m_zdoids.Clear();
        m_prefab = 0;
        m_owner = 0L;
        m_position = Vector3.zero;
        m_rotation = Quaternion.identity;
        m_valid = false;
    }

    // --- identity, place, owner ---

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos) => m_position = pos;

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public Quaternion GetRotation() => m_rotation;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    // --- setters ---

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, int value, bool okForNotOwner = false) => Store(m_ints, hash, value);
    public void Set(int hash, long value) => Store(m_longs, hash, value);
    public void Set(int hash, float value) => Store(m_floats, hash, value);
    public void Set(int hash, bool value) => Store(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Store(m_strings, hash, value);
    public void Set(int hash, Vector3 value) => Store(m_vec3, hash, value);
    public void Set(int hash, Quaternion value) => Store(m_quats, hash, value);
    public void Set(int hash, byte[] value) => Store(m_bytes, hash, value);
    public void Set(int hash, ZDOID value) => Store(m_zdoids, hash, value);

    public void SetZDOID(string name, ZDOID id) => Set(name, id);
    public void SetZDOID(int hash, ZDOID id) => Set(hash, id);

    private void Store<T>(Dictionary<int, T> table, int hash, T value)
    {
        table[hash] = value;
        DataRevision++;
    }

    // --- getters (string keys) ---

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    // --- getters (int keys) ---

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None;

    // --- getters with out values ---

    public bool GetInt(int hash, out int value) => m_ints.TryGetValue(hash, out value);
    public bool GetLong(int hash, out long value) => m_longs.TryGetValue(hash, out value);
    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public bool GetString(int hash, out string value) => m_strings.TryGetValue(hash, out value);
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);

    // --- removal ---

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}

/// <summary>Keeps the networked objects of this machine.</summary>
public class ZDOMan
{
    private static ZDOMan s_instance;
    /// <summary>
    /// The session id is fixed at 1 here, so every object made by this manager and every IsOwner
    /// check share that one value; in the game each session gets its own generated id.
    /// </summary>
    private static long s_sessionID = 1L;

    /// <summary>
    /// This instance is created on first access, so it is never null here; in the game it is null
    /// until the network layer has created the manager.
    /// </summary>
    public static ZDOMan instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new ZDOMan();
            }
            return s_instance;
        }
    }

    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    /// <summary>Id of this machine's session.</summary>
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }
}

/// <summary>The game's named ZDO keys (hashes of their names).</summary>
public static partial class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_value = "value".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
}
