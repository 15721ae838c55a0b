// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.OnGiveOrderServer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class OnGiveOrderServer : global::Il2CppSystem.Object
    {
        public OnGiveOrderServer(nint pointer) : base(pointer) { }
        public OnGiveOrderServer() : base(global::System.IntPtr.Zero) { }
    }
}
