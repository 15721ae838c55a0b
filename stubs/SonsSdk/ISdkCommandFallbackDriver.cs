// Stand-in for SonsSdk (SonsSdk.ISdkCommandFallbackDriver): the members its Dortelio implementers provide.

namespace SonsSdk;

public partial interface ISdkCommandFallbackDriver
{
    void RegisterCommands(Type targetType, object? instance);

    void RegisterCommand(string command, Func<string, bool> callback);
}
