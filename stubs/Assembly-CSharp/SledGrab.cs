// Stand-in for Assembly-CSharp (SledGrab): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class SledGrab : global::Bolt.Event
{
    public SledGrab(nint pointer) : base(pointer) { }
    static SledGrab() => global::NativeGameClass.Register<SledGrab>();
    public SledGrab() : base(global::NativeGameClass.New<SledGrab>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetPlayerNetworkIdValue() { return PlayerNetworkId; }
    public global::Bolt.NetworkId PlayerNetworkId { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetSledNetworkIdValue() { return SledNetworkId; }
    public global::Bolt.NetworkId SledNetworkId { get; set; }
}
