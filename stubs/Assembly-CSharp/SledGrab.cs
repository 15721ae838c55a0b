// Stand-in for Assembly-CSharp (SledGrab): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SledGrab : global::Bolt.Event
{
    public SledGrab(nint pointer) : base(pointer) { }
    public SledGrab() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetPlayerNetworkIdValue() { return PlayerNetworkId; }
    public global::Bolt.NetworkId PlayerNetworkId { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetSledNetworkIdValue() { return SledNetworkId; }
    public global::Bolt.NetworkId SledNetworkId { get; set; }
}
