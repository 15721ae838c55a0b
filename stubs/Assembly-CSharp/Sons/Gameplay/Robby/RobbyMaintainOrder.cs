// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.RobbyMaintainOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class RobbyMaintainOrder : global::Il2CppSystem.Object
    {
        public RobbyMaintainOrder(nint pointer) : base(pointer) { }
        public RobbyMaintainOrder() : base(global::System.IntPtr.Zero) { }
    }
}
