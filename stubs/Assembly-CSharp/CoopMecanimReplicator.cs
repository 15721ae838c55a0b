// Stand-in for Assembly-CSharp (CoopMecanimReplicator): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopMecanimReplicator : global::UnityEngine.MonoBehaviour
{
    public CoopMecanimReplicator(nint pointer) : base(pointer) { }
    public CoopMecanimReplicator() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Bolt.MecanimLayerConfig> GetLayersToSync() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SendTransitionEvent(int arg0, int arg1, float arg2, global::BoltEntity arg3, bool arg4) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ApplyHashToRemote(int arg0, int arg1, bool arg2, float arg3, bool arg4) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateMecanimPropertiesFromState() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdate() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.Animator GetTargetAnimator() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.AnimatorStateInfo GetNextOrCurrentAnimatorState(int arg0) {  return default!; }
    public global::BoltEntity entity;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _entity;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsInvoking() {  return default!; }
    public bool _hasSetLayerIndices;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Detached() {  }
    public int Length { get; set; }
    public global::CoopMecanimReplicator this[int index] { get => default!; set { } }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Awake() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CrossFade(string arg0, float arg1, int arg2) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateOwner() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateOwnerEventSync() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateRemote(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ApplyTransitionRemote(int arg0, int arg1, bool arg2, float arg3, bool arg4, float arg5) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DoCrossFade(int arg0, int arg1, float arg2, float arg3, bool arg4) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SendStateEventsForCurrentState(int arg0) {  }
    public partial class _SendTransitionEventDelayed_d__38 : global::Il2CppSystem.Object
    {
        public _SendTransitionEventDelayed_d__38(nint pointer) : base(pointer) { }
        public _SendTransitionEventDelayed_d__38() : base(global::System.IntPtr.Zero) { }
        public int __1__state;
        public global::Il2CppSystem.Object __4__this;
        public global::BoltEntity boltEntity;
        public int stateHash;
        public int layerArrayIdx;
        public float normalizedTime;
        public bool anyState;
        public int delay;
    }
}
