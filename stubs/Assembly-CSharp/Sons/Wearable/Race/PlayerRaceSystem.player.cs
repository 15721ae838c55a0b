// Stand-in for Assembly-CSharp (Sons.Wearable.Race.PlayerRaceSystem): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Sons.Wearable.Race
{
    public partial class PlayerRaceSystem
    {
        public global::Il2CppSystem.Action<global::PlayerRace.Race> OnRaceChanged { get; set; }
    }
}
