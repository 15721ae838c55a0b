// Stand-in for RedLoader (RedLoader.ConfigEntry<T>: a setting is a ConfigEntry): only the members Dortelio calls.
namespace RedLoader;

public partial class ConfigEntry<T> : ConfigEntry
{
}
