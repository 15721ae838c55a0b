// Stand-in for Assembly-CSharp (Sons.Wearable.Race.PlayerRaceSystem): the race event the equipment publisher subscribes to.
#nullable disable
namespace Sons.Wearable.Race
{
    public partial class PlayerRaceSystem
    {
        public global::Il2CppSystem.Action<global::PlayerRace.Race> OnRaceChanged { get; set; }
    }
}
