// Stand-in for bolt (PropertyInterpolationSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PropertyInterpolationSettings : global::Il2CppSystem.Object
{
    public PropertyInterpolationSettings(nint pointer) : base(pointer) { }
    public PropertyInterpolationSettings() : base(global::System.IntPtr.Zero) { }
    public bool Enabled { get; set; }
    public float SnapMagnitude { get; set; }
}
