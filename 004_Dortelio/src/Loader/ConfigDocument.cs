using System;
using System.Collections.Generic;

namespace Dortelio.Loader;

/// <summary>
/// One key = value line of a mod config, with its section and the comments above it.
/// </summary>
public sealed class ConfigSettingSnapshot
{
    private ConfigSettingSnapshot(int lineIndex, string section, string key, string value, string? tooltip)
    {
        LineIndex = lineIndex;
        Section = section;
        Key = key;
        Value = value;
        Tooltip = tooltip;
    }

    public int LineIndex { get; }
    public string Section { get; }
    public string Key { get; }
    public string Value { get; }
    public string? Tooltip { get; }

    public static ConfigSettingSnapshot Create(int lineIndex, string section, string key, string value, string? tooltip) =>
        new ConfigSettingSnapshot(lineIndex, section ?? "", key ?? "", value ?? "", tooltip);
}

/// <summary>
/// A new value for the line at LineIndex.
/// </summary>
public sealed class ConfigSettingEdit
{
    public ConfigSettingEdit(int lineIndex, string value)
    {
        LineIndex = lineIndex;
        Value = value;
    }

    public int LineIndex { get; }
    public string Value { get; }
}

/// <summary>
/// A mod's config file as opened for the in-game editor, or the reason it could not be.
/// </summary>
public sealed class ConfigDocument
{
    private ConfigDocument(string? displayName, string? configPath, string? format, string? source, bool hasConfig,
        bool liveSettingsAvailable, string? text, string? status, bool canSave, IReadOnlyList<ConfigSettingSnapshot> settings)
    {
        DisplayName = displayName;
        ConfigPath = configPath;
        Format = format;
        Source = source;
        HasConfig = hasConfig;
        LiveSettingsAvailable = liveSettingsAvailable;
        Text = text;
        OriginalText = text;
        Status = status;
        CanSave = canSave;
        Settings = settings;
    }

    public string? DisplayName { get; }
    public string? ConfigPath { get; }
    public string? Format { get; }
    public string? Source { get; }
    public bool HasConfig { get; }
    public bool LiveSettingsAvailable { get; }
    public string? Text { get; }
    public string? OriginalText { get; }
    /// <summary>Null for a loaded document; the menu then shows its own status.</summary>
    public string? Status { get; }
    public bool CanSave { get; }
    public IReadOnlyList<ConfigSettingSnapshot> Settings { get; }

    public static ConfigDocument CreateStatus(string status, string? displayName, string? configPath, string? format,
        bool hasConfig, bool liveSettingsAvailable = false) =>
        new ConfigDocument(displayName, configPath, format, null, hasConfig, liveSettingsAvailable, null, status, false,
            Array.Empty<ConfigSettingSnapshot>());

    public static ConfigDocument CreateLoaded(string? displayName, string configPath, string? format, string? source,
        bool liveSettingsAvailable, string text, string? liveNote, IReadOnlyList<ConfigSettingSnapshot> settings) =>
        new ConfigDocument(displayName, configPath, format, source, true, liveSettingsAvailable, text, liveNote, true,
            settings ?? Array.Empty<ConfigSettingSnapshot>());
}
