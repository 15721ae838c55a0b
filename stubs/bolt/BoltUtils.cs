// Stand-in for bolt (BoltUtils): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltUtils : global::Il2CppSystem.Object
{
    public BoltUtils(nint pointer) : base(pointer) { }
    public BoltUtils() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadEntity(global::Bolt.Entity arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Bolt.Entity ReadEntity() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Bolt.Entity ReadEntity(global::UdpKit.UdpPacket arg0) {  return default!; }
}
