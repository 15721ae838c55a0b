// Stand-in for Assembly-CSharp (Sons.Inventory.ArrowUpgradeItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ArrowUpgradeItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public ArrowUpgradeItemInstanceModule(nint pointer) : base(pointer) { }
        public ArrowUpgradeItemInstanceModule() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetType(global::Sons.Items.Core.ArrowUpgradeItemData.Type arg0) { _upgradeType = arg0; }
        public global::Sons.Items.Core.ArrowUpgradeItemData.Type _upgradeType;
        public global::Sons.Inventory.ArrowUpgradeItemInstanceModule.UpgradeData _data;
    }
}
