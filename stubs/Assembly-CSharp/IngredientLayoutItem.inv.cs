// Stand-in for Assembly-CSharp (IngredientLayoutItem): setting the instance an ingredient layout entry shows (LayoutItem holds it).
#nullable disable
public partial class IngredientLayoutItem
{
    public void SetItemInstance(global::Sons.Inventory.ItemInstance instance) => ItemInstance = instance;
}
