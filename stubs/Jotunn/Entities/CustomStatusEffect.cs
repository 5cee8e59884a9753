// Stand-in for the modding library's (Jotunn) CustomStatusEffect and CustomItemConversion: only what the plug-in calls.
using Jotunn.Configs;

namespace Jotunn.Entities
{
    /// <summary>A status effect for the game's ObjectDB.</summary>
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public override string ToString() => StatusEffect ? StatusEffect.name : "(CustomStatusEffect)";
    }

    /// <summary>A conversion for a station's m_conversion list (cooking station, fermenter or smelter, by config type).</summary>
    public class CustomItemConversion
    {
        internal ConversionConfig Config { get; }

        public CustomItemConversion(ConversionConfig config)
        {
            Config = config;
        }

        public override string ToString() => $"{Config?.FromItem} -> {Config?.ToItem} ({Config?.Station})";
    }
}
