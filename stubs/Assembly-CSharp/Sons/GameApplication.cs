// Stand-in for Assembly-CSharp (Sons.GameApplication): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons
{
    public partial class GameApplication : global::Il2CppSystem.Object
    {
        public GameApplication(nint pointer) : base(pointer) { }
        public GameApplication() : base(global::System.IntPtr.Zero) { }
    }
}
