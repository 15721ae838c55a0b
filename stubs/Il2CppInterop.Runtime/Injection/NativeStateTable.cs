// Stand-in for Il2CppInterop.Runtime fork (state kept beside native objects): helper of the Native*State stand-ins.
using System.Collections.Concurrent;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>Values of restored fields that the game's native objects have no room for, keyed by object pointer and slot.</summary>
internal sealed partial class NativeStateTable
{
    private readonly ConcurrentDictionary<(IntPtr, string, int), object?> _values = new();

    internal T? Get<T>(Il2CppObjectBase owner, string slot, int index = -1) =>
        _values.TryGetValue((Owner(owner), slot, index), out var value) && value is T typed ? typed : default;

    internal void Set<T>(Il2CppObjectBase owner, string slot, T value, int index = -1) =>
        _values[(Owner(owner), slot, index)] = value;

    private static IntPtr Owner(Il2CppObjectBase owner) => (owner ?? throw new ArgumentNullException(nameof(owner))).Pointer;
}
