// Stand-in for Assembly-CSharp (Sons.Inventory.StructureElementItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class StructureElementItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public StructureElementItemInstanceModule(nint pointer) : base(pointer) { }
        public StructureElementItemInstanceModule() : base(global::System.IntPtr.Zero) { }
    }
}
