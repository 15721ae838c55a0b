// Stand-in for Assembly-CSharp (VailStatsManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class VailStatsManager : global::UnityEngine.MonoBehaviour
{
    public VailStatsManager(nint pointer) : base(pointer) { }
    public VailStatsManager() : base(global::System.IntPtr.Zero) { }
    public global::Sons.StatSystem.StatsManager _statsManager;
}
