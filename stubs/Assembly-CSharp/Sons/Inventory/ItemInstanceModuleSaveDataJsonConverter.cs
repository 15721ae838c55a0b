// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstanceModuleSaveDataJsonConverter): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstanceModuleSaveDataJsonConverter : global::Il2CppSystem.Object
    {
        public ItemInstanceModuleSaveDataJsonConverter(nint pointer) : base(pointer) { }
        public ItemInstanceModuleSaveDataJsonConverter() : base(global::System.IntPtr.Zero) {  }
    }
}
