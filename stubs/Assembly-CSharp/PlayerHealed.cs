// Stand-in for Assembly-CSharp (PlayerHealed): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerHealed : global::Bolt.Event
{
    public PlayerHealed(nint pointer) : base(pointer) { }
    public PlayerHealed() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetHealTargetNetworkIdValue() { return HealTargetNetworkId; }
    public global::Bolt.NetworkId HealTargetNetworkId { get; set; }
    public int HealingItemId { get; set; }
    public global::BoltEntity HealTarget { get; set; }
}
