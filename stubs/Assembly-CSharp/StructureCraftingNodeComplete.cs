// Stand-in for Assembly-CSharp (StructureCraftingNodeComplete): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class StructureCraftingNodeComplete : global::Bolt.Event
{
    public StructureCraftingNodeComplete(nint pointer) : base(pointer) { }
    static StructureCraftingNodeComplete() => global::NativeGameClass.Register<StructureCraftingNodeComplete>();
    public StructureCraftingNodeComplete() : base(global::NativeGameClass.New<StructureCraftingNodeComplete>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public new int Targets { get; set; }
}
