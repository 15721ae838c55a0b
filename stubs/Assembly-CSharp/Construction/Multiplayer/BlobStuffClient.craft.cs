// Stand-in for Assembly-CSharp (Construction.Multiplayer.BlobStuffClient): the blob wait the construction sync guard starts; no game logic.
#nullable disable
namespace Construction.Multiplayer
{
    public partial class BlobStuffClient
    {
        public void BeginWaitingForBlob() => IsWaitingForBlob = true;
    }
}
