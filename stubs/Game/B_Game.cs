// Stand-in for the game's session objects (Game with its rates, DLCMan, FejdStartup, SaveSystem, World):
// only what the plug-in calls. Nothing is read from or written to disk.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The running game session.</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>Multiplier of resource drops (world modifier).</summary>
    public static float m_resourceRate = 1f;

    /// <summary>How fast food wears off (world modifier).</summary>
    public static float m_foodRate = 1f;

    /// <summary>World level (raises item quality in new worlds).</summary>
    public static int m_worldLevel;

    private static string s_profileName = string.Empty;
    private static FileHelpers.FileSource s_profileSource = FileHelpers.FileSource.Local;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Runs when the session starts.</summary>
    public void Start()
    {
    }

    /// <summary>A drop amount scaled by the resource rate (rounded, at least the original sign).</summary>
    public int ScaleDrops(GameObject drop, int amount)
    {
        return Mathf.RoundToInt(amount * m_resourceRate);
    }

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileName = filename ?? string.Empty;
        s_profileSource = fileSource;
    }
}

/// <summary>Owned downloadable content.</summary>
public partial class DLCMan : MonoBehaviour
{
    public static DLCMan instance;

    public List<string> m_installed = new List<string>();

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>No DLC name means always available.</summary>
    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}

/// <summary>The main menu.</summary>
public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    /// <summary>Raised when the main menu asks for the game scene.</summary>
    public static event Action OnLoadMainScene;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void LoadMainScene()
    {
        OnLoadMainScene?.Invoke();
    }
}

/// <summary>Kinds of save files.</summary>
public enum SaveDataType
{
    World,
    Character
}

/// <summary>A save file with its backups.</summary>
public class SaveWithBackups
{
    public string m_name = string.Empty;
    public SaveDataType m_dataType;
    public bool IsDeleted;
}

/// <summary>The list of save files (kept in memory).</summary>
public static class SaveSystem
{
    private static readonly List<SaveWithBackups> s_saves = new List<SaveWithBackups>();
    private static int s_saveNumber;

    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        save = s_saves.Find(s => s.m_name == name && s.m_dataType == dataType);
        return save != null;
    }

    public static void AddSave(string name, SaveDataType dataType)
    {
        if (!TryGetSaveByName(name, dataType, out SaveWithBackups save))
        {
            s_saves.Add(new SaveWithBackups { m_name = name, m_dataType = dataType });
        }
        else
        {
            save.IsDeleted = false;
        }
    }

    public static void SetSaveNumber(int number) => s_saveNumber = number;
}

/// <summary>A world: name and seed.</summary>
public class World
{
    public string m_name = string.Empty;
    public string m_seedName = string.Empty;
    public int m_seed;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public DateTime m_lastSaved;

    public World()
    {
    }

    public World(string name, string seed)
    {
        m_name = name ?? string.Empty;
        m_seedName = seed ?? string.Empty;
        m_seed = m_seedName.GetStableHashCode();
    }

    /// <summary>The known world of that name, or a new one with a seed from its name.</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        return new World(name, name) { m_fileSource = source };
    }

    /// <summary>Records the world's metadata (in the save list).</summary>
    public void SaveWorldFWLData(DateTime now)
    {
        m_lastSaved = now;
        SaveSystem.AddSave(m_name, SaveDataType.World);
    }
}
