// Stand-in for SonsSdk (SonsSdk.Networking.NetEvent): only the members Dortelio calls.
namespace SonsSdk.Networking;

/// <summary>A mod's network event, named by its id.</summary>
public abstract partial class NetEvent
{
    public abstract string Id { get; }
}
