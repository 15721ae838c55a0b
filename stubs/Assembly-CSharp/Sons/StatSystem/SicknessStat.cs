// Stand-in for Assembly-CSharp (Sons.StatSystem.SicknessStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class SicknessStat : global::Il2CppSystem.Object
    {
        public SicknessStat(nint pointer) : base(pointer) { }
        public SicknessStat() : base(global::System.IntPtr.Zero) { }
    }
}
