// Stand-in for Assembly-CSharp (RobbyStayOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RobbyStayOrder : global::Il2CppSystem.Object
{
    public RobbyStayOrder(nint pointer) : base(pointer) { }
    public RobbyStayOrder() : base(global::System.IntPtr.Zero) { }
}
