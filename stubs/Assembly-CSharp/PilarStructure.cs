// Stand-in for Assembly-CSharp (PilarStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PilarStructure : global::Il2CppSystem.Object
{
    public PilarStructure(nint pointer) : base(pointer) { }
    public PilarStructure() : base(global::System.IntPtr.Zero) { }
}
