// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Hook.INativeDetour): a native function hook.
using System.Reflection;

namespace RedLoader.Unity.IL2CPP.Hook;

public partial interface INativeDetour : IDisposable
{
    IntPtr OriginalMethodPtr { get; }
    IntPtr DetourMethodPtr { get; }
    IntPtr TrampolinePtr { get; }
    bool IsValid { get; }
    bool IsApplied { get; }
    void Apply();
    void Undo();
    void Free();
    MethodBase? GenerateTrampoline(MethodBase? signature = null);
    TDelegate? GenerateTrampoline<TDelegate>() where TDelegate : Delegate;
}
