// Stand-in for Assembly-CSharp (CraftingResultLayoutItem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CraftingResultLayoutItem : global::LayoutItem
{
    public CraftingResultLayoutItem(nint pointer) : base(pointer) { }
    public CraftingResultLayoutItem() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StashToInventory() {  }
}
