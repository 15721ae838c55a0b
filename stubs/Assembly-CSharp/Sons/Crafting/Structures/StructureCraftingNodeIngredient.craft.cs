// Stand-in for Assembly-CSharp (Sons.Crafting.Structures.StructureCraftingNodeIngredient): the item an attached ingredient stands for; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class StructureCraftingNodeIngredient
    {
        public int _itemId;
    }
}
