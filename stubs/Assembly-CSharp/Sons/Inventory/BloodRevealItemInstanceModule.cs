// Stand-in for Assembly-CSharp (Sons.Inventory.BloodRevealItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class BloodRevealItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public BloodRevealItemInstanceModule(nint pointer) : base(pointer) { }
        public BloodRevealItemInstanceModule() : base(global::System.IntPtr.Zero) { }
    }
}
