// Stand-in for bolt (UdpKit.Platform.ILogSource): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit.Platform
{
    public partial class ILogSource : global::Il2CppSystem.Object
    {
        public ILogSource(nint pointer) : base(pointer) { }
        public ILogSource() : base(global::System.IntPtr.Zero) { }
    }
}
