// Stand-in for Assembly-CSharp (Sons.BlobNetworking.BlobTransport): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.BlobNetworking
{
    public partial class BlobTransport : global::Il2CppSystem.Object
    {
        public BlobTransport(nint pointer) : base(pointer) { }
        public BlobTransport() : base(global::System.IntPtr.Zero) { }
        public object _connectEp;
    }
}
