// Stand-in for RedLoader (RedLoader.ModBase: messages to a mod): only the members Dortelio calls.
namespace RedLoader;

public abstract partial class ModBase
{
    /// <summary>Calls the mod's method of that name (any visibility); null when it has none. The host's mod execution does the call.</summary>
    public object? SendMessage(string name, params object?[] arguments) =>
        FallbackDrivers.Invoke("RedLoaderModExecution", "SendMessage", this, name, arguments);
}
