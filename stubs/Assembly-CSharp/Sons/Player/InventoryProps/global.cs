// Stand-in for Assembly-CSharp (Sons.Player.InventoryProps.global): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Player.InventoryProps
{
    public partial class global : global::Il2CppSystem.Object
    {
        public global(nint pointer) : base(pointer) { }
        public global() : base(global::System.IntPtr.Zero) { }
    }
}
