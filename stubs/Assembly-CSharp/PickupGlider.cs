// Stand-in for Assembly-CSharp (PickupGlider): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class PickupGlider : global::Bolt.Event
{
    public PickupGlider(nint pointer) : base(pointer) { }
    static PickupGlider() => global::NativeGameClass.Register<PickupGlider>();
    public PickupGlider() : base(global::NativeGameClass.New<PickupGlider>()) { }
    public bool dropGlider;
    public global::Bolt.PrefabId gliderId;
    public global::UnityEngine.Vector3 dropPos;
    public global::UnityEngine.Quaternion dropRot;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GettargetEntityNetworkIdValue() { return targetEntityNetworkId; }
    public global::Bolt.NetworkId targetEntityNetworkId { get; set; }
    public global::UnityEngine.Vector3 targetVelocity;
    public global::BoltEntity targetEntity;
}
