// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstanceModule): the save data every module gives.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstanceModule
    {
        public global::Sons.Inventory.ItemInstanceModule.SaveData GetSaveData() => new();
        public void UnregisterFromUpdater() { }
    }
}
