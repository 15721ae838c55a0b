// Stand-in for Assembly-CSharp (PlayerAnimatorControl): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerAnimatorControl : global::UnityEngine.MonoBehaviour
{
    public PlayerAnimatorControl(nint pointer) : base(pointer) { }
    public PlayerAnimatorControl() : base(global::System.IntPtr.Zero) { }
    public bool IsSwimming { get; set; }
    public global::UnityEngine.Transform rootTr;
    public global::UnityEngine.Rigidbody rb;
    public global::UnityEngine.Animator _animator;
    public global::playerScriptSetup _playerScriptSetup;
    public global::UnityEngine.GameObject _aboveWaterGroup;
    public global::UnityEngine.GameObject _underWaterGroup;
    public bool introCutScene;
    public bool _wasInWater;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisableSwimming() {  }
    public bool onRope;
    public float _disableSwimmingTimer;
    public float _forceDisableSwimmingAfter;
    public global::UnityEngine.Vector3 _rootPosition;
    public bool onRopeWithGroundBelow;
    public global::UnityEngine.Vector2 _waterMinHeightRange;
    public bool _swimLayerChange;
    public bool waterBlock;
    public float _underWaterOffset;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateUnderSurface(float arg0) {  }
    public bool _isUnderwater;
    public float _absCamX;
    public bool _isSwimmingUnderwater;
    public bool _divingStarted;
    public bool _divingStashedLeft;
    public bool _divingStashedRight;
    public bool IsSledding { get; set; }
    public bool _swimmingStashedRight;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SwimmingStashItems() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetIsSwimming(bool arg0) {  }
    public float _knockdownTime;
    public global::ForceLocalPosZero _forceLocalPosZero;
    public global::Il2CppSystem.Collections.Generic.List<global::IKnockDownReceiver> _knockDownReceivers;
    public global::Il2CppSystem.Collections.Generic.List<global::ICutsceneDisconnectReceiver> _cutsceneDisconnectReceivers;
    public global::UnityEngine.Rigidbody controller;
    /// <summary>
    /// Always false here; Unity's IsInvoking is true while any Invoke call on this behaviour is
    /// pending.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsInvoking() {  return default!; }
    public bool doingFullBodyAction;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object UnregisterLayerBehaviourActivators(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Animation.ILayerBehaviourActivator> arg0) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object RegisterLayerBehaviourActivators(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Animation.ILayerBehaviourActivator> arg0) {  return default!; }
    public bool _spineBendEnabled;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetPlayerLocked(bool arg0) {  return default!; }
    public bool IsUnderwater { get; set; }
    public global::UnityEngine.Coroutine _smoothResetCameraYPositionRoutine;
    public global::UnityEngine.Vector2 _lastInputMovement;
    public bool _isNetworkPlayer;
    public bool cliffClimb;
    public bool _isSwimming;
    public bool useRootMotion;
    public bool lockGravity;
    public global::UnityEngine.Object player;
    public float _maxInputSpeed;
    public float _walkBlendSpeed;
    public float _overallBlendSpeed;
    public bool _IsSledding_k__BackingField;
    public global::UnityEngine.AnimatorStateInfo _playerBaseState;
    public bool _isConnectedToLogSled;
    public bool fullyAttachedToSled;
    public global::UnityEngine.Transform _transform;
    public global::UnityEngine.CapsuleCollider playerCollider;
    public float _currentSledVelocity;
    public float _sledHorizontalVelocity;
    public float _sleddingBlendVal;
    public float _smoothSleddingBlend;
    public float _sleddingStopTimer;
    public global::UnityEngine.Vector2 _originalCameraRotationRange;
    public bool _forceStopSledding;
    public bool _IsSleddingBelowTerrain_k__BackingField;
    public global::UnityEngine.LayerMask _layerMask;
    public bool sitting;
    public bool onRaft;
    public bool standingOnRaft;
    public bool enteringACave;
    public bool endGameCutScene;
    public bool useRootRotation;
    public bool injured;
    public bool _settingFullBodyWeightFromTransition;
    public bool _doingGroundChop;
    public bool _doingJumpCrouch;
    public bool _playerUpperBodyInTransition;
    public bool _playerInventoryUpperBodyInTransition;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsConnectedToLogSled() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsMidKnockdown() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsMidHitReact() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsMidSlideDown() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnAnimatorMove() {  }
    public int Length { get; set; }
    public global::PlayerAnimatorControl this[int index] { get => default!; set { } }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FixedUpdate() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdate() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateInWaterControl() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetWaterLevel() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Awake() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AddMovement(global::UnityEngine.Vector2 arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void InterruptAction() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetSpineEnabledSmoothCoroutines(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void cancelAnimatorActions() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetWaterLevel(ref float arg0, ref global::UnityEngine.Vector3 arg1, ref global::UnityEngine.Vector3 arg2) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int smoothEnableLayerNew(global::Il2CppSystem.Collections.IEnumerator arg0) {  return default!; }
    public global::Il2CppSystem.Action OnActionInterrupted { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Collections.IEnumerator smoothEnableLayerNew(int arg0) {  return default!; }
    public partial class _FinalizeSledding_d__393 : global::Il2CppSystem.Object
    {
        public _FinalizeSledding_d__393(nint pointer) : base(pointer) { }
        public _FinalizeSledding_d__393() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _fixExitClimbPosition_d__262 : global::Il2CppSystem.Object
    {
        public _fixExitClimbPosition_d__262(nint pointer) : base(pointer) { }
        public _fixExitClimbPosition_d__262() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _ScaleCapsuleForSledding_d__399 : global::Il2CppSystem.Object
    {
        public _ScaleCapsuleForSledding_d__399(nint pointer) : base(pointer) { }
        public _ScaleCapsuleForSledding_d__399() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _smoothDisableLayer_d__285 : global::Il2CppSystem.Object
    {
        public _smoothDisableLayer_d__285(nint pointer) : base(pointer) { }
        public _smoothDisableLayer_d__285() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _smoothDisableLayerNew_d__297 : global::Il2CppSystem.Object
    {
        public _smoothDisableLayerNew_d__297(nint pointer) : base(pointer) { }
        public _smoothDisableLayerNew_d__297() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _smoothDisableLayerNew_d__298 : global::Il2CppSystem.Object
    {
        public _smoothDisableLayerNew_d__298(nint pointer) : base(pointer) { }
        public _smoothDisableLayerNew_d__298() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _smoothEnableLayer_d__284 : global::Il2CppSystem.Object
    {
        public _smoothEnableLayer_d__284(nint pointer) : base(pointer) { }
        public _smoothEnableLayer_d__284() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _smoothEnableLayerNew_d__286 : global::Il2CppSystem.Object
    {
        public _smoothEnableLayerNew_d__286(nint pointer) : base(pointer) { }
        public _smoothEnableLayerNew_d__286() : base(global::System.IntPtr.Zero) { }
        public int __1__state;
        public int l;
        public global::UnityEngine.Object __4__this;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
    }
    public partial class _smoothEnableLayerNew_d__287 : global::Il2CppSystem.Object
    {
        public _smoothEnableLayerNew_d__287(nint pointer) : base(pointer) { }
        public _smoothEnableLayerNew_d__287() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _SmoothResetCameraYPositionRoutine_d__222 : global::Il2CppSystem.Object
    {
        public _SmoothResetCameraYPositionRoutine_d__222(nint pointer) : base(pointer) { }
        public _SmoothResetCameraYPositionRoutine_d__222() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _StandUpFromCrashRoutine_d__329 : global::Il2CppSystem.Object
    {
        public _StandUpFromCrashRoutine_d__329(nint pointer) : base(pointer) { }
        public _StandUpFromCrashRoutine_d__329() : base(global::System.IntPtr.Zero) { }
    }
}
