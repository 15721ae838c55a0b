// Stand-in for bolt (Bolt.ReliabilityModes): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class ReliabilityModes : global::Il2CppSystem.Object
    {
        public ReliabilityModes(nint pointer) : base(pointer) { }
        public ReliabilityModes() : base(global::System.IntPtr.Zero) { }
        public static object ReliableOrdered { get; set; }
        public static object Unreliable { get; set; }
    }
}
