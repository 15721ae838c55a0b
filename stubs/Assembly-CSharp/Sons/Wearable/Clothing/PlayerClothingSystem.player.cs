// Stand-in for Assembly-CSharp (Sons.Wearable.Clothing.PlayerClothingSystem): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Sons.Wearable.Clothing
{
    public partial class PlayerClothingSystem
    {
        public global::Il2CppSystem.Action<int, global::Sons.Inventory.ItemInstance> OnClothingUnequipped { get; set; }
        public partial class ClothingHookupData
        {
            public global::UnityEngine.GameObject Instance { get; set; }
        }
    }
}
