// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.RobbyStayOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class RobbyStayOrder : global::Il2CppSystem.Object
    {
        public RobbyStayOrder(nint pointer) : base(pointer) { }
        public RobbyStayOrder() : base(global::System.IntPtr.Zero) { }
    }
}
