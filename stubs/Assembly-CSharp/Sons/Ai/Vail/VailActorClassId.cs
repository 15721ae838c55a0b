// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailActorClassId): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public enum VailActorClassId
    {
        MAX_COUNT,
    }
}
