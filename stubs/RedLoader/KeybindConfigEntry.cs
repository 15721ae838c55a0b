// Stand-in for RedLoader (RedLoader.KeybindConfigEntry): only the members Dortelio calls.
namespace RedLoader;

/// <summary>A keybind setting: the value is the input control path, such as "&lt;Keyboard&gt;/f6".</summary>
public partial class KeybindConfigEntry(string defaultPath) : ConfigEntry<string>(defaultPath)
{
}
