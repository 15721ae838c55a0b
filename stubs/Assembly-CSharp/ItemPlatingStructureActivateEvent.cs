// Stand-in for Assembly-CSharp (ItemPlatingStructureActivateEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class ItemPlatingStructureActivateEvent : global::Bolt.Event
{
    public ItemPlatingStructureActivateEvent(nint pointer) : base(pointer) { }
    static ItemPlatingStructureActivateEvent() => global::NativeGameClass.Register<ItemPlatingStructureActivateEvent>();
    public ItemPlatingStructureActivateEvent() : base(global::NativeGameClass.New<ItemPlatingStructureActivateEvent>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public object Target { get; set; }
}
