// Stand-in for the plug-in loader's (BepInEx) config key types: only what the plug-in calls.
using System;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("empty section", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("empty key", nameof(key));
            if (section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0) throw new ArgumentException("bad section: " + section, nameof(section));
            if (key.IndexOfAny(new[] { '=', '[', ']', '\n', '\r' }) >= 0) throw new ArgumentException("bad key: " + key, nameof(key));
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Description of a setting, the values it accepts, and free tags for other tools.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text here. The ConfigDescription constructor in
            // BepInEx throws ArgumentNullException for a null description instead.
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        internal static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    /// <summary>Values a setting accepts; a value outside is brought back in by Clamp.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>An inclusive range; values below MinValue become MinValue, above MaxValue become MaxValue.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            // A value that is not a T gives MinValue here. BepInEx compares the value with
            // CompareTo, which throws for a value of another type, as Int32 does for a string.
            if (value is not T typed) return MinValue;
            if (typed.CompareTo(MinValue) < 0) return MinValue;
            if (typed.CompareTo(MaxValue) > 0) return MaxValue;
            return typed;
        }

        public override bool IsValid(object value) =>
            value is T typed && typed.CompareTo(MinValue) >= 0 && typed.CompareTo(MaxValue) <= 0;

        public override string ToDescriptionString() =>
            "# Acceptable values: " + ConfigValueText.Write(MinValue) + " to " + ConfigValueText.Write(MaxValue);
    }
}
