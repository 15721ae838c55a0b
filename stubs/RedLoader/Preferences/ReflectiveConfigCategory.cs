// Stand-in for RedLoader (RedLoader.Preferences.ReflectiveConfigCategory): only the members Dortelio calls.
using Tomlet;
using Tomlet.Models;
using PrefFile = RedLoader.Preferences.IO.File;

namespace RedLoader.Preferences;

/// <summary>A category stored as one object whose fields are the entries, mapped by Tomlet.</summary>
public partial class ReflectiveConfigCategory
{
    private readonly Func<object> _createDefault;

    public ReflectiveConfigCategory(Type systemType, string identifier, string displayName)
    {
        SystemType = systemType;
        Identifier = identifier;
        DisplayName = displayName;
        _createDefault = () => Activator.CreateInstance(systemType)!;
        Value = _createDefault();
    }

    public Type SystemType { get; }

    public string Identifier { get; }

    public string DisplayName { get; }

    public PrefFile? File { get; set; }

    public object Value { get; private set; }

    public TomlValue Save() => TomletMain.ValueFrom(SystemType, Value);

    public void Load(TomlValue table) => Value = TomletMain.To(SystemType, table);

    public void LoadDefaults() => Value = _createDefault();
}
