// Stand-in for Assembly-CSharp (TheForest.Buildings.Interfaces.ArrowUpgradeItemData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Buildings.Interfaces
{
    public partial class ArrowUpgradeItemData : global::Il2CppSystem.Object
    {
        public ArrowUpgradeItemData(nint pointer) : base(pointer) { }
        public ArrowUpgradeItemData() : base(global::System.IntPtr.Zero) { }
        public partial class Type : global::Il2CppSystem.Object
        {
            public Type(nint pointer) : base(pointer) { }
            public Type() : base(global::System.IntPtr.Zero) { }
        }
    }
}
