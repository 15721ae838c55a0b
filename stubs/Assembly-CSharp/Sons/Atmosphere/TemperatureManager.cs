// Stand-in for Assembly-CSharp (Sons.Atmosphere.TemperatureManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Atmosphere
{
    public partial class TemperatureManager : global::UnityEngine.MonoBehaviour
    {
        public TemperatureManager(nint pointer) : base(pointer) { }
        public TemperatureManager() : base(global::System.IntPtr.Zero) { }
        public float _startingElevationForTemperatureDrop;
        public float _mountainPeakElevation;
        public float _mountainPeakTemperature;
        public float _minIndoorTemperature;
        public float _maxIndoorTemperature;
        public static global::Sons.Atmosphere.TemperatureManager _Instance_k__BackingField;
        public bool _minMaxValuesInitialized;
        public float _currentAmbientTemperature;
    }
}
