// Stand-in for Assembly-CSharp (Sons.Weather.ShapeGerstnerBatched): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weather
{
    public partial class ShapeGerstnerBatched : global::UnityEngine.MonoBehaviour
    {
        public ShapeGerstnerBatched(nint pointer) : base(pointer) { }
        public ShapeGerstnerBatched() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool SampleHeight(ref global::UnityEngine.Vector3 arg0, float arg1, ref float arg2) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool GetSurfaceVelocity(ref global::UnityEngine.Vector3 arg0, float arg1, ref global::UnityEngine.Vector3 arg2) {  return default!; }
        public global::Sons.Gameplay.DayCycle.OceanWaveSpectrum _spectrum;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _wavelengths;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _amplitudes;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _angleDegs;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _phases;
    }
}
