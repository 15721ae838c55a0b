// Stand-in for bolt (BoltEntity): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltEntity : global::UnityEngine.MonoBehaviour
{
    public BoltEntity(nint pointer) : base(pointer) { }
    public BoltEntity() : base() { }
    public global::Bolt.NetworkId networkId;
    public bool isAttached;
    public global::Bolt.Entity _entity;
    public bool isOwner;
    public global::Bolt.PrefabId prefabId;
    /// <summary>
    /// GetState always gives default in this stub; Bolt returns the entity's state as that type.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public TM0 GetState<TM0>() {  return default!; }
    public global::BoltConnection source;
    public bool isFrozen;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Freeze(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryFindState<TM0>(out TM0 arg0) { arg0 = default!; return default!; }
    public global::BoltConnection controller;
    public string _serializerGuid;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetComponentsInChildren(bool arg0, global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Rigidbody> arg1) {  }
    public bool _detachOnDisable;
    public global::Bolt.UniqueId serializerGuid;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool StateIs<TM0>() {  return default!; }
    public global::Bolt.UniqueId sceneGuid;
    public int _prefabId;
    public bool hasControl;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public TM0 GetComponentsInChildren<TM0>(bool arg0, TM0 arg1) {  return default!; }
    public global::Il2CppSystem.Object Serializer { get; set; }
    public bool _allowInstantiateOnClient;
    public int Length { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void entity() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDisable() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDestroy() {  }
}
