// Stand-in for UnityEngine.CoreModule (the engine's returned arrays): an interop array over a managed copy.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>The array the engine hands back from GetComponents, FindObjectsOfType and the like.</summary>
internal sealed partial class EngineArray<T> : Il2CppArrayBase<T>
{
    public EngineArray(IEnumerable<T> items) : base(items.ToArray())
    {
    }
}
