// Stand-in for Assembly-CSharp (FilterTriggerCollider): the player helper's members; plain fields, no game logic.
#nullable disable
public partial class FilterTriggerCollider
{
    public global::UnityEngine.Events.UnityEvent _onEnterUnityEvent;
    public global::UnityEngine.Events.UnityEvent _onExitUnityEvent;
}
