// Stand-in for Assembly-CSharp (Bolt.DisablePickup, a Bolt event of the game, a native class of the runtime): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class DisablePickup : global::Bolt.Event
    {
        public DisablePickup(nint pointer) : base(pointer) { }
        static DisablePickup() => global::NativeGameClass.Register<DisablePickup>();
        public DisablePickup() : base(global::NativeGameClass.New<DisablePickup>()) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetEntityNetworkIdValue() { return EntityNetworkId; }
        public global::Bolt.NetworkId EntityNetworkId { get; set; }
        public int Num { get; set; }
    }
}
