// Stand-in for Assembly-CSharp (CraftingResultLayoutItemGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CraftingResultLayoutItemGroup : global::LayoutItemGroup<global::CraftingResultLayoutItem>
{
    public CraftingResultLayoutItemGroup(nint pointer) : base(pointer) { }
    public CraftingResultLayoutItemGroup() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryAddItem(global::Sons.Inventory.ItemInstance arg0, int arg1, int arg2) {  return default!; }
}
