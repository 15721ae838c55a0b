// Stand-in for Assembly-CSharp (Sons.Wearable.Race.PlayerRace.Race): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Wearable.Race.PlayerRace
{
    public enum Race
    {
    }
}
