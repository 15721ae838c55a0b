// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailActor): the melee-active flag the server melee hook reads; plain field.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class VailActor
    {
        public bool _meleeIsActive;
    }
}
