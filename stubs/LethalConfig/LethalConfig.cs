// Stand-in for LethalConfig (the in-game settings menu): records the mods' descriptions and the settings items it is given.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    /// <summary>
    /// What mods hand to the settings menu, kept in public lists so tests and the Host can read them.
    /// </summary>
    public static class LethalConfigManager
    {
        /// <summary>Each mod's description, by the name of the assembly that set it.</summary>
        public static readonly Dictionary<string, string> ModDescriptions = new Dictionary<string, string>();
        public static readonly List<BaseConfigItem> ConfigItems = new List<BaseConfigItem>();
        /// <summary>Entries the menu is not to list by itself.</summary>
        public static readonly List<ConfigEntryBase> SkippedEntries = new List<ConfigEntryBase>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescription(string description)
        {
            ModDescriptions[Assembly.GetCallingAssembly().GetName().Name] = description;
        }

        public static void AddConfigItem(BaseConfigItem configItem)
        {
            ConfigItems.Add(configItem);
        }

        public static void SkipAutoGenFor(ConfigEntryBase configEntry)
        {
            if (!SkippedEntries.Contains(configEntry)) SkippedEntries.Add(configEntry);
        }
    }
}

namespace LethalConfig.ConfigItems
{
    /// <summary>One control in the menu: the setting it shows and its options.</summary>
    public abstract class BaseConfigItem
    {
        public ConfigEntryBase BaseConfigEntry { get; }
        public BaseOptions Options { get; }
        public bool RequiresRestart => Options.RequiresRestart;

        protected BaseConfigItem(ConfigEntryBase configEntry, BaseOptions options)
        {
            BaseConfigEntry = configEntry;
            Options = options;
        }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, BoolCheckBoxOptions options) : base(configEntry, options) { }
    }

    public class IntSliderConfigItem : BaseConfigItem
    {
        public IntSliderConfigItem(ConfigEntry<int> configEntry, IntSliderOptions options) : base(configEntry, options) { }
    }

    public class IntInputFieldConfigItem : BaseConfigItem
    {
        public IntInputFieldConfigItem(ConfigEntry<int> configEntry, IntInputFieldOptions options) : base(configEntry, options) { }
    }

    public class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> configEntry, FloatSliderOptions options) : base(configEntry, options) { }
    }

    public class FloatInputFieldConfigItem : BaseConfigItem
    {
        public FloatInputFieldConfigItem(ConfigEntry<float> configEntry, FloatInputFieldOptions options) : base(configEntry, options) { }
    }

    public class TextDropDownConfigItem : BaseConfigItem
    {
        public TextDropDownConfigItem(ConfigEntry<string> configEntry, TextDropDownOptions options) : base(configEntry, options) { }
    }

    public class TextInputFieldConfigItem : BaseConfigItem
    {
        public TextInputFieldConfigItem(ConfigEntry<string> configEntry, TextInputFieldOptions options) : base(configEntry, options) { }
    }

    public class EnumDropDownConfigItem<T> : BaseConfigItem where T : System.Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> configEntry, EnumDropDownOptions options) : base(configEntry, options) { }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public abstract class BaseOptions
    {
        /// <summary>The menu marks the setting as taking effect only after a restart.</summary>
        public bool RequiresRestart { get; set; }
    }

    public class BoolCheckBoxOptions : BaseOptions { }

    public class IntSliderOptions : BaseOptions
    {
        public int Min { get; set; }
        public int Max { get; set; }
    }

    public class IntInputFieldOptions : BaseOptions { }

    public class FloatSliderOptions : BaseOptions
    {
        public float Min { get; set; }
        public float Max { get; set; }
    }

    public class FloatInputFieldOptions : BaseOptions { }

    public class TextDropDownOptions : BaseOptions
    {
        public string[] Values { get; }

        public TextDropDownOptions(string[] values)
        {
            Values = values;
        }
    }

    public class TextInputFieldOptions : BaseOptions { }

    public class EnumDropDownOptions : BaseOptions { }
}
