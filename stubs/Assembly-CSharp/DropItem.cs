// Stand-in for Assembly-CSharp (DropItem): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class DropItem : global::Bolt.Event
{
    public DropItem(nint pointer) : base(pointer) { }
    static DropItem() => global::NativeGameClass.Register<DropItem>();
    public DropItem() : base(global::NativeGameClass.New<DropItem>()) { }
    public int ItemCount { get; set; }
    public global::Bolt.PrefabId PrefabId { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetPreSpawnedNetworkIdValue() { return PreSpawnedNetworkId; }
    public global::Bolt.NetworkId PreSpawnedNetworkId { get; set; }
    public bool AvoidImpacts { get; set; }
    public bool ShouldDespawn { get; set; }
    public bool IsKinematic { get; set; }
    public global::Il2CppSystem.Object ItemInstance { get; set; }
    public global::UnityEngine.Vector3 Velocity { get; set; }
    public global::UnityEngine.Vector3 Torque { get; set; }
    public global::BoltEntity PreSpawned { get; set; }
}
