// Stand-in for Assembly-CSharp (RobbyOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RobbyOrder : global::Il2CppSystem.Object
{
    public RobbyOrder(nint pointer) : base(pointer) { }
    public RobbyOrder() : base(global::System.IntPtr.Zero) { }
}
