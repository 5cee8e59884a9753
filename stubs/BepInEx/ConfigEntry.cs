// Stand-in for the plug-in loader's (BepInEx) ConfigEntry: only what the plug-in calls.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>One bound setting of a ConfigFile, independent of its value type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        /// <summary>The value as the file holds it.</summary>
        internal string GetSerializedValue() => ConfigValueText.Write(BoxedValue);

        /// <summary>Sets the value from its text in the file; text that does not parse leaves the value as it is.</summary>
        internal void SetSerializedValue(string value)
        {
            if (ConfigValueText.TryRead(value, SettingType, out var parsed))
                BoxedValue = parsed;
            else
                Console.WriteLine($"[Warning: BepInEx] Config value of {Definition} is not a {SettingType.Name}: \"{value}\", kept {GetSerializedValue()}");
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender)
        {
            // Only the entry's own SettingChanged event is raised here. BepInEx also raises the
            // owning ConfigFile's SettingChanged event, which this stub's ConfigFile does not
            // have.
            RaiseSettingChanged(sender);
            if (ConfigFile != null && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }

        protected abstract void RaiseSettingChanged(object sender);
    }

    /// <summary>A bound setting of type T; SettingChanged is raised when Value changes.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)DefaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        protected override void RaiseSettingChanged(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);

        public override string ToString() => $"{Definition} = {GetSerializedValue()}";
    }

    /// <summary>Text form of setting values in the .cfg file (invariant culture).</summary>
    internal static class ConfigValueText
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                // Strings are written and read back unchanged here. BepInEx escapes and unescapes
                // characters such as line breaks and backslashes in string values.
                case string s: return s;
                case bool b: return b ? "true" : "false";
                case Enum e: return e.ToString();
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = text ?? string.Empty;
            try
            {
                if (type == typeof(string)) { value = text; return true; }
                text = text.Trim();
                if (type == typeof(bool))
                {
                    if (!bool.TryParse(text, out var b)) return false;
                    value = b;
                    return true;
                }
                if (type.IsEnum)
                {
                    if (!Enum.TryParse(type, text, true, out var e)) return false;
                    value = e;
                    return true;
                }
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}
