// Stand-in for bolt (Bolt.NetworkArray_ProtocolToken): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkArray_ProtocolToken : global::Il2CppSystem.Object
    {
        public NetworkArray_ProtocolToken(nint pointer) : base(pointer) { }
        public NetworkArray_ProtocolToken() : base(global::System.IntPtr.Zero) { }
        public int Length { get; set; }
    }
}
