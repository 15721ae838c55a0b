// Stand-in for Assembly-CSharp (LayoutItem): the members the crafting and inventory layouts share; plain fields, no game logic.
#nullable disable
public partial class LayoutItem
{
    public global::Sons.Inventory.ItemInstance ItemInstance { get; set; }

    public void OnMouseEnter() => IsHighlighted = true;
}
