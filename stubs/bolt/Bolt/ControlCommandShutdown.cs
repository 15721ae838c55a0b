// Stand-in for bolt (Bolt.ControlCommandShutdown): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class ControlCommandShutdown : global::Il2CppSystem.Object
    {
        public ControlCommandShutdown(nint pointer) : base(pointer) { }
        public ControlCommandShutdown() : base(global::System.IntPtr.Zero) { }
    }
}
