// Stand-in for Assembly-CSharp (PlayerAddItem): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class PlayerAddItem : global::Bolt.Event
{
    public PlayerAddItem(nint pointer) : base(pointer) { }
    static PlayerAddItem() => global::NativeGameClass.Register<PlayerAddItem>();
    public PlayerAddItem() : base(global::NativeGameClass.New<PlayerAddItem>()) { }
    public global::BoltEntity Player { get; set; }
    public int ItemId { get; set; }
    public int Amount { get; set; }
    public global::Bolt.IProtocolToken ItemInstance { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void Send() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetPlayerNetworkIdValue() { return PlayerNetworkId; }
    public global::Bolt.NetworkId PlayerNetworkId { get; set; }
}
