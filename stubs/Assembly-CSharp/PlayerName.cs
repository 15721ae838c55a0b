// Stand-in for Assembly-CSharp (PlayerName): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerName : global::UnityEngine.MonoBehaviour
{
    public PlayerName(nint pointer) : base(pointer) { }
    public PlayerName() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _playerState;
}
