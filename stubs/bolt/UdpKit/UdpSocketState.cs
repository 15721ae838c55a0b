// Stand-in for bolt (UdpKit.UdpSocketState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpSocketState : global::Il2CppSystem.Object
    {
        public UdpSocketState(nint pointer) : base(pointer) { }
        public UdpSocketState() : base(global::System.IntPtr.Zero) { }
        public static object DISCONNECTED { get; set; }
        public static object CONNECTED { get; set; }
        public static object Shutdown { get; set; }
        public static object Created { get; set; }
    }
}
