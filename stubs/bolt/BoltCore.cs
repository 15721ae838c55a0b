// Stand-in for bolt (BoltCore): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltCore : global::Il2CppSystem.Object
{
    public BoltCore(nint pointer) : base(pointer) { }
    public BoltCore() : base(global::System.IntPtr.Zero) { }
    public static global::UdpKit.UdpSocket _udpSocket;
    public static global::BoltDoubleList<global::BoltConnection> _connections = new();
    public static global::IPrefabPool PrefabPool { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Detach(global::BoltEntity arg0, object arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Destroy(global::BoltEntity arg0, object arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void BeginStart(global::Bolt.ControlCommandStart arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void BeginShutdown(global::Bolt.ControlCommandShutdown arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void ShutdownImmediate() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Udp_PacketDelivered(global::UdpEvent arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Udp_PacketLost(global::UdpEvent arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Poll() {  }
    /// <summary>
    /// Always null in this stub; Bolt finds the entity by its network id.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Bolt.Entity FindEntity(global::Bolt.NetworkId id) {  return default!; }
}
