// Stand-in for SonsSdk (SonsSdk.Networking.EntityManager): only the members Dortelio calls.
namespace SonsSdk.Networking;

/// <summary>The Bolt entities mods registered as network prefabs.</summary>
public static partial class EntityManager
{
    public static readonly List<BoltEntity> RegisteredEntities = new();
}
