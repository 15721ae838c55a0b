// Stand-in for bolt (Bolt.BreakableObjectBroken): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class BreakableObjectBroken : global::Bolt.Event
    {
        public BreakableObjectBroken(nint pointer) : base(pointer) { }
        public BreakableObjectBroken() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetEntityNetworkIdValue() { return EntityNetworkId; }
        public global::Bolt.NetworkId EntityNetworkId { get; set; }
    }
}
