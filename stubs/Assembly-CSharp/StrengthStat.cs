// Stand-in for Assembly-CSharp (StrengthStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StrengthStat : global::Sons.StatSystem.Stat
{
    public StrengthStat(nint pointer) : base(pointer) { }
    public StrengthStat() : base(global::System.IntPtr.Zero) { }
}
