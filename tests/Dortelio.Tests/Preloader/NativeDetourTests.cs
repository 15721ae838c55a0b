using System.Text.Json;
using Dortelio.Preloader;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The native detour factory behind the runtime invoke hook: it tries Dobby, then funchook, from
/// BepInEx/core. Neither native library is on this machine, so creation reports both as missing.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class NativeDetourTests : IDisposable
{
    private readonly PreloaderGame _game = new();

    private delegate void Callback();

    [Fact]
    public void WithoutDobbyOrFunchookCreationFailsNamingBoth()
    {
        Callback callback = static () => { };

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
        var failures = JsonSerializer.SerializeToElement(NativeDetourFactory.CreateState()).GetProperty("failureCount").GetInt32();

        Assert.Throws<ArgumentOutOfRangeException>(() => NativeDetourCompatibility.Create(0, (Callback)(static () => { })));

        Assert.Equal(failures, JsonSerializer.SerializeToElement(NativeDetourFactory.CreateState()).GetProperty("failureCount").GetInt32());
    }

    public void Dispose() => _game.Dispose();
}
