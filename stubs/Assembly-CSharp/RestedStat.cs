// Stand-in for Assembly-CSharp (RestedStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RestedStat : global::Sons.StatSystem.Stat
{
    public RestedStat(nint pointer) : base(pointer) { }
    public RestedStat() : base(global::System.IntPtr.Zero) { }
}
