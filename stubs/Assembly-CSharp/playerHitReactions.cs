// Stand-in for Assembly-CSharp (playerHitReactions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class playerHitReactions : global::UnityEngine.MonoBehaviour
{
    public playerHitReactions(nint pointer) : base(pointer) { }
    public playerHitReactions() : base(global::System.IntPtr.Zero) { }
    public bool doingExplodeShake;
}
