// Stand-in for Assembly-CSharp (WallStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WallStructure : global::Il2CppSystem.Object
{
    public WallStructure(nint pointer) : base(pointer) { }
    public WallStructure() : base(global::System.IntPtr.Zero) { }
}
