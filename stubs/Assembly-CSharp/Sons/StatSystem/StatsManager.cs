// Stand-in for Assembly-CSharp (Sons.StatSystem.StatsManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class StatsManager : global::Il2CppSystem.Object
    {
        public StatsManager(nint pointer) : base(pointer) { }
        public StatsManager() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.StatSystem.Stat> _stats;
        public global::Sons.StatSystem.StatOverrideSet _overrides;
    }
}
