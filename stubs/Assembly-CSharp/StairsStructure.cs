// Stand-in for Assembly-CSharp (StairsStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StairsStructure : global::Il2CppSystem.Object
{
    public StairsStructure(nint pointer) : base(pointer) { }
    public StairsStructure() : base(global::System.IntPtr.Zero) { }
}
