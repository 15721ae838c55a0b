// Stand-in for Assembly-CSharp (CoopKickToken): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopKickToken : global::Il2CppSystem.Object
{
    public CoopKickToken(nint pointer) : base(pointer) { }
    public CoopKickToken() : base(global::System.IntPtr.Zero) { }
    public bool Banned { get; set; }
}
