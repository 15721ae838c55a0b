// Stand-in for Assembly-CSharp (HalfStairsStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HalfStairsStructure : global::Il2CppSystem.Object
{
    public HalfStairsStructure(nint pointer) : base(pointer) { }
    public HalfStairsStructure() : base(global::System.IntPtr.Zero) { }
}
