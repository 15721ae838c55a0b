// Stand-in for Assembly-CSharp (OceanWaveSpectrum): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class OceanWaveSpectrum : global::UnityEngine.MonoBehaviour
{
    public OceanWaveSpectrum(nint pointer) : base(pointer) { }
    public OceanWaveSpectrum() : base(global::System.IntPtr.Zero) { }
    public float _gravityScale;
}
