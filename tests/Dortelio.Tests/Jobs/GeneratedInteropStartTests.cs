using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.Jobs;

/// <summary>
/// From the start's process, the fixture mod calls the generated wrappers of the game folder's UnityEngine.CoreModule
/// against the game's runtime (the native stand-in): a params call whose null array the wrapper replaces by a runtime
/// array, and the GlobalKeyword value's constructor and get_name through the adapters that the restored engine bodies
/// reach, after InteropNativeValueStorage's checks.
/// </summary>
public sealed class GeneratedInteropStartTests
{
    [Fact]
    public void AModsGeneratedParamsCallAndValueTypeCallsGoThroughTheRuntime()
    {
        using var run = new GameRun(interop: true).WithFixtures().Start();

        Assert.Equal("params: LogFormat returned\nvalue: constructor checked True, get_name checked True; NameOf null, name null; " +
            "pins released True\n", File.ReadAllText(Path.Combine(run.ModFolder, "generated.log")));
    }
}
