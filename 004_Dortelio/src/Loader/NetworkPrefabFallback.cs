/*
 * Forwards the SDK network prefab driver to NetworkPrefabs for setup, clearing, lookup updates and
 * prefab registration. OnUpdateLookup goes to a static member rather than the instance.
 */
using RedLoader;
using RedLoader.Unity.IL2CPP;
using SonsSdk;
using SonsSdk.Networking;
using UnityEngine;
using UnityEngine.Assertions;

namespace Dortelio.Loader;

internal sealed class NetworkPrefabFallback : ISdkNetworkPrefabFallbackDriver
{
    private static readonly NetworkPrefabFallback Driver = new();

    internal static ISdkNetworkPrefabFallbackDriver Create() => Driver;

    public void Initialize() => NetworkPrefabs.Instance.Initialize();

    public void Clear() => NetworkPrefabs.Instance.Clear();

    public void OnUpdateLookup() => NetworkPrefabs.OnUpdateLookup();

    /// <summary>
    /// Prefabs can be registered from a BoltEntity or a GameObject, each paired with a serializer
    /// name. Only entities can be unregistered here.
    /// </summary>
    public void RegisterPrefab(BoltEntity entity, string serializer)
        => NetworkPrefabs.Instance.RegisterPrefab(entity, serializer);

    public void RegisterPrefab(GameObject go, string serializer)
        => NetworkPrefabs.Instance.RegisterPrefab(go, serializer);

    public void UnregisterPrefab(BoltEntity entity)
        => NetworkPrefabs.Instance.UnregisterPrefab(entity);
}
