// Stand-in for Assembly-CSharp (ItemLocatorTag): the item id the crafting result layouts read; plain fields, no game logic.
#nullable disable
public partial class ItemLocatorTag
{
    public int _itemId;
}
