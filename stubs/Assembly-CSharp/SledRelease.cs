// Stand-in for Assembly-CSharp (SledRelease): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class SledRelease : global::Bolt.Event
{
    public SledRelease(nint pointer) : base(pointer) { }
    static SledRelease() => global::NativeGameClass.Register<SledRelease>();
    public SledRelease() : base(global::NativeGameClass.New<SledRelease>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetPlayerNetworkIdValue() { return PlayerNetworkId; }
    public global::Bolt.NetworkId PlayerNetworkId { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetSledNetworkIdValue() { return SledNetworkId; }
    public global::Bolt.NetworkId SledNetworkId { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
}
