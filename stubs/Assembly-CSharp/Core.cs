// Stand-in for Assembly-CSharp (Core): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Core : global::Il2CppSystem.Object
{
    public Core(nint pointer) : base(pointer) { }
    public Core() : base(global::System.IntPtr.Zero) { }
}
