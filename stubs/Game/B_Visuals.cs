// Stand-in for the game's small visual and world-edit parts (HoverText, LightLod, ParticleIntensityScaler,
// Odin, TerrainOp): only what the plug-in calls. Nothing is rendered; the parts keep their settings.
using System;
using UnityEngine;

/// <summary>A plain hover text on an object.</summary>
public partial class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = string.Empty;

    public string GetHoverText() => Localization.instance.Localize(m_text);

    public string GetHoverName() => Localization.instance.Localize(m_text);
}

/// <summary>Switches a light off beyond a distance.</summary>
public partial class LightLod : MonoBehaviour
{
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
}

/// <summary>Makes an item's particles stronger with its quality.</summary>
public partial class ParticleIntensityScaler : MonoBehaviour
{
    public int maxQuality = 4;
    public float itemDropLevelMultiplier = 0.1f;
}

/// <summary>The old wanderer who appears and vanishes in a puff.</summary>
public partial class Odin : MonoBehaviour
{
    public EffectList m_despawn = new EffectList();
    public float m_ttl = 300f;
}

/// <summary>A terrain edit placed by a tool (level, raise, smooth, paint).</summary>
public partial class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public bool m_smooth;
        public bool m_paintCleared = true;
    }

    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;
    public int m_maxSpawned = 1;
}
