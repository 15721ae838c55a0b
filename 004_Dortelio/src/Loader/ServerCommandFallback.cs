/*
 * Supplies ServerCommands.Instance itself as the server command driver, without a wrapper.
 */
using SonsSdk.Networking;

namespace Dortelio.Loader;

internal static class ServerCommandFallback
{
    internal static ISdkServerCommandDriver Create() => ServerCommands.Instance;
}
