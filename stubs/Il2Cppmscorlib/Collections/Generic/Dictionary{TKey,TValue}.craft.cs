// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue>.Enumerator): the runtime's enumerator object over the pairs.
namespace Il2CppSystem.Collections.Generic;

public partial class Dictionary<TKey, TValue>
{
    System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TValue>> System.Collections.Generic.IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() =>
        GetEnumerator();

    public partial class Enumerator : Object, System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TValue>> _pairs;

        internal Enumerator(System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TValue>> pairs)
        {
            _pairs = pairs;
        }

        public KeyValuePair<TKey, TValue> Current => _pairs.Current;

        object System.Collections.IEnumerator.Current => _pairs.Current;

        public bool MoveNext() => _pairs.MoveNext();

        public void Reset() => _pairs.Reset();

        public void Dispose() => _pairs.Dispose();
    }
}
