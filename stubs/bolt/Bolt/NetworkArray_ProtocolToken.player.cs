// Stand-in for bolt (Bolt.NetworkArray_ProtocolToken): the player helper's members; plain, holds what is set.
#nullable disable
namespace Bolt
{
    public partial class NetworkArray_ProtocolToken
    {
        private readonly global::System.Collections.Generic.Dictionary<int, global::Bolt.IProtocolToken> _tokens = new();
        public global::Bolt.IProtocolToken this[int index]
        {
            get => _tokens.TryGetValue(index, out var token) ? token : null;
            set => _tokens[index] = value;
        }
    }
}
