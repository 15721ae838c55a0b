// Stand-in for Assembly-CSharp (Sons.Weapon.RangedWeaponController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class RangedWeaponController : global::Sons.Weapon.HeldControllerBase
    {
        public RangedWeaponController(nint pointer) : base(pointer) { }
        public RangedWeaponController() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Weapon.RangedWeapon _rangedWeapon;
        public new global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _itemInstance;
        public bool _blockFiring;
        public bool _mustAimToFire;
        /// <summary>
        /// This is an auto-property here, so the value lives only in this managed object.
        /// Il2CppInterop routes game properties to the native getter and setter.
        /// </summary>
        public bool IsAiming { get; set; }
        public bool _isInitialised;
        public bool _isUnequipping;
        public bool _isStashing;
        public bool _isDropping;
        public bool _isEquippingPrevious;
        public bool _firstLookIsRunning;
        public object _reloadDelay;
        public bool _reloadQueued;
        public bool _isReloading;
        public object _attackState;
        public bool _isCharging;
        public bool _itemWasThrown;
        public bool _equipLeftHandWhenReloadIsDone;
        public bool _stashedLeftHandToFire;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsLocalPlayer() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsItemIdle() {  return default!; }
        public global::UnityEngine.Animator _playerAnimator;
        public global::Sons.Gameplay.MuzzleFlash _muzzleFlashPrefab;
        public global::Sons.Gameplay.MuzzleFlash _muzzleFlashInstance;
        public global::UnityEngine.GameObject _ammoSpawn;
        public global::UnityEngine.GameObject _ammoEmpty;
        public string _gunShotAudioEvent;
        public global::UnityEngine.Vector3 _casingVelocity;
        public global::UnityEngine.Vector3 _casingAngularVelocity;
        public object _playFireAudio;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnMuzzleFlash() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SpawnCasing() {  }
        public global::PlayerAnimatorControl _playerAnimatorControl;
        public global::Sons.Animation.AnimationEventReceiver _receiver;
        public global::UnityEngine.Transform _playerRootTransform;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _playerBaseTransform;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _cameraFovManager;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object RangeReloadCallback() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object RangeShootCallback() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object AttackStartCallback() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object AttackEndCallback() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object OnItemLeavesHandCallback() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object OnItemShowRenderable() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object OnItemHideRenderable() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object OnReloadAction(object arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object OnSecondaryAction(object arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object UnregisterEvents() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetIsReloading(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetClampedSpine(bool arg0) {  return default!; }
        public bool _shouldSuppressLeftHandFirstLook;
        public bool _isInstantDestroy;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object UnequipStartedHook() {  return default!; }
        public global::AnimationSync _animationSync;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _renderableTransform;
        public global::UnityEngine.Animator _weaponAnimator;
        public float _fireDelay;
        public bool _isChargedWeapon;
        public bool _requiresTwoHandsToFire;
        public bool _reloadSingleRound;
        public bool _canInterruptReload;
        public partial class AttackState : global::Il2CppSystem.Object
        {
            public AttackState(nint pointer) : base(pointer) { }
            public AttackState() : base(global::System.IntPtr.Zero) { }
            public static object None { get; set; }
        }
        public partial class FireAudio : global::Il2CppSystem.Object
        {
            public FireAudio(nint pointer) : base(pointer) { }
            public FireAudio() : base(global::System.IntPtr.Zero) { }
            public static object MuzzleLight { get; set; }
        }
    }
}
