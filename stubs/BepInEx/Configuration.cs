// Stand-in for BepInEx: setting definitions, descriptions, acceptable values and entries of a .cfg file.
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Where a setting lives in the file: its [Section] and its key.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0)
                throw new ArgumentException("Not a usable section name: " + section, nameof(section));
            if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0 || key.Trim() != key)
                throw new ArgumentException("Not a usable key: " + key, nameof(key));
            Section = section.Trim();
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// The text written above a setting, and optionally the values it accepts.
    /// </summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>
    /// Limits what a setting may hold. Values set from code or read from the file are clamped.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        /// <summary>The nearest acceptable value to the one given.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The "# Acceptable ..." line written into the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Any value from MinValue to MaxValue, both included.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("The minimum is above the maximum", nameof(minValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
    }

    /// <summary>
    /// One of a fixed list of values; anything else becomes the first of them.
    /// </summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigText.Write(v, typeof(T))));
    }

    /// <summary>
    /// Carries the setting that changed.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    /// <summary>
    /// One bound setting, whatever its type.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        /// <summary>The value as the file stores it.</summary>
        internal string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);

        /// <summary>
        /// Sets the value from the file's text. Text that can't be read leaves the value as it is.
        /// </summary>
        internal bool SetSerializedValue(string text)
        {
            if (!ConfigText.TryRead(text, SettingType, out object value)) return false;
            BoxedValue = value;
            return true;
        }

        internal object ClampValue(object value)
            => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        /// <summary>Raises the entry's own event, then the file's.</summary>
        protected void OnSettingChanged()
        {
            RaiseEntryChanged();
            ConfigFile.OnSettingChanged(this);
        }

        protected abstract void RaiseEntryChanged();
    }

    /// <summary>
    /// A bound setting of type T. Setting Value clamps it to the acceptable values and, when it
    /// changes, raises SettingChanged here and on the file (which saves if SaveOnConfigSet).
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(v, typedValue)) return;
                typedValue = v;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        protected override void RaiseEntryChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// How values are written in the file: invariant culture, booleans as true/false, enums by
    /// member name, strings with backslash escapes for backslashes and line breaks.
    /// </summary>
    internal static class ConfigText
    {
        public static bool Supports(Type t)
            => t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(float) || t.IsEnum;

        public static string Write(object value, Type t)
        {
            if (t == typeof(string))
                return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (t.IsEnum) return value.ToString();
            throw new ArgumentException("Settings of type " + t.Name + " can't be stored");
        }

        public static bool TryRead(string text, Type t, out object value)
        {
            value = null;
            text = text?.Trim() ?? "";
            if (t == typeof(string))
            {
                value = Unescape(text);
                return true;
            }
            if (t == typeof(bool) && bool.TryParse(text, out bool b)) { value = b; return true; }
            if (t == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) { value = i; return true; }
            if (t == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) { value = f; return true; }
            if (t.IsEnum && text.Length > 0 && !char.IsDigit(text[0]) && text[0] != '-'
                && Enum.TryParse(t, text, true, out object e))
            {
                value = e;
                return true;
            }
            return false;
        }

        private static string Unescape(string text)
        {
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
