// Stand-in for RedLoader (RedLoader.ConfigEntry, the untyped view of a setting): only the members Dortelio calls.
namespace RedLoader;

public partial class ConfigEntry
{
}
