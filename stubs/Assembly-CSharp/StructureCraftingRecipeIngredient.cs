// Stand-in for Assembly-CSharp (StructureCraftingRecipeIngredient): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StructureCraftingRecipeIngredient : global::Il2CppSystem.Object
{
    public StructureCraftingRecipeIngredient(nint pointer) : base(pointer) { }
    public StructureCraftingRecipeIngredient() : base(global::System.IntPtr.Zero) { }
    public int ItemId { get; set; }
    public int Count { get; set; }
    public int _DisabledCount_k__BackingField;
    public int DisabledCount { get; set; }
}
