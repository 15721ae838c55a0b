// Stand-in for bolt (Bolt.NetworkArray_ProtocolToken): the array's token slots, indexed below Length.
#nullable disable
namespace Bolt
{
    public partial class NetworkArray_ProtocolToken
    {
        private readonly global::System.Collections.Generic.Dictionary<int, global::Bolt.IProtocolToken> _tokens = new();

        public global::Bolt.IProtocolToken this[int index]
        {
            get => (uint)index < (uint)Length ? _tokens.GetValueOrDefault(index) : throw new global::System.IndexOutOfRangeException();
            set
            {
                if ((uint)index >= (uint)Length) throw new global::System.IndexOutOfRangeException();
                _tokens[index] = value;
            }
        }
    }
}
