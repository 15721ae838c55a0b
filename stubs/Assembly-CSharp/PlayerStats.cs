// Stand-in for Assembly-CSharp (PlayerStats): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerStats : global::UnityEngine.MonoBehaviour
{
    public PlayerStats(nint pointer) : base(pointer) { }
    public PlayerStats() : base(global::System.IntPtr.Zero) { }
    public global::TheForest.Items.Inventory.PlayerInventory _inventory;
    public global::UnityEngine.Animator _animator;
    public global::PlayerStats.DyingState _dyingState;
    public bool _playerIsDowned;
    public bool _respawning;
    public bool _healing;
    public bool _isHealing;
    public global::Sons.Wearable.Armour.PlayerArmourSystem _armourSystem;
    public bool _isOnFire;
    public float _burnTime;
    public global::Vitals _vitals;
    public global::IPlayerState _playerStateCache;
    public int _playerDeathCount;
    public global::Il2CppSystem.Action _onDeathCallback;
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Animation.ILayerBehaviourActivator> _getupLayerBehaviourActivators;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _cameraFollow;
    public global::Sons.Multiplayer.MultiplayerRespawnTimer _mpRespawnTimerGui;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object StopDyingMpAudio() {  return default!; }
    public global::Il2CppSystem.Collections.Generic.List<global::IHitReactReceiver> _hitReactReceivers;
    public bool _doFinalDeath;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CheckDeath(global::Sons.Player.Stats.DeathType arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void HealedMp(bool arg0) {  }
    public global::Sons.Gameplay.PlayerEffects _playerEffects;
    public bool _debugInstantRespawn;
    public static bool _blockFinalDeath;
    public int _maxDeathCount;
    public bool _IsFreezing_k__BackingField;
    public float _bodyTemperature;
    public float _currentWetness;
    public float _shiverAnimBlendDelta;
    public float _stealthRating;
    public float _treeCutDamageMultiplier;
    public float _comfortRating;
    public float _waterResistRating;
    public float _thermalRating;
    public float SoundRangeDampFactor { get; set; }
    public float _hardSurvivalConsumableNegativeMultiplier;
    public float _hardSurvivalConsumablePositiveMultiplier;
    public float _externalWetnessLevel;
    public float _staminaRegenColdModifierSurvivalNormal;
    public float _staminaRegenColdModifierSurvivalHard;
    public float _staminaRegenStatModifierSurvivalNormal;
    public float _staminaRegenStatModifierSurvivalHard;
    public global::UnityEngine.Vector2 _indoorRestGainComfortRangeModifier;
    public global::UnityEngine.Vector2 _outdoorRestGainComfortRangeModifier;
    public float _staminaActionTime;
    public bool _isExplode;
    public float _jumpStaminaCost;
    public float _staminaRecoverRate;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnJump() {  }
    public float _skunkSprayTime;
    public bool _isSeated;
    public bool _IsBloody_k__BackingField;
    public bool _insideTemperatureModifierVolume;
    public bool _IsFightingBoss_k__BackingField;
    public float _hardSettingStatsDamageMultiplier;
    public float _starvationDamagePerTick;
    public float _dehydrationDamagePerTick;
    public float _gameSecondsBetweenStatDamageTicks;
    public float _timeUntilNextStatDamageTick;
    public float _energyLostFromLogs;
    public float _energyLostFromCold;
    public float _energyLostFromFreezing;
    public float _energyLostFromHunger;
    public float _energyLostFromStarvation;
    public float _energyLostFromThirst;
    public float _energyLostFromDehydration;
    public float Flammable { get; set; }
    public float DaySurvived { get; set; }
    public float _currentEnergyDrain;
    public float _tired;
    public float _requiredDepthToBeConsideredInSnow;
    public float _maxTempBoostFromThermalRating;
    public float _bodyTemperatureChangeRate;
    public float _coldAtTemperature;
    public float _freezeAtTemperature;
    public float _shiverAnimBlendSpeed;
    public float _blendSpeedOfTemperatureVolumeModifiers;
    public float _waterSoakInRate;
    public float _snowSoakInRate;
    public float _waterDryOffRate;
    public float _maxTempDropFromWetness;
    public float _maxDryOffTemperature;
    public float _wetnessAffectsThermalRatingMultiplier;
    public float _ambientAirTemperature;
    public float _airTemperatureFromHeatSource;
    public float _currentTempBoostFromThermalRating;
    public float _currentTempDropFromWetness;
    public float _temperatureModifierVolumeTemperature;
    public float _currentModifiedTemperatureBlendDelta;
    public float _thermalRatingAfterWetnessPenalty;
    public global::Sons.Wearable.Armour.PlayerArmourSystem ArmourSystem { get; set; }
    public global::BoltEntity _playerEntityCache;
    public bool isAttached;
    public int Id { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LoadSlotActivated(object arg0, object arg1) {  }
    public bool isOwner;
    public object networkId;
    public global::UnityEngine.Object _damageController;
    public bool _doGotCleanCheck;
    public int Length { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnNetworkHit(int arg0, global::ImpactType arg1, float arg2, global::UnityEngine.Vector3 arg3, float arg4) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Hit(float arg0, bool arg1, global::ImpactType arg2, float arg3, bool arg4, global::UnityEngine.Vector3 arg5, bool arg6, bool arg7) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Awake() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEnable() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDisable() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDestroy() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Start() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateWetness(float arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::IPlayerState TryGetPlayerState(bool arg0) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ResetPlayerFromHeal(global::Il2CppSystem.Collections.IEnumerator arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetPlayerState(ref global::IPlayerState arg0) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StartDeathRoutine(global::Sons.Player.Stats.DeathType arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DoBasicDeath(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CheckFirstDeathOption(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CheckFirstDeathRoutine() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void KillPlayerWithRespawnPrompt(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void KillPlayer() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetDyingState(global::PlayerStats.DyingState arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetOnFireState(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StartResetFromHeal() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FinalizeResetFromHeal() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void HitPoison() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void HitFire() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void resetInjuredBool() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void disablePlayerControl() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ResetHit() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StopBurning() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void MultiplayerRespawn() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FirstDeathRoutine() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDeathMarkerRequestResponse(global::DeathMarkerRequest arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StartDrownWakeup() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void InstantRespawnRoutine() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FinalizeKillPlayer() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EndDeathRoutine() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EndSwimmingDeathRoutine() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CheckFirstDeathRoutineNoPrompt() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void QuickKillPlayer() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetFinalDeath() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Collections.IEnumerator ResetPlayerFromHeal() {  return default!; }
    public partial class _DyingMpAudio_d__248 : global::Il2CppSystem.Object
    {
        public _DyingMpAudio_d__248(nint pointer) : base(pointer) { }
        public _DyingMpAudio_d__248() : base(global::System.IntPtr.Zero) { }
        public int __1__state;
        public global::PlayerStats __4__this;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
    }
    public partial class _MultiplayerRespawnWorker_d__260 : global::Il2CppSystem.Object
    {
        public _MultiplayerRespawnWorker_d__260(nint pointer) : base(pointer) { }
        public _MultiplayerRespawnWorker_d__260() : base(global::System.IntPtr.Zero) { }
        public global::PlayerStats __4__this;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
    }
    public partial class _ResetPlayerFromHeal_d__264 : global::Il2CppSystem.Object
    {
        public _ResetPlayerFromHeal_d__264(nint pointer) : base(pointer) { }
        public _ResetPlayerFromHeal_d__264() : base(global::System.IntPtr.Zero) { }
        public int __1__state;
        public global::PlayerStats __4__this;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
    }
    public enum DyingState
    {
        Alive,
        NotDying,
        Downed,
        FinalDeath,
        Dying,
        NONE,
        Healthy,
        None,
        Dead,
    }
}
