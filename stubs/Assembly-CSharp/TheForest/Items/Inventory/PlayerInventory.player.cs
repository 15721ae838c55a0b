// Stand-in for Assembly-CSharp (TheForest.Items.Inventory.PlayerInventory): the player helper's members; plain, no game logic.
#nullable disable
namespace TheForest.Items.Inventory
{
    public partial class PlayerInventory
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CleanWeapons(bool arg0) {  }
        public global::Il2CppSystem.Action<int, global::Sons.Items.Core.EquipmentSlot, global::Sons.Items.Core.EquipmentSlot> OnItemTransferredToSlot { get; set; }
    }
}
