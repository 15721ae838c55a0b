// Stand-in for Assembly-CSharp (Sons.Player.InventoryProps.PropDefinition): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Player.InventoryProps
{
    public partial class PropDefinition : global::Il2CppSystem.Object
    {
        public PropDefinition(nint pointer) : base(pointer) { }
        public PropDefinition() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Transform _heldLocator;
        public int _itemId;
    }
}
