// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstance.ItemInstanceAndCount): the item and its count.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstance
    {
        public partial class ItemInstanceAndCount
        {
            public global::Sons.Inventory.ItemInstance ItemInstance { get; set; }
            public int Count { get; set; }
        }
    }
}
