/*
 * Immutable record of one keybind, as stored in the registry and published to consumers. Changes
 * produce a new instance through WithEnabled or WithKey rather than mutating. The constructor is
 * private, so every instance comes from Create or a With method.
 */
using System.Text.Json.Serialization;
using UnityEngine;

namespace Dortelio.Loader;

public sealed class KeybindSnapshot
{
    private KeybindSnapshot(
        string id,
        string displayName,
        string category,
        KeyCode key,
        bool enabled,
        string context,
        bool suppressWhenDortelioUiVisible,
        string tooltip)
    {
        Id = id;
        DisplayName = displayName;
        Category = category;
        Key = key;
        // Computed once from the enum name, so KeyCode.F6 gives "F6"; WithKey goes through the
        // constructor, which keeps the name in step with the key.
        KeyName = key.ToString();
        Enabled = enabled;
        // A blank context is stored as "any". Other values are kept verbatim, not trimmed or
        // validated, and are resolved only when a gate is checked.
        Context = string.IsNullOrWhiteSpace(context) ? InputContexts.Any : context;
        SuppressWhenDortelioUiVisible = suppressWhenDortelioUiVisible;
        Tooltip = tooltip;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Category { get; }
    public KeyCode Key { get; }
    public string KeyName { get; }
    public bool Enabled { get; }
    public string Context { get; }
    public bool SuppressWhenDortelioUiVisible { get; }
    public string Tooltip { get; }

    /// <summary>
    /// Alias of SuppressWhenDortelioUiVisible; JsonIgnore stops System.Text.Json from writing the
    /// same value twice.
    /// </summary>
    [Obsolete("Use SuppressWhenDortelioUiVisible.")]
    [JsonIgnore]
    public bool SuppressWhenSolmeRelUiVisible => SuppressWhenDortelioUiVisible;

    internal static KeybindSnapshot Create(
        string id,
        string displayName,
        string category,
        KeyCode key,
        bool enabled,
        string context,
        bool suppressWhenDortelioUiVisible,
        string tooltip)
    {
        // A blank display name falls back to the id, and a blank category falls back to
        // "Dortelio".
        return new KeybindSnapshot(
            id,
            string.IsNullOrWhiteSpace(displayName) ? id : displayName,
            string.IsNullOrWhiteSpace(category) ? "Dortelio" : category,
            key,
            enabled,
            context,
            suppressWhenDortelioUiVisible,
            tooltip);
    }

    /// <summary>
    /// Copies every field except Enabled, so the id, and with it the dictionary entry it replaces,
    /// stays the same.
    /// </summary>
    internal KeybindSnapshot WithEnabled(bool enabled)
    {
        return new KeybindSnapshot(
            Id,
            DisplayName,
            Category,
            Key,
            enabled,
            Context,
            SuppressWhenDortelioUiVisible,
            Tooltip);
    }

    internal KeybindSnapshot WithKey(KeyCode key)
    {
        return new KeybindSnapshot(
            Id,
            DisplayName,
            Category,
            key,
            Enabled,
            Context,
            SuppressWhenDortelioUiVisible,
            Tooltip);
    }
}
