// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.RobbyClearOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class RobbyClearOrder : global::Il2CppSystem.Object
    {
        public RobbyClearOrder(nint pointer) : base(pointer) { }
        public RobbyClearOrder() : base(global::System.IntPtr.Zero) { }
    }
}
