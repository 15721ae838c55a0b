// Stand-in for Assembly-CSharp (IVailAnimationFacade): the action machine of the animated actor.
#nullable disable
public partial class IVailAnimationFacade
{
    public global::Il2CppSystem.Object ActionMachine { get; set; }
}
