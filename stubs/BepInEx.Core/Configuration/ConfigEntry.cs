// Stand-in for BepInEx.Core (BepInEx.Configuration.ConfigEntry<T>): only the members Dortelio calls.
namespace BepInEx.Configuration;

public sealed partial class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
        : base(configFile, section, key, typeof(T), defaultValue, description)
    {
        _value = defaultValue;
    }

    public T Value
    {
        get => _value;
        set
        {
            // Unlike BepInEx, this setter never clamps the value and never raises SettingChanged.
            if (EqualityComparer<T>.Default.Equals(_value, value))
                return;
            _value = value;
            ConfigFile.OnValueSet();
        }
    }

    public override object? BoxedValue
    {
        get => Value;
        set => Value = (T)value!;
    }

    internal void SetWithoutSave(T value) => _value = value;

    internal override void SetBoxedWithoutSave(object? value) => _value = (T)value!;
}
