// Stand-in for Assembly-CSharp (StructureCraftingNodeAddIngredient): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class StructureCraftingNodeAddIngredient : global::Bolt.Event
{
    public StructureCraftingNodeAddIngredient(nint pointer) : base(pointer) { }
    static StructureCraftingNodeAddIngredient() => global::NativeGameClass.Register<StructureCraftingNodeAddIngredient>();
    public StructureCraftingNodeAddIngredient() : base(global::NativeGameClass.New<StructureCraftingNodeAddIngredient>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public int IngredientId { get; set; }
    public int Amount { get; set; }
    public new int Targets { get; set; }
}
