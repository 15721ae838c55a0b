// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.KeyValuePair<TKey, TValue>): a key and its value.
namespace Il2CppSystem.Collections.Generic;

public partial class KeyValuePair<TKey, TValue> : Object
{
    public KeyValuePair(IntPtr pointer) : base(pointer)
    {
        Key = default!;
        Value = default!;
    }

    public KeyValuePair(TKey key, TValue value)
    {
        Key = key;
        Value = value;
    }

    public TKey Key { get; }

    public TValue Value { get; }
}
