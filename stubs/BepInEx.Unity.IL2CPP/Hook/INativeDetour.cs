// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.Hook.INativeDetour): only the members Dortelio calls.
using System.Reflection;
using MonoMod.RuntimeDetour;

namespace BepInEx.Unity.IL2CPP.Hook;

/// <summary>
/// A detour of a native function. <see cref="Create"/> asks the host's provider
/// (Dortelio.Preloader's NativeDetourCompatibility, over Dobby or Funchook) to make one.
/// </summary>
public partial interface INativeDetour : IDisposable
{
    public enum DetourProvider
    {
        Default,
        Dobby,
        Funchook
    }

    nint OriginalMethodPtr { get; }

    nint DetourMethodPtr { get; }

    nint TrampolinePtr { get; }

    DetourConfig? Config { get; }

    bool IsValid { get; }

    bool IsApplied { get; }

    MethodBase GenerateTrampoline(MethodBase? signature = null);

    TDelegate GenerateTrampoline<TDelegate>() where TDelegate : Delegate;

    void Apply();

    void Undo();

    void Free();

    /// <summary>
    /// The provider enum is never read. Creation goes to Dortelio.Preloader, which must already be
    /// loaded; BepInEx builds the detour itself from its configured provider.
    /// </summary>
    public static INativeDetour Create(nint original, Delegate target)
    {
        var host = AppDomain.CurrentDomain.GetAssemblies()
                       .FirstOrDefault(assembly => assembly.GetName().Name == "Dortelio.Preloader")
                   ?? throw new InvalidOperationException("No native detour provider is loaded.");
        var create = host.GetType("Dortelio.Preloader.NativeDetourCompatibility", true)!
                         .GetMethod("Create", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, [typeof(nint), typeof(Delegate)])
                     ?? throw new MissingMethodException("Dortelio.Preloader.NativeDetourCompatibility", "Create");
        try
        {
            return (INativeDetour)create.Invoke(null, [original, target])!;
        }
        catch (TargetInvocationException exception) when (exception.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }
}
