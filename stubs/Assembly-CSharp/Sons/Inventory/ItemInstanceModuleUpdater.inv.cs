// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstanceModuleUpdater): the updater singleton and the update event modules listen on.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstanceModuleUpdater
    {
        public static global::Sons.Inventory.ItemInstanceModuleUpdater _instance;
        public global::Il2CppSystem.Action OnUpdate { get; set; }
    }
}
