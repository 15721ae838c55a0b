// Stand-in for Assembly-CSharp (FreeWireConnectorChange): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeWireConnectorChange : global::Bolt.Event
{
    public FreeWireConnectorChange(nint pointer) : base(pointer) { }
    static FreeWireConnectorChange() => global::NativeGameClass.Register<FreeWireConnectorChange>();
    public FreeWireConnectorChange() : base(global::NativeGameClass.New<FreeWireConnectorChange>()) { }
}
