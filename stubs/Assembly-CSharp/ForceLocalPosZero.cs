// Stand-in for Assembly-CSharp (ForceLocalPosZero): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ForceLocalPosZero : global::Il2CppSystem.Object
{
    public ForceLocalPosZero(nint pointer) : base(pointer) { }
    public ForceLocalPosZero() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase target;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase tr;
}
