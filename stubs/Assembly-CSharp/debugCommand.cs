// Stand-in for Assembly-CSharp (debugCommand): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class debugCommand : global::Bolt.Event
{
    public debugCommand(nint pointer) : base(pointer) { }
    static debugCommand() => global::NativeGameClass.Register<debugCommand>();
    public debugCommand() : base(global::NativeGameClass.New<debugCommand>()) { }
    public string input;
    public string input2;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GettargetNetworkIdValue() { return targetNetworkId; }
    public global::Bolt.NetworkId targetNetworkId { get; set; }
}
