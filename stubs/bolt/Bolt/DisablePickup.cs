// Stand-in for bolt (Bolt.DisablePickup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class DisablePickup : global::Bolt.Event
    {
        public DisablePickup(nint pointer) : base(pointer) { }
        public DisablePickup() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetEntityNetworkIdValue() { return EntityNetworkId; }
        public global::Bolt.NetworkId EntityNetworkId { get; set; }
        public int Num { get; set; }
    }
}
