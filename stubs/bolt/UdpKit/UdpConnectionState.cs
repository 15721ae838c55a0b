// Stand-in for bolt (UdpKit.UdpConnectionState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpConnectionState : global::Il2CppSystem.Object
    {
        public UdpConnectionState(nint pointer) : base(pointer) { }
        public UdpConnectionState() : base(global::System.IntPtr.Zero) { }
        public static object Connected { get; set; }
    }
}
