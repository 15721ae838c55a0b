// Stand-in for Assembly-CSharp (SimpleMouseRotator): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SimpleMouseRotator : global::UnityEngine.MonoBehaviour
{
    public SimpleMouseRotator(nint pointer) : base(pointer) { }
    public SimpleMouseRotator() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.Quaternion _originalRotation;
    public global::UnityEngine.Vector3 _targetAngles;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
}
