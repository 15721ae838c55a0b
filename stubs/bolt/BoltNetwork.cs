// Stand-in for bolt (BoltNetwork): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltNetwork : global::Il2CppSystem.Object
{
    public BoltNetwork(nint pointer) : base(pointer) { }
    public BoltNetwork() : base(global::System.IntPtr.Zero) { }
    /// <summary>
    /// Always null here; Bolt returns the entity with that id.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::BoltEntity FindEntity(global::Bolt.NetworkId arg0) {  return default!; }
    public static bool isServer;
    public static bool isClient;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::BoltEntity Instantiate(global::Bolt.PrefabId arg0, global::UnityEngine.Vector3 arg1, global::UnityEngine.Quaternion arg2) {  return default!; }
    public static bool isRunning;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::UdpKit.UdpChannelName CreateStreamChannel(string arg0, global::UdpKit.UdpChannelMode arg1, int arg2) {  return default!; }
    public static int frame;
    public static global::Il2CppSystem.Collections.Generic.IEnumerable<global::BoltConnection> clients;
    public static global::BoltConnection server;
    public static int serverFrame;
    public static bool isConnected;
    /// <summary>
    /// No-op here; Bolt destroys the entity's object.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Destroy(global::UnityEngine.GameObject arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Instantiate() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::BoltEntity Instantiate(global::UnityEngine.GameObject arg0, bool arg1, global::UnityEngine.Vector3 arg2, global::UnityEngine.Quaternion arg3) {  return default!; }
}
