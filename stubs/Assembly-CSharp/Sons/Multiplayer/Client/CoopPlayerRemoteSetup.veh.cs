// Stand-in for Assembly-CSharp (Sons.Multiplayer.Client.CoopPlayerRemoteSetup): the remote presentation's system fields the player carrier compares.
#nullable disable
namespace Sons.Multiplayer.Client
{
    public partial class CoopPlayerRemoteSetup
    {
        public global::Sons.Wearable.Armour.PlayerArmourSystem _armourSystem;
        public global::Sons.Wearable.Clothing.PlayerClothingSystem _clothingSystem;
        public global::Sons.Wearable.Race.PlayerRaceSystem _raceSystem;
        public global::Sons.Player.InventoryProps _inventoryProps;
    }
}
