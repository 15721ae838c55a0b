// Stand-in for bolt (UdpKit.UdpChannelName): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpChannelName : global::Il2CppSystem.Object
    {
        public UdpChannelName(nint pointer) : base(pointer) { }
        public UdpChannelName() : base(global::System.IntPtr.Zero) { }
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
