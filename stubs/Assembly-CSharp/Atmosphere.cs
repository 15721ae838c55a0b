// Stand-in for Assembly-CSharp (Atmosphere): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Atmosphere : global::Il2CppSystem.Object
{
    public Atmosphere(nint pointer) : base(pointer) { }
    public Atmosphere() : base(global::System.IntPtr.Zero) { }
}
