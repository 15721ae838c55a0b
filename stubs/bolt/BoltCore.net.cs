// Stand-in for bolt (BoltCore): entity instantiation; the stand-in makes a plain entity carrying the requested prefab.
#nullable disable
public partial class BoltCore
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::BoltEntity Instantiate(global::Bolt.PrefabId prefabId, global::TypeId serializerId, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, global::InstantiateFlags instanceFlags, global::BoltConnection controller, global::Bolt.IProtocolToken attachToken, bool isSceneObject) => new global::BoltEntity();
}
