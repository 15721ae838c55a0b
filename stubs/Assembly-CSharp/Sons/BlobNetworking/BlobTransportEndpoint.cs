// Stand-in for Assembly-CSharp (Sons.BlobNetworking.BlobTransportEndpoint): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.BlobNetworking
{
    public partial class BlobTransportEndpoint : global::Il2CppSystem.Object
    {
        public BlobTransportEndpoint(nint pointer) : base(pointer) { }
        public BlobTransportEndpoint() : base(global::System.IntPtr.Zero) { }
    }
}
