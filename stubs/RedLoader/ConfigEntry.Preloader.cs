// Stand-in for RedLoader (RedLoader.ConfigEntry<T>): a setting whose value the code reads.
using Tomlet;
using Tomlet.Models;

namespace RedLoader;

public partial class ConfigEntry<T> : ConfigEntry
{
    private T _value;

    public ConfigEntry(T value)
    {
        _value = value;
        DefaultValue = value;
        SavedValue = value;
    }

    public T DefaultValue { get; set; }

    /// <summary>The value as last loaded or saved.</summary>
    public T SavedValue { get; private set; }

    /// <summary>Raised with the old and the new value when the value changes.</summary>
    public readonly MelonEvent<T, T> OnValueChanged = new();

    public T Value
    {
        get => _value;
        set
        {
            T old = _value;
            _value = value;
            if (!EqualityComparer<T>.Default.Equals(old, value)) OnValueChanged.Invoke(old, value);
        }
    }

    public override bool HasChanged => !EqualityComparer<T>.Default.Equals(_value, SavedValue);

    public override string? GetValueAsString() => _value?.ToString();

    public override string? GetDefaultValueAsString() => DefaultValue?.ToString();

    public override TomlValue Save()
    {
        SavedValue = _value;
        return TomletMain.ValueFrom(typeof(T), _value!);
    }

    public override void Load(TomlValue value)
    {
        Value = TomletMain.To<T>(value);
        SavedValue = _value;
    }

    public override void ResetToDefault() => Value = DefaultValue;
}
