// Stand-in for bolt (Bolt.NetworkPropertyInfo): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkPropertyInfo : global::Il2CppSystem.Object
    {
        public NetworkPropertyInfo(nint pointer) : base(pointer) { }
        public NetworkPropertyInfo() : base(global::System.IntPtr.Zero) { }
        public static object OffsetObjects { get; set; }
        public static object Property { get; set; }
    }
}
