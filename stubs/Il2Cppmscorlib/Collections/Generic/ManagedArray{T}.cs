// Stand-in for Il2Cppmscorlib (the runtime arrays behind the wrapped collections): an interop array over a managed copy.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem.Collections.Generic;

/// <summary>A snapshot of a collection's backing store, as its private array fields read.</summary>
internal sealed partial class ManagedArray<T> : Il2CppArrayBase<T>
{
    public ManagedArray(T[] items) : base(items)
    {
    }
}
