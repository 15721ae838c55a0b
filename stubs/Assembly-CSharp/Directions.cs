// Stand-in for Assembly-CSharp (Directions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public enum Directions
{
    Right,
    Left,
    RightToLeft,
    LeftToRight,
}
