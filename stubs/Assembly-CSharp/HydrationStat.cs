// Stand-in for Assembly-CSharp (HydrationStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HydrationStat : global::Sons.StatSystem.Stat
{
    public HydrationStat(nint pointer) : base(pointer) { }
    public HydrationStat() : base(global::System.IntPtr.Zero) { }
}
