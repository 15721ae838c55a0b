// Stand-in for Assembly-CSharp (StepHelper): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StepHelper : global::UnityEngine.MonoBehaviour
{
    public StepHelper(nint pointer) : base(pointer) { }
    public StepHelper() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.CapsuleCollider _targetCollider;
    public global::UnityEngine.Vector3 _movementOffset;
    public global::UnityEngine.Vector3 _rotationOffset;
    public float _maxMagnitude;
    public global::UnityEngine.Vector2 _inputMovement;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateInputMovement(global::UnityEngine.Vector2 arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetColliderEnabled(bool arg0) {  }
}
