// Stand-in for Assembly-CSharp (PlayerZipLineAction): the player helper's members; plain fields, no game logic.
#nullable disable
public partial class PlayerZipLineAction
{
    public global::UnityEngine.Vector3 _exitForce;
}
