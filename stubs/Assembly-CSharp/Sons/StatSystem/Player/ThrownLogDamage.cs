// Stand-in for Assembly-CSharp (Sons.StatSystem.Player.ThrownLogDamage): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem.Player
{
    public partial class ThrownLogDamage : global::Il2CppSystem.Object
    {
        public ThrownLogDamage(nint pointer) : base(pointer) { }
        public ThrownLogDamage() : base(global::System.IntPtr.Zero) { }
    }
}
