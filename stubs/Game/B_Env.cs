// Stand-in for the game's environment: day cycle and weather (EnvMan, EnvSetup), effect areas, cover, raids and
// smoke: only what the plug-in calls. Light, sky and sound are not simulated. The game's weathers and each biome's
// weather list come from a plain list (GameEnvironments), under the names the plug-in uses. EnvMan follows the game
// clock each frame: the weather of the player's biome is drawn by weight for each period of m_environmentDuration
// (a forced weather wins), and each morning (the first after the start too) OnMorning runs.
//
// A burning area (a lit fire's) sets the characters standing in it on fire, once a second (EffectArea.Update).
//
// Patch targets reached here:
//   EnvMan.OnMorning (MysteryPatches) <- each morning on the game clock (EnvMan.Update)
//   Character.Damage (RitesPatches), SEMan.AddStatusEffect (Patches BlockStatus) <- a character stands in a burning
//     area (EffectArea.Update: a hit of fire, the Burning status)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A weather setting.</summary>
[Serializable]
public class EnvSetup
{
    public string m_name = string.Empty;
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_alwaysDark;
    public float m_windMin;
    public float m_windMax = 1f;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>A weather setting with its weight in a biome's list.</summary>
[Serializable]
public class EnvEntry
{
    public string m_environment = string.Empty;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
    public EnvSetup m_env;
}

/// <summary>Day cycle and weather.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>Length of a day in game seconds.</summary>
    public long m_dayLengthSec = 1200L;

    /// <summary>How long one weather lasts in game seconds.</summary>
    public long m_environmentDuration = 666L;

    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = string.Empty;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    public EnvSetup m_currentEnv;
    public EnvSetup m_nextEnv;
    public BiomeSector m_currentBiome;

    private long m_lastMorningDay;
    private bool m_morningKnown;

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

    /// <summary>Follows the game clock: the weather of the player's sector, and the morning.</summary>
    public virtual void Update()
    {
        if (ZNet.instance == null)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player != null && WorldGenerator.instance != null)
        {
            m_currentBiome = WorldGenerator.instance.GetBiomeSector(player.transform.position, true);
        }
        EnvSetup env = !string.IsNullOrEmpty(m_debugEnv) ? GetEnv(m_debugEnv) : null;
        if (env == null && m_currentBiome != null)
        {
            List<EnvEntry> available = GetAvailableEnvironments(m_currentBiome);
            if (available != null && available.Count > 0)
            {
                long slot = (long)ZNet.instance.GetTimeSeconds() / Math.Max(1L, m_environmentDuration);
                UnityEngine.Random.State saved = UnityEngine.Random.state;
                UnityEngine.Random.InitState((int)slot);
                env = SelectWeightedEnvironment(available);
                UnityEngine.Random.state = saved;
            }
        }
        if (env == null)
        {
            env = m_environments.Find(e => e != null && e.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        }
        m_currentEnv = env;

        long day = GetDay(ZNet.instance.GetTimeSeconds());
        float fraction = GetDayFraction();
        if (!m_morningKnown)
        {
            m_morningKnown = true;
            // The first look: a morning already past today does not come again; today's is still to come.
            m_lastMorningDay = fraction >= MorningFraction ? day : day - 1L;
        }
        if (fraction >= MorningFraction && day != m_lastMorningDay)
        {
            m_lastMorningDay = day;
            OnMorning();
        }
    }

    /// <summary>The time of day the morning comes (the day begins).</summary>
    public const float MorningFraction = 0.25f;

    /// <summary>Runs once when a new day starts.</summary>
    public void OnMorning()
    {
    }

    public long GetDay(double time) => (long)(time / Math.Max(1L, m_dayLengthSec));

    /// <summary>Time of day from 0 (midnight) over 0.5 (noon) to 1.</summary>
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay)
        {
            return m_debugTime;
        }
        if (ZNet.instance == null)
        {
            return 0.5f;
        }
        double length = Math.Max(1L, m_dayLengthSec);
        return (float)(ZNet.instance.GetTimeSeconds() % length / length);
    }

    /// <summary>Day from a quarter to three quarters of the day.</summary>
    public static bool IsDay()
    {
        if (instance == null)
        {
            return true;
        }
        float f = instance.GetDayFraction();
        return f >= 0.25f && f <= 0.75f;
    }

    public static bool IsNight() => !IsDay();

    /// <summary>Direction the sunlight travels (the sun goes round from east over south to west).</summary>
    public Vector3 GetSunDirection()
    {
        float angle = (GetDayFraction() - 0.25f) * Mathf.PI * 2f;
        Vector3 toSun = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), -0.3f).normalized;
        return -toSun;
    }

    public EnvSetup GetEnv(string name)
    {
        return m_environments.Find(e => e != null && e.m_name == name);
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    /// <summary>Wind strength 0..1: the middle of the current weather's wind range.</summary>
    public float GetWindIntensity()
    {
        return m_currentEnv != null ? Mathf.Clamp01((m_currentEnv.m_windMin + m_currentEnv.m_windMax) * 0.5f) : 0f;
    }

    /// <summary>A forced weather (the debug environment), or blank.</summary>
    public string GetEnvironmentOverride()
    {
        return m_debugEnv;
    }

    /// <summary>Forces a weather by name everywhere (the console's `env`); blank gives the weather back to the game.</summary>
    public void SetForceEnvironment(string env)
    {
        m_debugEnv = env ?? string.Empty;
        Update();
    }

    public BiomeEnvSetup GetBiomeEnvSetup(Heightmap.Biome biome)
    {
        return m_biomes.Find(b => b != null && b.m_biome == biome);
    }

    /// <summary>The weathers of a sector's biome, each pointing at its setting.</summary>
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        BiomeEnvSetup setup = sector?.Biome ?? (sector != null ? GetBiomeEnvSetup(sector.m_biome) : null);
        if (setup == null)
        {
            return null;
        }
        foreach (EnvEntry entry in setup.m_environments)
        {
            if (entry != null && entry.m_env == null)
            {
                entry.m_env = GetEnv(entry.m_environment);
            }
        }
        return setup.m_environments;
    }

    /// <summary>Picks one weather by weight (with Unity's random numbers).</summary>
    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        if (environments == null || environments.Count == 0)
        {
            return null;
        }
        float total = 0f;
        foreach (EnvEntry entry in environments)
        {
            total += entry?.m_weight ?? 0f;
        }
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (EnvEntry entry in environments)
        {
            if (entry == null)
            {
                continue;
            }
            roll -= entry.m_weight;
            if (roll <= 0f)
            {
                return entry.m_env;
            }
        }
        return environments[environments.Count - 1]?.m_env;
    }
}

/// <summary>The game's weathers and the weathers of each biome, made into EnvMan at the start of the world.</summary>
public static class GameEnvironments
{
    /// <summary>Each weather: name, wet, freezing, freezing at night, always dark, wind from/to (0..1).</summary>
    public static readonly (string Name, bool Wet, bool Freezing, bool FreezingAtNight, bool Dark, float WindMin, float WindMax)[] List =
    {
        ("Clear", false, false, false, false, 0.1f, 0.5f),
        ("Heath clear", false, false, false, false, 0.2f, 0.6f),
        ("Twilight_Clear", false, false, true, false, 0.1f, 0.5f),
        ("Misty", false, false, false, false, 0f, 0.3f),
        ("DeepForest Mist", false, false, false, false, 0f, 0.3f),
        ("LightRain", true, false, false, false, 0.2f, 0.6f),
        ("Rain", true, false, false, false, 0.3f, 0.7f),
        ("SwampRain", true, false, false, false, 0.2f, 0.6f),
        ("ThunderStorm", true, false, false, false, 0.8f, 1f),
        ("Snow", false, true, false, false, 0.2f, 0.6f),
        ("SnowStorm", false, true, false, false, 0.8f, 1f),
        ("Mistlands_clear", false, false, false, false, 0.1f, 0.5f),
        ("Mistlands_rain", true, false, false, false, 0.2f, 0.6f),
        ("Crypt", false, false, false, true, 0f, 0f),
    };

    /// <summary>Each biome's weathers with their weights (`name:weight`).</summary>
    public static readonly (Heightmap.Biome Biome, string[] Weathers)[] Biomes =
    {
        (Heightmap.Biome.Meadows, new[] { "Clear:5", "LightRain:1", "Rain:1", "Misty:1", "ThunderStorm:0.5" }),
        (Heightmap.Biome.BlackForest, new[] { "Clear:2", "DeepForest Mist:3", "LightRain:1", "Rain:1", "ThunderStorm:0.5" }),
        (Heightmap.Biome.Swamp, new[] { "SwampRain:3", "Misty:1", "ThunderStorm:0.5" }),
        (Heightmap.Biome.Mountain, new[] { "Snow:4", "SnowStorm:1", "Twilight_Clear:1" }),
        (Heightmap.Biome.Plains, new[] { "Heath clear:4", "LightRain:1", "Misty:1", "ThunderStorm:0.5" }),
        (Heightmap.Biome.Ocean, new[] { "Clear:3", "Rain:1", "Misty:1", "ThunderStorm:1" }),
        (Heightmap.Biome.Mistlands, new[] { "Mistlands_clear:3", "Mistlands_rain:1" }),
        (Heightmap.Biome.AshLands, new[] { "Clear:3", "Misty:1" }),
        (Heightmap.Biome.DeepNorth, new[] { "Twilight_Clear:3", "Snow:1", "SnowStorm:1" }),
    };

    /// <summary>Fills EnvMan's weathers (Clear is the default) and biome lists.</summary>
    public static void Fill(EnvMan man)
    {
        foreach (var env in List)
        {
            man.m_environments.Add(new EnvSetup
            {
                m_name = env.Name, m_default = env.Name == "Clear", m_isWet = env.Wet, m_isFreezing = env.Freezing,
                m_isFreezingAtNight = env.FreezingAtNight, m_alwaysDark = env.Dark, m_windMin = env.WindMin, m_windMax = env.WindMax,
            });
        }
        foreach ((Heightmap.Biome biome, string[] weathers) in Biomes)
        {
            var setup = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome };
            foreach (string weather in weathers)
            {
                int colon = weather.LastIndexOf(':');
                setup.m_environments.Add(new EnvEntry
                {
                    m_environment = weather.Substring(0, colon),
                    m_weight = float.Parse(weather.Substring(colon + 1), System.Globalization.CultureInfo.InvariantCulture),
                });
            }
            man.m_biomes.Add(setup);
        }
    }
}

/// <summary>An area with an effect (warmth, fire, player base ...) around an object.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1 << 0,
        Fire = 1 << 1,
        Burning = 1 << 2,
        WarmCozyArea = 1 << 3,
        PlayerBase = 1 << 4
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    /// <summary>Radius of the area (the stand-in has no trigger colliders).</summary>
    public float m_radius = 3f;

    public virtual void Awake()
    {
        s_allAreas.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>The fire damage a burning area deals each second to a character standing in it.</summary>
    public const float BurnDamage = 10f;

    private float m_burnTimer;

    /// <summary>Once a second a burning area sets each character standing in it on fire: a hit of fire damage.</summary>
    public virtual void Update()
    {
        if ((m_type & Type.Burning) == 0 || (m_burnTimer += Time.deltaTime) < 1f)
        {
            return;
        }
        m_burnTimer = 0f;
        foreach (Character character in new List<Character>(Character.GetAllCharacters()))
        {
            if (character && Reaches(character.transform.position, 0f))
            {
                var hit = new HitData { m_point = character.transform.position };
                hit.m_damage.m_fire = BurnDamage;
                character.Damage(hit);
            }
        }
    }

    private bool Reaches(Vector3 point, float radius)
    {
        return isActiveAndEnabled && Vector3.Distance(transform.position, point) <= m_radius + radius;
    }

    /// <summary>An area of the given type that holds the point (grown by radius), or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area != null && (area.m_type & type) != 0 && area.Reaches(p, radius))
            {
                return area;
            }
        }
        return null;
    }

    /// <summary>How many player-base areas reach within range of the point.</summary>
    public static int GetBaseValue(Vector3 p, float radius)
    {
        int count = 0;
        foreach (EffectArea area in s_allAreas)
        {
            if (area != null && (area.m_type & Type.PlayerBase) != 0 && area.Reaches(p, radius))
            {
                count++;
            }
        }
        return count;
    }
}

/// <summary>Roof cover of a point: a ray straight up that meets something solid (built pieces, trees, rocks).</summary>
public static class Cover
{
    private static int s_rayMask;

    public static bool IsUnderRoof(Vector3 startPos)
    {
        if (s_rayMask == 0)
        {
            s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        }
        return Physics.Raycast(startPos, Vector3.up, 100f, s_rayMask);
    }

    /// <summary>The rays start <paramref name="offset"/> above the point; a roof covers it fully.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        underRoof = IsUnderRoof(startPos + Vector3.up * offset);
        coverPercentage = underRoof ? 1f : 0f;
    }
}

/// <summary>A raid or other world event.</summary>
public class RandomEvent
{
    public string m_name = string.Empty;
    public bool m_enabled = true;
    public Vector3 m_pos;
    public float m_time;
}

/// <summary>Runs raids.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private RandomEvent m_activeEvent;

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

    public static bool InEvent() => instance != null && instance.m_activeEvent != null;

    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
}

/// <summary>A puff of smoke (fires and chimneys); all live ones are listed.</summary>
public class Smoke : MonoBehaviour
{
    public static List<Smoke> s_smoke = new List<Smoke>();

    public float m_ttl = 10f;

    public virtual void Awake()
    {
        s_smoke.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_smoke.Remove(this);
    }
}
