// Stand-in for SonsSdk (SonsSdk.Networking.ISdkNetworkPrefabFallbackDriver): the members its Dortelio implementers provide.
using UnityEngine;

namespace SonsSdk.Networking;

public partial interface ISdkNetworkPrefabFallbackDriver
{
    void Initialize();

    void Clear();

    void OnUpdateLookup();

    void RegisterPrefab(BoltEntity entity, string serializer);

    void RegisterPrefab(GameObject go, string serializer);

    void UnregisterPrefab(BoltEntity entity);
}
