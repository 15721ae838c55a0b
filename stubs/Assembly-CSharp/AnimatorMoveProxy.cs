// Stand-in for Assembly-CSharp (AnimatorMoveProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class AnimatorMoveProxy : global::UnityEngine.MonoBehaviour
{
    public AnimatorMoveProxy(nint pointer) : base(pointer) { }
    public AnimatorMoveProxy() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _receiver;
}
