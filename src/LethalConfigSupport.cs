/*
 * Registers the entries of a BepInEx config file with LethalConfig when that plugin is loaded,
 * turning each entry into a matching settings control. TryRegister checks Present and then calls
 * Register inside a try, so a failure only logs a warning. Register sets the mod description once,
 * skips entries it has already handled, and asks Make for a control per entry. It then adds that
 * control and stops LethalConfig from generating its own one for the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace CompanyRnD;

/// <summary>
/// Soft dependency on LethalConfig. This is the only type that names a LethalConfig type, and it
/// is only reached through Present/TryRegister; the bodies that touch LethalConfig are NoInlining
/// so nothing resolves those types when LethalConfig isn't installed. Settings not listed as live
/// are shown as needing a restart.
/// </summary>
internal static class LethalConfigSupport
{
    internal const string Guid = "ainavt.lc.lethalconfig";

    /// <summary>
    /// True when the chainloader has loaded a plugin with this GUID.
    /// </summary>
    internal static bool Present => Chainloader.PluginInfos.ContainsKey(Guid);

    /// <summary>Showing the settings is a courtesy; the mod never breaks without them.</summary>
    internal static void TryRegister(ConfigFile file, string description, global::BepInEx.Logging.ManualLogSource log,
        params string[] live)
    {
        if (!Present) return;
        // The live keys are copied into a HashSet for lookup; any exception from registering is
        // logged and not rethrown.
        try { Register(file, description, [..live]); }
        catch (Exception e) { log?.LogWarning("Couldn't add the settings to LethalConfig: " + e.Message); }
    }

    /// <summary>
    /// Definitions already handled, kept across calls, so a repeated call adds only entries that
    /// are new since the last one.
    /// </summary>
    private static readonly HashSet<ConfigDefinition> shown = [];
    /// <summary>
    /// The description is set on the first call that passes non-empty text; later descriptions are
    /// ignored.
    /// </summary>
    private static bool described;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Register(ConfigFile file, string description, HashSet<string> live)
    {
        if (!described && !string.IsNullOrEmpty(description))
        {
            LethalConfigManager.SetModDescription(description);
            described = true;
        }
        // ToList: walk a snapshot of the entries.
        foreach (var entry in file.Select(kv => kv.Value).ToList())
        {
            if (!shown.Add(entry.Definition)) continue;
            // Example: section "General" with key "Volume" counts as live only if "General/Volume"
            // was passed; otherwise the control asks for a restart.
            var restart = !live.Contains(entry.Definition.Section + "/" + entry.Definition.Key);
            var item = Make(entry, restart);
            if (item == null) continue;
            LethalConfigManager.AddConfigItem(item);
            LethalConfigManager.SkipAutoGenFor(entry);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static BaseConfigItem Make(ConfigEntryBase entry, bool restart)
    {
        // Null when the entry has no description or no declared values, so the range cases below
        // fall through to plain input fields.
        var range = entry.Description?.AcceptableValues;
        switch (entry)
        {
            case ConfigEntry<bool> b:
                return new BoolCheckBoxConfigItem(b, new BoolCheckBoxOptions { RequiresRestart = restart });
            // The switch takes the first case that matches, so each ranged case must stay above
            // its unranged fallback.
            case ConfigEntry<int> i when range is AcceptableValueRange<int> r:
                return new IntSliderConfigItem(i, new IntSliderOptions { RequiresRestart = restart,
                    Min = r.MinValue, Max = r.MaxValue });
            case ConfigEntry<int> i:
                return new IntInputFieldConfigItem(i, new IntInputFieldOptions { RequiresRestart = restart });
            case ConfigEntry<float> f when range is AcceptableValueRange<float> r:
                return new FloatSliderConfigItem(f, new FloatSliderOptions { RequiresRestart = restart,
                    Min = r.MinValue, Max = r.MaxValue });
            case ConfigEntry<float> f:
                return new FloatInputFieldConfigItem(f, new FloatInputFieldOptions { RequiresRestart = restart });
            case ConfigEntry<string> s when range is AcceptableValueList<string> list:
                return new TextDropDownConfigItem(s, new TextDropDownOptions(list.AcceptableValues)
                    { RequiresRestart = restart });
            case ConfigEntry<string> s:
                return new TextInputFieldConfigItem(s, new TextInputFieldOptions { RequiresRestart = restart });
        }
        var type = entry.SettingType;
        if (type.IsEnum)
        {
            // The enum type is known only at runtime, so the generic dropdown type is closed and
            // built by reflection.
            var dropType = typeof(EnumDropDownConfigItem<>).MakeGenericType(type);
            return (BaseConfigItem)Activator.CreateInstance(dropType,
                entry, new EnumDropDownOptions { RequiresRestart = restart });
        }
        // Register skips a null result and does not call SkipAutoGenFor, so LethalConfig's
        // automatic handling still applies to this entry.
        return null;
    }
}
