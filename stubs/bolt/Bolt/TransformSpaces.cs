// Stand-in for bolt (Bolt.TransformSpaces): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public enum TransformSpaces
    {
        World,
        Local,
    }
}
