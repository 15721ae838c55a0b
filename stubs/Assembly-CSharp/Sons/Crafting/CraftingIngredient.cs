// Stand-in for Assembly-CSharp (Sons.Crafting.CraftingIngredient): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting
{
    public partial class CraftingIngredient : global::Il2CppSystem.Object
    {
        public CraftingIngredient(nint pointer) : base(pointer) { }
        public CraftingIngredient() : base(global::System.IntPtr.Zero) { }
        public int ItemId { get; set; }
        public int Count { get; set; }
        public bool IsReusable { get; set; }
    }
}
