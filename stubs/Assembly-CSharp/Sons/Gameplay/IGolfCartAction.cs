// Stand-in for Assembly-CSharp (Sons.Gameplay.IGolfCartAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class IGolfCartAction : global::Il2CppSystem.Object
    {
        public IGolfCartAction(nint pointer) : base(pointer) { }
        public IGolfCartAction() : base(global::System.IntPtr.Zero) { }
    }
}
