// Stand-in for Assembly-CSharp (Sons.BlobNetworking.BlobTransport): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.BlobNetworking
{
    public partial class BlobTransport : global::Il2CppSystem.Object
    {
        public BlobTransport(nint pointer) : base(pointer) { }
        public BlobTransport() : base(global::System.IntPtr.Zero) { }
        public object _connectEp;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ProcessBlock(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> arg0, global::Sons.BlobNetworking.BlobTransportEndpoint arg1) {  }
    }
}
