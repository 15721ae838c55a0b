// Stand-in for Assembly-CSharp (CoopConnectToken): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopConnectToken : global::Bolt.IProtocolToken
{
    public CoopConnectToken(nint pointer) : base(pointer) { }
    public CoopConnectToken() : base(global::System.IntPtr.Zero) { }
}
