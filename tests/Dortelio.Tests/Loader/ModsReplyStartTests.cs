using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.Loader;

/// <summary>The console's `mods` reply on the dedicated server, from the start, for mods the Loader refused.</summary>
public class ModsReplyStartTests
{
    [Fact]
    public void ModsThatFailedToLoadAreListedAsFailedWithTheirError()
    {
        using var run = new GameRun(interop: true, server: true);
        string needy = Path.Combine(run.Game.Root, "Dortelio", "Mods", "needy");
        Directory.CreateDirectory(needy);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "NativeModFixture.dll"), Path.Combine(needy, "NativeModFixture.dll"));
        File.WriteAllText(Path.Combine(needy, "openacai.mod.json"), """{"id":"fixture.needy","name":"Needy","version":"1.0.0","assembly":"NativeModFixture","entryType":"NativeModFixture.Mod","entryMethod":"Boot","dortelioDependencies":{"schemaVersion":1,"required":[{"id":"fixture.absent","version":"1.0.0"}]}}""");
        RedLoaderModStartTests.LayIn(run);
        run.Start();

        // A native mod refused for a missing dependency, and a client RedLoader mod refused on the server.
        Assert.Contains("Needy 1.0.0 · openacai-mod · failed · startup validation: Required native mod 'fixture.absent'", run.Output);
        Assert.Contains("Red Fixture 1.0.0 · redloader-mod · failed · Mod RedFixture is a client mod", run.Output);
    }
}
