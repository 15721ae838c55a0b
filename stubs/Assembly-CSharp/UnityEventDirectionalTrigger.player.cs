// Stand-in for Assembly-CSharp (UnityEventDirectionalTrigger): the player helper's members; plain fields, no game logic.
#nullable disable
public partial class UnityEventDirectionalTrigger
{
    public global::UnityEngine.Events.UnityEvent _onExitedAEvent;
    public global::UnityEngine.Events.UnityEvent _onExitedBEvent;
}
