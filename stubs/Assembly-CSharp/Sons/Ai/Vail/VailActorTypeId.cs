// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailActorTypeId): the kind of an AI actor; Dortelio names no value.
#nullable disable
namespace Sons.Ai.Vail
{
    public enum VailActorTypeId
    {
    }
}
