// Stand-in for Assembly-CSharp (Vitals): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Vitals : global::UnityEngine.MonoBehaviour
{
    public Vitals(nint pointer) : base(pointer) { }
    public Vitals() : base(global::System.IntPtr.Zero) { }
    public bool _hasDied;
    public global::BreathingData LungBreathing { get; set; }
    public global::Sons.StatSystem.HealthStat _health;
    public int _lowHealthThreshold;
    public global::Sons.StatSystem.SicknessStat _sickness;
    public float _targetHealth;
    public global::Sons.StatSystem.StatsManager _statsManager;
    public global::StrengthStat _strength;
    public global::VitalityStat _vitality;
    public global::StaminaStat _stamina;
    public global::HydrationStat _hydration;
    public global::FullnessStat _fullness;
    public global::RestedStat _rested;
    public global::Sons.Items.Core.StatRecipe _activeCookingBuffRecipe;
    public global::Sons.Items.Core.StatRecipeDatabase _cookingRecipeDatabase;
    public float _hydrationDrainBuffModifier;
    public float _fullnessDrainBuffModifier;
    public float _restedDrainBuffModifier;
    public float _currentHydrationBuffFactor;
    public float _currentFullnessBuffFactor;
    public float _currentRestedBuffFactor;
    public float _lastCachedHydrationFactor;
    public float _lastCachedFullnessFactor;
    public float _lastCachedRestedFactor;
    public float _remainingCookingBuffTime;
    public float _strengthBoostModifier;
    public global::TemperatureStat _temperature;
    public bool _isCold;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AdjustStamina(float arg0) {  }
    public int _currentStrengthLevel;
    public int _maxStrengthLevel;
    public float _healthRegenColdModifierSurvivalNormal;
    public float _healthRegenColdModifierSurvivalHard;
    public float _healthRegenStatModifierSurvivalNormal;
    public float _healthRegenStatModifierSurvivalHard;
    public float _coldFactor;
    public float _hungryNotificationThreshold;
    public float _maxVitalityLostWhenFreezing;
    public global::Sons.StatSystem.StatOverrideSet _playerAwakeStatOverrides;
    public global::Sons.StatSystem.StatOverrideSet _playerAsleepStatOverrides;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ValidateStats() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void InitializeStats() {  }
    public float _startingHealth;
    public float _maxHealth;
    public float _sicknessNotificationThreshold;
    public float _requiredBaseStrengthPerLevel;
    public float _requiredCurrentStrengthPerLevel;
    public float _currentStrength;
    public float _increasedMeleeDamageModifierPerStrengthLevel;
    public float _increasedTreeDamageModifierPerStrengthLevel;
    public float _strengthGainedForLiftingLogs;
    public float _strengthGainedForLiftingStones;
    public int Length { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Awake() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Start() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public float SetHealth() {  return default!; }
    public global::Sons.StatSystem.ThirstSettings ThirstSettings { get; set; }
    public global::Sons.StatSystem.Stat Health { get; set; }
    public global::Sons.StatSystem.Stat Sickness { get; set; }
    public global::Sons.StatSystem.Stat Stamina { get; set; }
    public global::Sons.StatSystem.Stat Vitality { get; set; }
    public global::Sons.StatSystem.Stat Hydration { get; set; }
    public global::Sons.StatSystem.Stat Fullness { get; set; }
    public global::Sons.StatSystem.Stat Rested { get; set; }
    public global::Sons.StatSystem.Stat Strength { get; set; }
    public global::TemperatureStat Temperature { get; set; }
}
