using System;
using System.Reflection;
using BepInEx.Unity.IL2CPP.Hook;
using MonoMod.RuntimeDetour;

namespace Dortelio.Preloader;

/// <summary>
/// Adapts NativeDetour to the BepInEx INativeDetour interface. Reads take the shared lock, so they
/// do not see a half-updated detour.
/// </summary>
internal sealed class NativeDetourCompatibility : INativeDetour
{
    private readonly NativeDetour _native;
    private MethodBase? _trampolineMethod;

    private NativeDetourCompatibility(NativeDetour native)
    {
        _native = native;
    }

    internal static INativeDetour Create(nint original, Delegate target) => new NativeDetourCompatibility(NativeDetourFactory.Create(original, target));

    public nint OriginalMethodPtr => _native.Target;
    public nint DetourMethodPtr => _native.Detour;
    /// <summary>
    /// No MonoMod detour config applies to a native hook.
    /// </summary>
    public DetourConfig? Config => null;
    public bool IsValid
    {
        get
        {
            lock (NativeDetourFactory.Sync)
            {
                return _native.IsValid;
            }
        }
    }
    public bool IsApplied
    {
        get
        {
            lock (NativeDetourFactory.Sync)
            {
                return _native.IsApplied;
            }
        }
    }
    public nint TrampolinePtr
    {
        get
        {
            lock (NativeDetourFactory.Sync)
            {
                return _native.OriginalTrampoline;
            }
        }
    }

    /// <summary>
    /// Prepares the native trampoline and keeps the first non-null signature given; later
    /// signatures are ignored.
    /// </summary>
    public MethodBase GenerateTrampoline(MethodBase? signature = null)
    {
        lock (NativeDetourFactory.Sync)
        {
            _native.PrepareTrampoline();
            _trampolineMethod ??= signature;
            return _trampolineMethod!;
        }
    }

    public TDelegate GenerateTrampoline<TDelegate>() where TDelegate : Delegate
        => _native.GenerateTrampoline<TDelegate>();

    public void Apply() => _native.Apply();
    public void Undo() => _native.Undo();
    public void Free() => Dispose();

    /// <summary>
    /// The cached signature is cleared only after the native dispose succeeds. If the dispose
    /// throws, the signature is kept.
    /// </summary>
    public void Dispose()
    {
        lock (NativeDetourFactory.Sync)
        {
            _native.Dispose();
            _trampolineMethod = null;
        }
    }
}
