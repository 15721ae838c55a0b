// Stand-in for Assembly-CSharp (FirstPersonCharacter): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FirstPersonCharacter : global::UnityEngine.MonoBehaviour
{
    public FirstPersonCharacter(nint pointer) : base(pointer) { }
    public FirstPersonCharacter() : base(global::System.IntPtr.Zero) { }
    public bool _isGrounded;
    public bool _canJump;
    public bool _isAnimControllerSwimming;
    public bool _activeHandlingLanded;
    public bool _isInMidAction;
    public global::UnityEngine.Rigidbody _rigidbody;
    /// <summary>
    /// Always gives false in this stub, unlike Unity's MonoBehaviour.IsInvoking, which is true
    /// while any Invoke on this behaviour is still pending.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsInvoking() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetIsInMidAction(bool arg0) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetAnimatorJumpBool(bool arg0) {  return default!; }
    public bool _jumpTimerIsRunning;
    public bool _isJumping;
    public bool fallShakeBlock;
    public bool _stepHelperEnabled;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object UpdateStepHelperEnabled() {  return default!; }
    public bool jumpCoolDown;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object ClearFallDamageFlag() {  return default!; }
    public float _landingVelocityY;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object resetPhysicMaterial() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object DisableMovementSlow() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object UnLockView() {  return default!; }
    public bool _movementLocked;
    public float _fallDamageVelocity;
    public bool _allowFallDamage;
    public global::UnityEngine.CapsuleCollider _primaryCollider;
    public bool Locked { get; set; }
    public bool _sitting;
    public bool _disableGravity;
    public bool _hasOverrideMovement;
    public bool _blockFullBodyInteraction;
    public bool _doingExitVelocity;
    public bool standingOnRaft;
    public bool StandingOnDynamicObject { get; set; }
    public bool onSlipperySlope;
    public bool _IsCrouchActive_k__BackingField;
    public bool _runInputActive;
    public bool _canRun;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase Stats { get; set; }
    public global::UnityEngine.Vector3 inputVelocity;
    public bool IsRunInputActive { get; set; }
    public int _currentFixedFrame;
    public float _LastJumpOutOfWaterTime_k__BackingField;
    public global::UnityEngine.Object setup;
    public float crouchHeight;
    public float _crouchColliderCenter;
    public global::Endnight.Utilities.Timer.AutoTimer _swimmingJumpTimer;
    public bool _blockWaterJump;
    public float _swimSpeed;
    public float _swimSpeedMultiplier;
    public float maxDiveVelocity;
    public float _edgeWaterJumpMultiplier;
    public float _walkSpeed;
    public float _runSpeed;
    public float _strafeSpeed;
    public float _crouchSpeed;
    public float _maxSwimVelocity;
    public float backwardSpeedMult;
    public global::Sons.StatSystem.RigidBodyCollisionFlags collFlags;
    public float WalkSpeed { get; set; }
    public float RunSpeed { get; set; }
    public float StrafeSpeed { get; set; }
    public float gravity;
    public float maxVelocityChange;
    public float maximumVelocity;
    public float _jumpHeight;
    public float _jumpMultiplier;
    public float defaultMass;
    public float _defaultPrimaryColliderHeight;
    public global::UnityEngine.Vector3 _defaultPrimaryColliderCenter;
    public bool IsCrouchActive { get; set; }
    public float _speed;
    public float _clampInputVal;
    public float _overrideClampInput;
    public float groundStableForce;
    public float _extremeAngleGroundedLimitStart;
    public float _extremeAngleGroundedLimitMax;
    public float _terrainExtremeAngleGroundedLimitStart;
    public float _terrainExtremeAngleGroundedLimitMax;
    public float _walkToRunThreshold;
    public float _runStaminaCostPerSec;
    public float _timeToRecoverFromRun;
    public float _recoveringFromRun;
    public float _staminaMinNeededToRun;
    public bool _allowJump;
    public bool jumpInputBlock;
    public bool _forceStopRun;
    public bool doingClampInput;
    public bool _terrainColliderContact;
    public global::UnityEngine.Vector3 _velocity;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FixedUpdate() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetTargetVelocity() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnJumpInput(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void HandleSwimmingJumpInput(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateRun() {  }
    public int Length { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdate() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCollisionEnterProxied(global::UnityEngine.Collision arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCollisionStayProxied(global::UnityEngine.Collision arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RbAddForce(global::UnityEngine.Vector3 arg0, global::UnityEngine.ForceMode arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Awake() {  }
    public partial class _clampInput_d__372 : global::Il2CppSystem.Object
    {
        public _clampInput_d__372(nint pointer) : base(pointer) { }
        public _clampInput_d__372() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _DisableCrouch_d__350 : global::Il2CppSystem.Object
    {
        public _DisableCrouch_d__350(nint pointer) : base(pointer) { }
        public _DisableCrouch_d__350() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _DisconnectedSledRoutine_d__369 : global::Il2CppSystem.Object
    {
        public _DisconnectedSledRoutine_d__369(nint pointer) : base(pointer) { }
        public _DisconnectedSledRoutine_d__369() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _DoForceStopRun_d__368 : global::Il2CppSystem.Object
    {
        public _DoForceStopRun_d__368(nint pointer) : base(pointer) { }
        public _DoForceStopRun_d__368() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _EnableCrouch_d__349 : global::Il2CppSystem.Object
    {
        public _EnableCrouch_d__349(nint pointer) : base(pointer) { }
        public _EnableCrouch_d__349() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _smoothEnableSpine_d__365 : global::Il2CppSystem.Object
    {
        public _smoothEnableSpine_d__365(nint pointer) : base(pointer) { }
        public _smoothEnableSpine_d__365() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _startJumpTimer_d__371 : global::Il2CppSystem.Object
    {
        public _startJumpTimer_d__371(nint pointer) : base(pointer) { }
        public _startJumpTimer_d__371() : base(global::System.IntPtr.Zero) { }
    }
}
