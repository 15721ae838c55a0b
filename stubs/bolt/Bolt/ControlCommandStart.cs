// Stand-in for bolt (Bolt.ControlCommandStart): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class ControlCommandStart : global::Il2CppSystem.Object
    {
        public ControlCommandStart(nint pointer) : base(pointer) { }
        public ControlCommandStart() : base(global::System.IntPtr.Zero) { }
    }
}
