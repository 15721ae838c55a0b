// Stand-in for bolt (UdpChannelStreamer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class UdpChannelStreamer : global::Il2CppSystem.Object
{
    public UdpChannelStreamer(nint pointer) : base(pointer) { }
    public UdpChannelStreamer() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnBlockReceived(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> arg0, int arg1, int arg2) {  }
    public global::UdpKit.UdpStreamChannel Channel { get; set; }
    public global::UdpKit.UdpConnection Connection { get; set; }
}
