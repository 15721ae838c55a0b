using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using BepInEx.Unity.IL2CPP.Hook;
using Dortelio.Preloader;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The native detour factory behind the runtime invoke hook: it tries Dobby, then funchook, from
/// BepInEx/core. Neither native library is on this machine, so creation reports both as missing.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class NativeDetourTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh game folder, whose BepInEx/core holds no Dobby or funchook.
    /// </summary>
    private readonly PreloaderGame _game = new();

    private delegate void Callback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Add(int a, int b);

    [Fact]
    public void WithoutDobbyOrFunchookCreationFailsNamingBoth()
    {
        Callback callback = static () => { };

        // 0x1000 is nonzero, so argument checking passes and both providers are tried.
        var error = Assert.Throws<InvalidOperationException>(() => NativeDetourCompatibility.Create(0x1000, callback));

        Assert.StartsWith("No native detour provider is available. Dobby: ", error.Message);
        Assert.Contains("; Funchook: ", error.Message);
        var state = JsonSerializer.SerializeToElement(NativeDetourFactory.CreateState());
        Assert.False(state.GetProperty("availability").GetProperty("Dobby").GetBoolean());
        Assert.False(state.GetProperty("availability").GetProperty("Funchook").GetBoolean());
        Assert.StartsWith("Native detour create failed", state.GetProperty("lastError").GetString());
    }

    [Fact]
    public void AZeroTargetIsRejectedBeforeAnyProviderIsTried()
    {
        // The failure count is read before the call. An unchanged count afterwards shows no
        // provider attempt was made.
        var failures = JsonSerializer.SerializeToElement(NativeDetourFactory.CreateState()).GetProperty("failureCount").GetInt32();

        Assert.Throws<ArgumentOutOfRangeException>(() => NativeDetourCompatibility.Create(0, (Callback)(static () => { })));

        Assert.Equal(failures, JsonSerializer.SerializeToElement(NativeDetourFactory.CreateState()).GetProperty("failureCount").GetInt32());
    }

    [Fact]
    public void ATrampolineMethodBuiltFromASignatureRunsTheOriginalCode()
    {
        Add original = static (a, b) => a + b;
        nint originalCode = Marshal.GetFunctionPointerForDelegate(original);
        // A provider whose trampoline is the original code itself.
        var provider = new DobbyLibrary((nint target, nint replacement, out nint trampoline) => { trampoline = originalCode; return 0; }, static _ => 0, static _ => 0);
        // The constructor is non-public, so it is reached by reflection. The replacement returns
        // -1, so a result of 5 from 2 + 3 shows the trampoline ran, not the replacement.
        var detour = (INativeDetour)Activator.CreateInstance(typeof(NativeDetourCompatibility), BindingFlags.NonPublic | BindingFlags.Instance, null,
            [new NativeDetour(0x3000, (Add)(static (a, b) => -1), provider), typeof(Add).GetMethod("Invoke")!], null)!;
        try
        {
            Assert.Equal(5, detour.GenerateTrampoline(typeof(Add).GetMethod("Invoke")).Invoke(null, [2, 3]));
        }
        finally
        {
            detour.Dispose();
            // A pointer from GetFunctionPointerForDelegate does not keep its delegate alive, so
            // the delegate is held until the call is over.
            GC.KeepAlive(original);
        }
    }

    public void Dispose() => _game.Dispose();
}
