// Stand-in for Assembly-CSharp (ArrowUpgradeItemData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ArrowUpgradeItemData : global::Il2CppSystem.Object
{
    public ArrowUpgradeItemData(nint pointer) : base(pointer) { }
    public ArrowUpgradeItemData() : base(global::System.IntPtr.Zero) { }
}
