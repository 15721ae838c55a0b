// Stand-in for Assembly-CSharp (ForceLocalPosZero): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ForceLocalPosZero : global::Il2CppSystem.Object
{
    public ForceLocalPosZero(nint pointer) : base(pointer) { }
    public ForceLocalPosZero() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.Transform target;
    public global::UnityEngine.Transform tr;
}
