// Stand-in for Assembly-CSharp (StaminaStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StaminaStat : global::Sons.StatSystem.Stat
{
    public StaminaStat(nint pointer) : base(pointer) { }
    public StaminaStat() : base(global::System.IntPtr.Zero) { }
}
