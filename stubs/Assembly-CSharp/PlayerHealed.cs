// Stand-in for Assembly-CSharp (PlayerHealed): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class PlayerHealed : global::Bolt.Event
{
    public PlayerHealed(nint pointer) : base(pointer) { }
    static PlayerHealed() => global::NativeGameClass.Register<PlayerHealed>();
    public PlayerHealed() : base(global::NativeGameClass.New<PlayerHealed>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetHealTargetNetworkIdValue() { return HealTargetNetworkId; }
    public global::Bolt.NetworkId HealTargetNetworkId { get; set; }
    public int HealingItemId { get; set; }
    public global::BoltEntity HealTarget { get; set; }
}
