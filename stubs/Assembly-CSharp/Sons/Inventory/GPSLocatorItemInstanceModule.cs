// Stand-in for Assembly-CSharp (Sons.Inventory.GPSLocatorItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class GPSLocatorItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public GPSLocatorItemInstanceModule(nint pointer) : base(pointer) { }
        public GPSLocatorItemInstanceModule() : base(global::System.IntPtr.Zero) { }
    }
}
