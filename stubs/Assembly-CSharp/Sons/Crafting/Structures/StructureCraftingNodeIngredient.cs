// Stand-in for Assembly-CSharp (Sons.Crafting.Structures.StructureCraftingNodeIngredient): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class StructureCraftingNodeIngredient : global::UnityEngine.MonoBehaviour
    {
        public StructureCraftingNodeIngredient(nint pointer) : base(pointer) { }
        public StructureCraftingNodeIngredient() : base(global::System.IntPtr.Zero) { }
        public int ItemId { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnValidate() {  }
    }
}
