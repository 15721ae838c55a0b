// Stand-in for BepInEx.Core (BepInEx.Configuration.ConfigEntryBase): only the members Dortelio calls.
using System.ComponentModel;
using System.Globalization;

namespace BepInEx.Configuration;

public abstract partial class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object? defaultValue,
        string description)
    {
        ConfigFile = configFile;
        Section = section;
        Key = key;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }

    public string Section { get; }

    public string Key { get; }

    public Type SettingType { get; }

    public object? DefaultValue { get; }

    public string Description { get; }

    public abstract object? BoxedValue { get; set; }

    internal abstract void SetBoxedWithoutSave(object? value);

    internal static string ToText(object? value) => value switch
    {
        null => "",
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    internal static bool TryConvert(string text, Type type, out object? value)
    {
        try
        {
            if (type == typeof(string))
                value = text;
            else if (type.IsEnum)
                value = Enum.Parse(type, text, true);
            else if (type == typeof(bool))
                value = bool.Parse(text);
            else if (typeof(IConvertible).IsAssignableFrom(type))
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            else
                value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException
                                              or NotSupportedException or InvalidCastException)
        {
            value = null;
            return false;
        }
    }
}
