// Stand-in for Assembly-CSharp (AnimationSync): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class AnimationSync : global::UnityEngine.MonoBehaviour
{
    public AnimationSync(nint pointer) : base(pointer) { }
    public AnimationSync() : base(global::System.IntPtr.Zero) { }
    public int _cachedThreadRunnerInstanceId;
    public global::UnityEngine.Animator _driver;
    public global::AnimatorMoveProxy _driverMoveProxyInstance;
    public global::UnityEngine.Animator _target;
    public global::Il2CppSystem.Collections.Generic.List<global::AnimationSyncData> _data;
    public global::Il2CppSystem.Collections.Generic.List<int> _syncParameterHashes;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RevalidateSyncData() {  }
    public int Length { get; set; }
    public global::AnimationSync this[int index] { get => default!; set { } }
}
