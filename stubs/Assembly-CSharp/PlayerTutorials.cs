// Stand-in for Assembly-CSharp (PlayerTutorials): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerTutorials : global::UnityEngine.MonoBehaviour
{
    public PlayerTutorials(nint pointer) : base(pointer) { }
    public PlayerTutorials() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.GameObject _reloading;
}
