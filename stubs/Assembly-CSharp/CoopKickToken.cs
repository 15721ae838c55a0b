// Stand-in for Assembly-CSharp (CoopKickToken): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopKickToken : global::Bolt.IProtocolToken
{
    public CoopKickToken(nint pointer) : base(pointer) { }
    public CoopKickToken() : base(global::System.IntPtr.Zero) { }
    public bool Banned { get; set; }
}
