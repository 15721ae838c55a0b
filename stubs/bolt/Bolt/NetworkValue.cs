// Stand-in for bolt (Bolt.NetworkValue): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkValue : global::Il2CppSystem.Object
    {
        public NetworkValue(nint pointer) : base(pointer) { }
        public NetworkValue() : base(global::System.IntPtr.Zero) { }
        public static object Int0 { get; set; }
        public static object Bool { get; set; }
        public static object Float0 { get; set; }
        public static object Float1 { get; set; }
    }
}
