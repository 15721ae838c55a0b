// Stand-in for bolt (Bolt.ReliabilityModes): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public enum ReliabilityModes
    {
        ReliableOrdered,
        Unreliable,
    }
}
