// Stand-in for Assembly-CSharp (Sons.StatSystem.SicknessStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class SicknessStat : global::Sons.StatSystem.Stat
    {
        public SicknessStat(nint pointer) : base(pointer) { }
        public SicknessStat() : base(global::System.IntPtr.Zero) { }
    }
}
