// Stand-in for Assembly-CSharp (VitalityStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class VitalityStat : global::Sons.StatSystem.Stat
{
    public VitalityStat(nint pointer) : base(pointer) { }
    public VitalityStat() : base(global::System.IntPtr.Zero) { }
}
