// Stand-in for Assembly-CSharp (Layers, the game's layer masks): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public static partial class Layers
{
    public static int PropMask;
    public static int BasicColliderMask;
}
