// Stand-in for Assembly-CSharp (Sons.Player.Stats.DeathType): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Player.Stats
{
    public enum DeathType
    {
    }
}
