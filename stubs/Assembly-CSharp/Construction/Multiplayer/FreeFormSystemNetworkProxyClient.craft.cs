// Stand-in for Assembly-CSharp (Construction.Multiplayer.FreeFormSystemNetworkProxyClient): the client proxy state the construction sync guard reads; plain fields, no game logic.
#nullable disable
namespace Construction.Multiplayer
{
    public partial class FreeFormSystemNetworkProxyClient
    {
        public global::Construction.Multiplayer.BlobStuffClient _blobStuff;
        public global::Construction.Multiplayer.NetworkCommandBatch _commandBatch;
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppSystem.Object> _commands;
        public global::Construction.ConstructionManager _constructionManager;

        public global::Construction.ConstructionManager GetOrFetchConstructionManager() => _constructionManager;
    }
}
