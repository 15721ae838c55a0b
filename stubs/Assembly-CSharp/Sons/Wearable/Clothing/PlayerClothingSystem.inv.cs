// Stand-in for Assembly-CSharp (Sons.Wearable.Clothing.PlayerClothingSystem): the clothing events the equipment publisher subscribes to.
#nullable disable
namespace Sons.Wearable.Clothing
{
    public partial class PlayerClothingSystem
    {
        public global::Il2CppSystem.Action<int, global::Sons.Inventory.ItemInstance> OnClothingUnequipped { get; set; }
    }
}
