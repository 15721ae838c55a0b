// Stand-in for bolt (Bolt.PlayerRequestActorItem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class PlayerRequestActorItem : global::Bolt.Event
    {
        public PlayerRequestActorItem(nint pointer) : base(pointer) { }
        public PlayerRequestActorItem() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetActorNetworkIdValue() { return ActorNetworkId; }
        public global::Bolt.NetworkId ActorNetworkId { get; set; }
        public int ItemId { get; set; }
        public int Amount { get; set; }
    }
}
