// Stand-in for SonsSdk (SonsSdk.Networking.Packets): only the members Dortelio calls.
namespace SonsSdk.Networking;

/// <summary>The SDK's packet hub: its table of registered network events, keyed by event id hash.</summary>
public static partial class Packets
{
    public static readonly Dictionary<int, NetRegistration> RegisteredEvents = new();
}
