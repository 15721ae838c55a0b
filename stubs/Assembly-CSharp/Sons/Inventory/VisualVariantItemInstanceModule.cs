// Stand-in for Assembly-CSharp (Sons.Inventory.VisualVariantItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class VisualVariantItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public VisualVariantItemInstanceModule(nint pointer) : base(pointer) { }
        public VisualVariantItemInstanceModule() : base(global::System.IntPtr.Zero) { }
        public int _variantNum;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetVariantNum() {  return default!; }
    }
}
