// Stand-in for Assembly-CSharp (AnimationSync): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class AnimationSync : global::UnityEngine.MonoBehaviour
{
    public AnimationSync(nint pointer) : base(pointer) { }
    public AnimationSync() : base(global::System.IntPtr.Zero) { }
    public int _cachedThreadRunnerInstanceId;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _driver;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _driverMoveProxyInstance;
    public global::UnityEngine.Animator _target;
    public object _data;
    public object _syncParameterHashes;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RevalidateSyncData() {  }
    public int Length { get; set; }
    public global::AnimationSync this[int index] { get => default!; set { } }
}
