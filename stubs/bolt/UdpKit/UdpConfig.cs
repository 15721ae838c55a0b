// Stand-in for bolt (UdpKit.UdpConfig): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpConfig : global::Il2CppSystem.Object
    {
        public UdpConfig(nint pointer) : base(pointer) { }
        public UdpConfig() : base(global::System.IntPtr.Zero) { }
        public bool AllowIncommingConnections { get; set; }
        public bool AutoAcceptIncommingConnections { get; set; }
        public int ConnectionLimit { get; set; }
        public long? ConnectionTimeout { get; set; }
    }
}
