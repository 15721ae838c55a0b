// Stand-in for Assembly-CSharp (FreeWireConnectorChange): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeWireConnectorChange : global::Il2CppSystem.Object
{
    public FreeWireConnectorChange(nint pointer) : base(pointer) { }
    public FreeWireConnectorChange() : base(global::System.IntPtr.Zero) { }
}
