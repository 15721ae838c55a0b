// Stand-in for Assembly-CSharp (Sons.StatSystem.HealthStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class HealthStat : global::Sons.StatSystem.Stat
    {
        public HealthStat(nint pointer) : base(pointer) { }
        public HealthStat() : base(global::System.IntPtr.Zero) { }
    }
}
