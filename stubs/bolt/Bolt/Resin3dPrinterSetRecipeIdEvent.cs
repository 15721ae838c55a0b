// Stand-in for bolt (Bolt.Resin3dPrinterSetRecipeIdEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Resin3dPrinterSetRecipeIdEvent : global::Bolt.Event
    {
        public Resin3dPrinterSetRecipeIdEvent(nint pointer) : base(pointer) { }
        public Resin3dPrinterSetRecipeIdEvent() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
        public global::Bolt.NetworkId TargetNetworkId { get; set; }
    }
}
