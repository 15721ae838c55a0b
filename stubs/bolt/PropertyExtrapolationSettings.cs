// Stand-in for bolt (PropertyExtrapolationSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PropertyExtrapolationSettings : global::Il2CppSystem.Object
{
    public PropertyExtrapolationSettings(nint pointer) : base(pointer) { }
    public PropertyExtrapolationSettings() : base(global::System.IntPtr.Zero) { }
    public bool Enabled { get; set; }
    public int MaxFrames { get; set; }
    public float ErrorTolerance { get; set; }
    public float SnapMagnitude { get; set; }
    public global::Bolt.ExtrapolationVelocityModes VelocityMode { get; set; }
}
