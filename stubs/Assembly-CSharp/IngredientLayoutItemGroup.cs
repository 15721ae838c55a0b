// Stand-in for Assembly-CSharp (IngredientLayoutItemGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IngredientLayoutItemGroup : global::UnityEngine.MonoBehaviour
{
    public IngredientLayoutItemGroup(nint pointer) : base(pointer) { }
    public IngredientLayoutItemGroup() : base(global::System.IntPtr.Zero) { }
    public int _itemId;
    public global::Il2CppSystem.Collections.Generic.List<global::IngredientLayoutItem> _layoutItems;
    public bool _isOneToOneCollection;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnRemoveItemFromMat(object arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object GetItemData() {  return default!; }
}
