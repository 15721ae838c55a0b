// Stand-in for Assembly-CSharp (Bolt.Resin3dPrinterSetRecipeIdEvent, a Bolt event of the game, a native class of the runtime): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Resin3dPrinterSetRecipeIdEvent : global::Bolt.Event
    {
        public Resin3dPrinterSetRecipeIdEvent(nint pointer) : base(pointer) { }
        static Resin3dPrinterSetRecipeIdEvent() => global::NativeGameClass.Register<Resin3dPrinterSetRecipeIdEvent>();
        public Resin3dPrinterSetRecipeIdEvent() : base(global::NativeGameClass.New<Resin3dPrinterSetRecipeIdEvent>()) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
        public global::Bolt.NetworkId TargetNetworkId { get; set; }
    }
}
