// Stand-in for Assembly-CSharp (DestroyPickUp): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class DestroyPickUp : global::Bolt.Event
{
    public DestroyPickUp(nint pointer) : base(pointer) { }
    static DestroyPickUp() => global::NativeGameClass.Register<DestroyPickUp>();
    public DestroyPickUp() : base(global::NativeGameClass.New<DestroyPickUp>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetPickUpEntityNetworkIdValue() { return PickUpEntityNetworkId; }
    public global::Bolt.NetworkId PickUpEntityNetworkId { get; set; }
}
