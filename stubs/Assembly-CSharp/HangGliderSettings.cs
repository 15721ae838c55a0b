// Stand-in for Assembly-CSharp (HangGliderSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HangGliderSettings : global::UnityEngine.MonoBehaviour
{
    public HangGliderSettings(nint pointer) : base(pointer) { }
    public HangGliderSettings() : base(global::System.IntPtr.Zero) { }
    public float MinMaxPitch { get; set; }
    public float MinMaxTilt { get; set; }
    public float InitialUplift { get; set; }
    public float HeadingInputRate { get; set; }
    public float PitchInputRate { get; set; }
    public float TiltInputRate { get; set; }
    public global::UnityEngine.AnimationCurve ShapedPitchFactorCurve { get; set; }
    public float BaseDownPitchForce { get; set; }
    public float ConstantDownForce { get; set; }
    public float UpPitchDownForce { get; set; }
    public float ConstantForwardForce { get; set; }
    public float HeightFromGroundDisconnect { get; set; }
    public global::UnityEngine.LayerMask ObstacleLayers { get; set; }
    public float TiltRotationScale { get; set; }
    public float VelocityFade { get; set; }
    public float HeadingFade { get; set; }
    public float ForwardMomentumFade { get; set; }
    public float TiltFade { get; set; }
}
