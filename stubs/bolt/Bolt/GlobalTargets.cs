// Stand-in for bolt (Bolt.GlobalTargets): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public enum GlobalTargets
    {
        AllClients,
        OnlyServer,
        Everyone,
        Others,
        NonVisuallyExpectant,
    }
}
