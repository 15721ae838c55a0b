// Stand-in for Assembly-CSharp (Sons.Areas.AreaMask): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Areas
{
    public enum AreaMask
    {
    }
}
