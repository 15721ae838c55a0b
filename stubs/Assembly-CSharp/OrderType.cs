// Stand-in for Assembly-CSharp (OrderType): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public enum OrderType
{
    None,
    Follow,
    Attack,
    Get,
    Build,
    Stay,
    ClearArea,
    MaintainBase,
}
