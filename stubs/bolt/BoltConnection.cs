// Stand-in for bolt (BoltConnection): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltConnection : global::Il2CppSystem.Object
{
    public BoltConnection(nint pointer) : base(pointer) { }
    public BoltConnection() : base() { }
    public uint ConnectionId { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StreamBytes(global::UdpKit.UdpChannelName arg0, global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> arg1) {  }
    public global::UdpKit.UdpConnection _udp;
    public global::Il2CppSystem.Object UserData { get; set; }
    /// <summary>
    /// Empty in this stub; in Bolt, Disconnect closes the connection to the remote end.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Disconnect() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Disconnect(global::Bolt.IProtocolToken arg0) {  }
    public global::Il2CppSystem.Object DisconnectToken { get; set; }
    public int _remoteFrameActual;
    public int _remoteFrameEstimated;
    public int _remoteFrameDiff;
    public int _packetsReceived;
    public global::Bolt.EntityChannel _entityChannel;
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::BoltChannel> _channels;
    public int? RemoteFrame { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PacketReceived(global::UdpKit.UdpPacket udpPacket) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Send() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PacketDelivered(global::Bolt.Packet packet) {  }
    public global::Bolt.IProtocolToken ConnectToken { get; set; }
    public int BitsPerSecondIn { get; set; }
    public int BitsPerSecondOut { get; set; }
}
