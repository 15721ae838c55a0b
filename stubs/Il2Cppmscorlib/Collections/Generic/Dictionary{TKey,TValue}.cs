// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue>): a wrapped dictionary over a managed one.
namespace Il2CppSystem.Collections.Generic;

public partial class Dictionary<TKey, TValue> : Object, System.Collections.Generic.IEnumerable<KeyValuePair<TKey, TValue>>
    where TKey : notnull
{
    /// <summary>
    /// Items live only here, so a dictionary wrapped from a pointer starts empty, unlike the
    /// runtime's.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

    public Dictionary(IntPtr pointer) : base(pointer)
    {
    }

    public Dictionary()
    {
    }

    public int Count => _items.Count;

    public int _count => _items.Count;

    /// <summary>Bumped on every change, as the runtime's private field is.</summary>
    public int _version { get; private set; }

    public TValue this[TKey key]
    {
        get => _items[key];
        set
        {
            _items[key] = value;
            _version++;
        }
    }

    public System.Collections.Generic.Dictionary<TKey, TValue>.KeyCollection Keys => _items.Keys;

    public System.Collections.Generic.Dictionary<TKey, TValue>.ValueCollection Values => _items.Values;

    public void Add(TKey key, TValue value)
    {
        _version++;
        _items.Add(key, value);
    }

    public bool TryAdd(TKey key, TValue value)
    {
        _version++;
        return _items.TryAdd(key, value);
    }

    public bool Remove(TKey key)
    {
        _version++;
        return _items.Remove(key);
    }

    public bool ContainsKey(TKey key) => _items.ContainsKey(key);

    public bool ContainsValue(TValue value) => _items.ContainsValue(value);

    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value!);

    public void Clear()
    {
        _version++;
        _items.Clear();
    }

    public Enumerator GetEnumerator() =>
        new(_items.Select(p => new KeyValuePair<TKey, TValue>(p.Key, p.Value)).GetEnumerator());

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
