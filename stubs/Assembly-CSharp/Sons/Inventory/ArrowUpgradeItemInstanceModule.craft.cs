// Stand-in for Assembly-CSharp (Sons.Inventory.ArrowUpgradeItemInstanceModule): the upgrade definition a module resolves to; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ArrowUpgradeItemInstanceModule
    {
        public partial class UpgradeData : global::Il2CppSystem.Object
        {
            public UpgradeData(nint pointer) : base(pointer) { }
            public UpgradeData() : base(global::System.IntPtr.Zero) { }
            public global::Sons.Items.Core.ArrowUpgradeItemData.Type Type { get; set; }
        }
    }
}
