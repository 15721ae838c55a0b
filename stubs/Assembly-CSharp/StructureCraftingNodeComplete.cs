// Stand-in for Assembly-CSharp (StructureCraftingNodeComplete): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StructureCraftingNodeComplete : global::Bolt.Event
{
    public StructureCraftingNodeComplete(nint pointer) : base(pointer) { }
    public StructureCraftingNodeComplete() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public new int Targets { get; set; }
}
