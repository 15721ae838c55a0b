// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.RunOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class RunOrder : global::Il2CppSystem.Object
    {
        public RunOrder(nint pointer) : base(pointer) { }
        public RunOrder() : base(global::System.IntPtr.Zero) { }
    }
}
