// Stand-in for Assembly-CSharp (CoopJoinDedicatedServerToken): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopJoinDedicatedServerToken : global::Bolt.IProtocolToken
{
    public CoopJoinDedicatedServerToken(nint pointer) : base(pointer) { }
    public CoopJoinDedicatedServerToken() : base(global::System.IntPtr.Zero) { }
}
