// Stand-in for Assembly-CSharp (Sons.Gameplay.DayCycle.OceanWaveSpectrum): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.DayCycle
{
    public partial class OceanWaveSpectrum : global::UnityEngine.MonoBehaviour
    {
        public OceanWaveSpectrum(nint pointer) : base(pointer) { }
        public OceanWaveSpectrum() : base(global::System.IntPtr.Zero) { }
        public float _gravityScale;
    }
}
