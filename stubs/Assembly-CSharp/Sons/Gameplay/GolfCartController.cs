// Stand-in for Assembly-CSharp (Sons.Gameplay.GolfCartController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class GolfCartController : global::Bolt.EntityBehaviour<global::IGolfCartState>
    {
        public GolfCartController(nint pointer) : base(pointer) { }
        public GolfCartController() : base(global::System.IntPtr.Zero) { }
        public global::Endnight.Utilities.Timer.AutoTimer _idleBrakeTimer;
        public global::Endnight.Utilities.Timer.AutoTimer _shoveCooldownTimer;
        public global::Endnight.Utilities.Timer.AutoTimer _reverseBeepTimer;
        public float _cloudFactor;
        public global::TimeOfDay _currentTimeOfDay;
        public bool _lightsOn;
        public bool _distanceActivated;
        public bool _setToKinematic;
        public int _currentZoomLevel;
        public global::TerrainUtils.AudioTextureType _terrainAudioType;
        public global::UnityEngine.Quaternion _activeWaterLevelSensorOffsetRotation;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnableShoveInteractions() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisableShoveInteractions() {  }
        public bool _registeredShoveInteractions;
        public global::UnityEngine.Object _headlightRenderer;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.Material> _headlightOnMaterials;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.Material> _headlightOffMaterials;
        public global::Il2CppSystem.Object _saver;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisconnectSlot(global::GolfCartConnectSlotEvent arg0) {  }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::UnityEngine.Transform> _externalEntityTransforms;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::UnityEngine.Animator> _externalPlayerAnimators;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::Sons.Ai.Vail.VailActor> _externalVailActors;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<bool> _isLocalConnectedSlots;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Gameplay.IGolfCartAction> _localConnectedActions;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::Sons.Ai.Vail.VailActor> _localConnectedActors;
        public bool _isInDeepWater;
        public object _lightSetCoroutine;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _driverConnectIkCoroutine;
        public global::Il2CppSystem.Delegate OnLocalDriverConnected { get; set; }
        public global::Il2CppSystem.Delegate OnLocalDriverDisconnected { get; set; }
        public global::Il2CppSystem.Delegate OnNetworkDriverConnected { get; set; }
        public global::Il2CppSystem.Delegate OnNetworkDriverDisconnected { get; set; }
        public global::FMOD.Studio.EventInstance _engineAudioEventInstance;
        public global::FMOD.Studio.EventInstance _beepAudioEventInstance;
        public global::FMOD.Studio.EventInstance _hornEventInstance;
        public global::Il2CppSystem.Collections.Generic.List<global::FMOD.Studio.EventInstance> _wheelEventInstances;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.Transform> _disconnectPlayerLocators;
        public global::Sons.Gameplay.IGolfCartAction _localPlayerDriverAction;
        public global::BoltEntity _ownedGolfCartGhostEntity;
        public global::BoltEntity _externalGolfCartGhostEntity;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetToKinematic(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetRootTransformSynced(bool arg0) {  }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::BoltEntity> _previousProcessedConnectedSlots;
        public new global::BoltEntity entity;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetPlayerSeatPositionAndRotation(float arg0, ref global::UnityEngine.Vector3 arg1, ref global::UnityEngine.Quaternion arg2, int arg3) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisconnectLocalDriver(bool arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisconnectPassenger(int arg0, bool arg1, bool arg2) {  }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _pendingDriverIkTargetsController;
        public global::Sons.Animation.IkTargetsController _currentDriverIkTargetsController;
        public global::Sons.Animation.IkTargetsController _externalDriverIkTargetsController;
        public global::Sons.Ai.Vail.StimuliTypes.GolfCartStimuli _robbyStimuli;
        public global::Il2CppSystem.Object _definition;
        public float _currentPower;
        public global::UnityEngine.GameObject _ownedGolfCartGhost;
        public global::Sons.Gameplay.GolfCartGhostController _ownedGolfCartGhostController;
        public global::IGolfCartState _externalGolfCartGhostState;
        public global::Sons.Gameplay.GolfCartGhostController _externalGolfCartGhostController;
        public global::UnityEngine.Transform _externalGolfCartGhostTransform;
        public bool _externalDriverPlayerInitialized;
        public global::IPlayerState _externalDriverPlayerState;
        public global::BoltEntityDynamicSmooth _externalDriverPlayerSmoothScript;
        public global::Il2CppSystem.Nullable<bool> _currentRootTransformSyncedValue;
        public global::UnityEngine.Rigidbody _rigidbody;
        public static bool HasNetworkConnected { get; set; }
        public static bool ShouldProxyTransforms { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object RegisterThreads(bool arg0) {  return default!; }
        public bool IsNetworkProxy { get; set; }
        public int _managedFixedUpdateThread;
        public int _managedLateUpdateThread;
        public global::UnityEngine.Component _vacantWaterLevelSensor;
        public global::UnityEngine.Component _activeWaterLevelSensor;
        public global::UnityEngine.Component _floatController;
        public bool _boostInput;
        public bool _handBrakeInput;
        public float _accelerationFactor;
        public float _accelerationFactorGoal;
        public float _accelerationFactorVel;
        public float _engineLoadFactor;
        public float _engineLoadFactorSmoothed;
        public float _brakeTorque;
        public float _brakingFactor;
        public float _maxWheelRpm;
        public float _steeringAngle;
        public float _steeringFactor;
        public float _steeringFactorGoal;
        public float _steeringFactorVel;
        public global::UnityEngine.Vector3 _rigidBodyVelocity;
        public global::UnityEngine.Vector3 _rigidbodyPreviousVelocity;
        public float _rigidBodyVelocitySqrMagnitude;
        public float _frontLeftFinalTorque;
        public float _frontLeftWheelRpm;
        public float _frontLeftWheelRpmAbs;
        public float _frontLeftWheelTraction;
        public float _frontLeftWheelTractionApplied;
        public float _frontRightFinalTorque;
        public float _frontRightWheelRpm;
        public float _frontRightWheelRpmAbs;
        public float _frontRightWheelTraction;
        public float _frontRightWheelTractionApplied;
        public float _rearLeftFinalTorque;
        public float _rearLeftWheelRpm;
        public float _rearLeftWheelRpmAbs;
        public float _rearLeftWheelTraction;
        public float _rearLeftWheelTractionApplied;
        public float _rearRightFinalTorque;
        public float _rearRightWheelRpm;
        public float _rearRightWheelRpmAbs;
        public float _rearRightWheelTraction;
        public float _rearRightWheelTractionApplied;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateAccelerationFactor() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateSteeringFactor() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetDriverSlotIndex() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetMaxPlayerSlotCount() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool HasSlotConnection(object arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDriverInteraction() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnPlayerPassengerInteraction(object arg0) {  }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.Transform> _playerLocatorEnds;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase GetConnectedSlot(object arg0) {  return default!; }
        public int Length { get; set; }
        public global::Sons.Gameplay.GolfCartController this[int index] { get => default!; set { } }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnPassengerSlotChanged(global::BoltEntity arg0, int arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetPlayerSeatPositionAndRotation(float arg0, int arg1) {  }
        public global::IGolfCartState BoltEntityState { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DelayedFixPlayerProxyRotation() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateExternalGhostConstraint() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateOwnedGolfCartGhost() {  }
        public partial class _DelayedFixPlayerProxyRotation_d__270 : global::Il2CppSystem.Object
        {
            public _DelayedFixPlayerProxyRotation_d__270(nint pointer) : base(pointer) { }
            public _DelayedFixPlayerProxyRotation_d__270() : base(global::System.IntPtr.Zero) { }
            public global::UnityEngine.Component __4__this;
            public global::Il2CppSystem.Object targetTransform;
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext(bool arg0) {  return default!; }
        }
    }
}
