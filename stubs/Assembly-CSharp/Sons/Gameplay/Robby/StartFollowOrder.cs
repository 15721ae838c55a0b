// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.StartFollowOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class StartFollowOrder : global::Il2CppSystem.Object
    {
        public StartFollowOrder(nint pointer) : base(pointer) { }
        public StartFollowOrder() : base(global::System.IntPtr.Zero) { }
    }
}
