// Stand-in for Assembly-CSharp (Sons.Inventory.ItemPlatingItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemPlatingItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public ItemPlatingItemInstanceModule(nint pointer) : base(pointer) { }
        public ItemPlatingItemInstanceModule() : base(global::System.IntPtr.Zero) { }
        public bool _isPlated;
        public bool IsPlated { get; set; }
    }
}
