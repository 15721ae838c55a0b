// Stand-in for Assembly-CSharp (Bolt.PlayerRequestActorItem, a Bolt event of the game, a native class of the runtime): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class PlayerRequestActorItem : global::Bolt.Event
    {
        public PlayerRequestActorItem(nint pointer) : base(pointer) { }
        static PlayerRequestActorItem() => global::NativeGameClass.Register<PlayerRequestActorItem>();
        public PlayerRequestActorItem() : base(global::NativeGameClass.New<PlayerRequestActorItem>()) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetActorNetworkIdValue() { return ActorNetworkId; }
        public global::Bolt.NetworkId ActorNetworkId { get; set; }
        public int ItemId { get; set; }
        public int Amount { get; set; }
    }
}
