// Stand-in for Assembly-CSharp (ThrownLogDamage): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ThrownLogDamage : global::Il2CppSystem.Object
{
    public ThrownLogDamage(nint pointer) : base(pointer) { }
    public ThrownLogDamage() : base(global::System.IntPtr.Zero) { }
}
