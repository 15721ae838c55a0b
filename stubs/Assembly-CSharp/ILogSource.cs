// Stand-in for Assembly-CSharp (ILogSource): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ILogSource : global::Il2CppSystem.Object
{
    public ILogSource(nint pointer) : base(pointer) { }
    public ILogSource() : base(global::System.IntPtr.Zero) { }
}
