// Stand-in for Assembly-CSharp (playerScriptSetup): the player helper's members; plain fields, no game logic.
#nullable disable
public partial class playerScriptSetup
{
    public global::PlayerTargetInfo targetInfo;
}
