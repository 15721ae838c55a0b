// Stand-in for Assembly-CSharp (RobbyBuildOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RobbyBuildOrder : global::Il2CppSystem.Object
{
    public RobbyBuildOrder(nint pointer) : base(pointer) { }
    public RobbyBuildOrder() : base(global::System.IntPtr.Zero) { }
}
