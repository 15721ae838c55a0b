// Stand-in for Assembly-CSharp (OPENSTATE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class OPENSTATE : global::Il2CppSystem.Object
{
    public OPENSTATE(nint pointer) : base(pointer) { }
    public OPENSTATE() : base(global::System.IntPtr.Zero) { }
    public static global::OPENSTATE ERROR { get; set; }
    public static global::OPENSTATE READY { get; set; }
}
