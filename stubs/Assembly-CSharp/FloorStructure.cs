// Stand-in for Assembly-CSharp (FloorStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FloorStructure : global::Il2CppSystem.Object
{
    public FloorStructure(nint pointer) : base(pointer) { }
    public FloorStructure() : base(global::System.IntPtr.Zero) { }
}
