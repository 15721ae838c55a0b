// Stand-in for Assembly-CSharp (FullnessStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FullnessStat : global::Sons.StatSystem.Stat
{
    public FullnessStat(nint pointer) : base(pointer) { }
    public FullnessStat() : base(global::System.IntPtr.Zero) { }
}
