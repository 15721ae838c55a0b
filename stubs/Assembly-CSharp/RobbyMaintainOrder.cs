// Stand-in for Assembly-CSharp (RobbyMaintainOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RobbyMaintainOrder : global::Il2CppSystem.Object
{
    public RobbyMaintainOrder(nint pointer) : base(pointer) { }
    public RobbyMaintainOrder() : base(global::System.IntPtr.Zero) { }
}
