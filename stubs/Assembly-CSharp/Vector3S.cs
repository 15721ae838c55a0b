// Stand-in for Assembly-CSharp (Vector3S): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Vector3S : global::Il2CppSystem.Object
{
    public Vector3S(nint pointer) : base(pointer) { }
    public Vector3S() : base(global::System.IntPtr.Zero) { }
}
