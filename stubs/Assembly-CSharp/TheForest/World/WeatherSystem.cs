// Stand-in for Assembly-CSharp (TheForest.World.WeatherSystem): only the members Dortelio calls; plain fields (the cloud state and rain type behind their properties), a forced rain rolled; no game logic.
#nullable disable
namespace TheForest.World
{
    public partial class WeatherSystem : global::UnityEngine.MonoBehaviour
    {
        public WeatherSystem(nint pointer) : base(pointer) { }
        public WeatherSystem() : base() { }
        public static global::TheForest.World.WeatherSystem Instance { get; set; }
        /// <summary>Rain of the forced type is rolled and clouds grow toward it; the clear type (0) leaves the sky idle.</summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ForceRain(int arg0) { RainDiceRoll = arg0; _cloudState = arg0 == 0 ? 0 : 1; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::UnityEngine.Object GetRainTypes() => _rainTypesCache;
        public global::Il2CppSystem.Collections.Generic.List<global::TheForest.World.WeatherSystemWetnessOverride> _wetnessOverrides;
        public float _wetnessCurrent;
        public int _cloudState;
        public bool _isSnowing;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _rainIntensities;
        public int _currentRainType;
        public static global::UnityEngine.Object _rainTypesCache;
        public float _triggerSnowAtDepth;
        public bool _rainBlocked;
        public global::UnityEngine.MonoBehaviour _cloudManager;
        public int RainDiceRoll { get; set; }
        public global::TimeOfDay _rainStartTime;
        public float _activeRainDurationSeconds;
        public float _baseTimeToWaitBeforeCheckingForRain;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ShouldSnow(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateEnvironmentWetness() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AddWetnessOverride(global::TheForest.World.WeatherSystemWetnessOverride arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoveWetnessOverride(global::TheForest.World.WeatherSystemWetnessOverride arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StartRaining(global::TheForest.World.WeatherSystem.RainType arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StopRaining() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CheckForRainToSnow() {  }
        public bool IsSnowing { get => _isSnowing; [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] set => _isSnowing = value; }
        public int CurrentRainType { get => _currentRainType; set => _currentRainType = value; }
        public int CloudStateValue { get => _cloudState; set => _cloudState = value; }
        public partial class RainType : global::Il2CppSystem.Object
        {
            public RainType(nint pointer) : base(pointer) { }
            public RainType() : base(global::System.IntPtr.Zero) { }
        }
    }
}
