using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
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
    private readonly MethodBase _detourSignature;
    private MethodBase? _trampolineMethod;

    private NativeDetourCompatibility(NativeDetour native, MethodBase detourSignature)
    {
        _native = native;
        _detourSignature = detourSignature;
    }

    internal static INativeDetour Create(nint original, Delegate target) => new NativeDetourCompatibility(NativeDetourFactory.Create(original, target), target.GetType().GetMethod("Invoke")!);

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
    /// Prepares the native trampoline and builds a method calling it from the first call's
    /// signature, or the detour delegate's when none is given; later signatures are ignored.
    /// </summary>
    public MethodBase GenerateTrampoline(MethodBase? signature = null)
    {
        lock (NativeDetourFactory.Sync)
        {
            _native.PrepareTrampoline();
            _trampolineMethod ??= CreateTrampolineProxy(signature ?? _detourSignature, _native.OriginalTrampoline);
            return _trampolineMethod;
        }
    }

    private static MethodBase CreateTrampolineProxy(MethodBase signature, nint trampoline)
    {
        Type returnType = signature is MethodInfo info ? info.ReturnType : typeof(void);
        // Only the parameters are taken, so a delegate's Invoke serves as the native signature.
        Type[] argTypes = Array.ConvertAll(signature.GetParameters(), parameter => parameter.ParameterType);

        var method = new DynamicMethod("Trampoline<" + signature.Name + ">", returnType, argTypes, typeof(NativeDetourCompatibility).Module, true);
        ILGenerator il = method.GetILGenerator();
        for (int i = 0; i < argTypes.Length; i++)
            il.Emit(OpCodes.Ldarg, (short)i);
        il.Emit(OpCodes.Ldc_I8, (long)trampoline);
        il.Emit(OpCodes.Conv_I);
        il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, returnType, argTypes);
        il.Emit(OpCodes.Ret);
        return method;
    }

    public TDelegate GenerateTrampoline<TDelegate>() where TDelegate : Delegate
        => _native.GenerateTrampoline<TDelegate>();

    public void Apply() => _native.Apply();
    /// <summary>
    /// An undo can free the native trampoline, so the method built over it is dropped as well.
    /// </summary>
    public void Undo()
    {
        lock (NativeDetourFactory.Sync)
        {
            _native.Undo();
            _trampolineMethod = null;
        }
    }
    public void Free() => Dispose();

    /// <summary>
    /// The cached trampoline method is cleared only after the native dispose succeeds. If the
    /// dispose throws, it is kept.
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
