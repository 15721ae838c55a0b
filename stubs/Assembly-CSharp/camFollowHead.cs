// Stand-in for Assembly-CSharp (camFollowHead): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class camFollowHead : global::UnityEngine.MonoBehaviour
{
    public camFollowHead(nint pointer) : base(pointer) { }
    public camFollowHead() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetFollowAnim(bool arg0) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object InstantUnlockInPlace(bool arg0) {  return default!; }
    public global::UnityEngine.Transform headJnt;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateCamPosition() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DoCamFollow() {  }
}
