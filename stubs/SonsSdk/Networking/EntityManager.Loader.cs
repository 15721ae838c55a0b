// Stand-in for SonsSdk (SonsSdk.Networking.EntityManager: the calls into its prefab driver): only the members Dortelio calls.
using UnityEngine;

namespace SonsSdk.Networking;

public static partial class EntityManager
{
    private static ISdkNetworkPrefabDriver Driver =>
        SdkEvents.LifecycleDriver?.NetworkPrefabs ?? throw new InvalidOperationException("No network prefab driver is installed.");

    public static void Init() => Driver.Initialize();

    /// <summary>Registers the object as a Bolt prefab, with the named state serializer.</summary>
    public static void RegisterPrefab(GameObject gameObject, string serializer = "") => Driver.RegisterPrefab(gameObject, serializer);
}
