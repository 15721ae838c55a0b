// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.ServerStartTakingOrders): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class ServerStartTakingOrders : global::Il2CppSystem.Object
    {
        public ServerStartTakingOrders(nint pointer) : base(pointer) { }
        public ServerStartTakingOrders() : base(global::System.IntPtr.Zero) { }
    }
}
