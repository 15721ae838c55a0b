// Stand-in for Assembly-CSharp (DeepCaveActivator): the player helper's members; plain fields, no game logic.
#nullable disable
public partial class DeepCaveActivator
{
    public global::UnityEngine.Events.UnityEvent _onEnterDeepCaves;
    public global::UnityEngine.Events.UnityEvent _onExitDeepCaves;
}
