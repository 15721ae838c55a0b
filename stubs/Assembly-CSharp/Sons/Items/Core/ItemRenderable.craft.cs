// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemRenderable): the item id the crafting result layouts read; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ItemRenderable
    {
        public int _itemId;
    }
}
