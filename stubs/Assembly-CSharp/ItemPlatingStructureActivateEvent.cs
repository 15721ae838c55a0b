// Stand-in for Assembly-CSharp (ItemPlatingStructureActivateEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ItemPlatingStructureActivateEvent : global::Bolt.Event
{
    public ItemPlatingStructureActivateEvent(nint pointer) : base(pointer) { }
    public ItemPlatingStructureActivateEvent() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public object Target { get; set; }
}
