// Stand-in for Assembly-CSharp (debugCommand): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class debugCommand : global::Bolt.Event
{
    public debugCommand(nint pointer) : base(pointer) { }
    public debugCommand() : base(global::System.IntPtr.Zero) { }
    public string input;
    public string input2;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GettargetNetworkIdValue() { return targetNetworkId; }
    public global::Bolt.NetworkId targetNetworkId { get; set; }
}
