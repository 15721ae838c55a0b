// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstanceBoltDataToken): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstanceBoltDataToken : global::Il2CppSystem.Object
    {
        public ItemInstanceBoltDataToken(nint pointer) : base(pointer) { }
        public ItemInstanceBoltDataToken() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Inventory.ItemInstance ItemInstance { get; set; }
    }
}
