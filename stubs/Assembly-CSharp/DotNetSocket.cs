// Stand-in for Assembly-CSharp (DotNetSocket): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DotNetSocket : global::Il2CppSystem.Object
{
    public DotNetSocket(nint pointer) : base(pointer) { }
    public DotNetSocket() : base(global::System.IntPtr.Zero) { }
}
