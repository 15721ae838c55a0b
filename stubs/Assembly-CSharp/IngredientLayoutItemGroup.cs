// Stand-in for Assembly-CSharp (IngredientLayoutItemGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IngredientLayoutItemGroup : global::LayoutItemGroup<global::IngredientLayoutItem>
{
    public IngredientLayoutItemGroup(nint pointer) : base(pointer) { }
    public IngredientLayoutItemGroup() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnRemoveItemFromMat(object arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Items.Core.ItemData GetItemData() { return _itemData; }
}
