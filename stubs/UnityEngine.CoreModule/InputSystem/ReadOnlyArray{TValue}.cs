// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.Utilities.ReadOnlyArray<TValue>): a read-only view of an array.
using System.Collections;

namespace UnityEngine.InputSystem.Utilities;

public partial struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
{
    private readonly TValue[]? _array;

    public ReadOnlyArray(TValue[]? array)
    {
        _array = array;
    }

    public int Count => _array?.Length ?? 0;

    public TValue this[int index] => _array![index];

    public TValue[] ToArray() => _array?.ToArray() ?? System.Array.Empty<TValue>();

    public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? System.Array.Empty<TValue>())).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
