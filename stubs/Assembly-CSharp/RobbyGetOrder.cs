// Stand-in for Assembly-CSharp (RobbyGetOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RobbyGetOrder : global::Il2CppSystem.Object
{
    public RobbyGetOrder(nint pointer) : base(pointer) { }
    public RobbyGetOrder() : base(global::System.IntPtr.Zero) { }
}
