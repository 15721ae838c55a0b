// Stand-in for Assembly-CSharp (LayoutItemGroup<T>): the generic base of the inventory and crafting layout groups; plain fields, no game logic.
#nullable disable
public partial class LayoutItemGroup<T> : global::UnityEngine.MonoBehaviour where T : global::LayoutItem
{
    public LayoutItemGroup(nint pointer) : base(pointer) { }
    public LayoutItemGroup() : base(global::System.IntPtr.Zero) { }
    public int _itemId;
    public global::Il2CppSystem.Collections.Generic.List<T> _layoutItems;
    public bool _isOneToOneCollection;
    public global::Sons.Items.Core.ItemData _itemData;
}
