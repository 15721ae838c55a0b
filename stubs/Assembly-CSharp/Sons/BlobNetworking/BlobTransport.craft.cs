// Stand-in for Assembly-CSharp (Sons.BlobNetworking.BlobTransport): whether the transport is the connecting client; plain fields, no game logic.
#nullable disable
namespace Sons.BlobNetworking
{
    public partial class BlobTransport
    {
        public bool IsConnectClient { get; set; }
    }
}
