// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.OrderType): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public enum OrderType
    {
        Get,
        None,
        Follow,
        Attack,
        Build,
        Stay,
        ClearArea,
        MaintainBase,
    }
}
