// Stand-in for SonsSdk (SonsSdk.Networking.ISdkNetworkPrefabDriver): the members its Dortelio implementers provide.
using UnityEngine;

namespace SonsSdk.Networking;

public partial interface ISdkNetworkPrefabDriver
{
    void Initialize();

    void Clear();

    void RegisterPrefab(BoltEntity entity, string serializer);

    void RegisterPrefab(GameObject gameObject, string serializer);

    void UnregisterPrefab(BoltEntity entity);
}
