// Stand-in for Assembly-CSharp (Bolt.BreakableObjectBroken, a Bolt event of the game, a native class of the runtime): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class BreakableObjectBroken : global::Bolt.Event
    {
        public BreakableObjectBroken(nint pointer) : base(pointer) { }
        static BreakableObjectBroken() => global::NativeGameClass.Register<BreakableObjectBroken>();
        public BreakableObjectBroken() : base(global::NativeGameClass.New<BreakableObjectBroken>()) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetEntityNetworkIdValue() { return EntityNetworkId; }
        public global::Bolt.NetworkId EntityNetworkId { get; set; }
    }
}
