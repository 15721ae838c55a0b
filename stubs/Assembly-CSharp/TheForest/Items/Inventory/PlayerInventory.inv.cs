// Stand-in for Assembly-CSharp (TheForest.Items.Inventory.PlayerInventory): the inventory events the equipment transfer reads.
#nullable disable
namespace TheForest.Items.Inventory
{
    public partial class PlayerInventory
    {
        public global::UnityEngine.Events.UnityEvent<global::Sons.Inventory.ItemInstance, int> OnItemEquippedEvent { get; set; }
        public global::UnityEngine.Events.UnityEvent<global::Sons.Inventory.ItemInstance, int> OnItemUnequippedEvent { get; set; }
        public global::UnityEngine.Events.UnityEvent<global::Sons.Inventory.ItemInstance, int> OnItemAddedEvent { get; set; }
    }
}
