// Stand-in for Assembly-CSharp (IngredientLayoutItem): the instance an ingredient layout entry shows.
#nullable disable
public partial class IngredientLayoutItem
{
    public global::Sons.Inventory.ItemInstance ItemInstance { get; set; }
    public void SetItemInstance(global::Sons.Inventory.ItemInstance instance) => ItemInstance = instance;
}
