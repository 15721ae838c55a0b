// Stand-in for bolt (Bolt.NetworkPropertyInfo): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkPropertyInfo : global::Il2CppSystem.Object
    {
        public NetworkPropertyInfo(nint pointer) : base(pointer) { }
        public NetworkPropertyInfo() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OffsetObjects() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Property() {  }
    }
}
