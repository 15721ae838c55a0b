using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.Jobs;

/// <summary>
/// From the start's process, the fixture mod calls the generated wrappers of the game folder's UnityEngine.CoreModule
/// against the game's runtime (the native stand-in): a params call whose null array the wrapper replaces by a runtime
/// array, and the GlobalKeyword value's constructor, method and static method after InteropNativeValueStorage's checks.
/// </summary>
public sealed class GeneratedInteropStartTests
{
    [Fact]
    public void AModsGeneratedParamsCallAndValueTypeCallsGoThroughTheRuntime()
    {
        using var run = new GameRun(interop: true).WithFixtures().Start();

        Assert.Equal("params: LogFormat returned\nvalue: Constructor True, Method True, StaticMethod True, get_name as static: " +
            "MissingMethodException: The mapped method is not the expected native method.; new GlobalKeyword, name null, Create null; " +
            "pins released True\n", File.ReadAllText(Path.Combine(run.ModFolder, "generated.log")));
    }
}
