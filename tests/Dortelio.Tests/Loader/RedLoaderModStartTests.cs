using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.Loader;

/// <summary>A RedLoader-style mod laid into the game's Mods folder, loaded from the start.</summary>
public class RedLoaderModStartTests
{
    [Fact]
    public void TheSdksStartReachesTheModWhichOpensAScreenWithoutAnEventSystemOfItsOwnAndSeesTheSdkInitialized()
    {
        using var run = new GameRun(interop: true);
        string mods = LayIn(run);
        run.Start();

        Assert.Equal("OnSonsSceneInitialized TitleScene\nscreen opened\nOnSdkInitialized\n", File.ReadAllText(Path.Combine(mods, "events.log")));
    }

    /// <summary>Lays the fixture mod into the game's Mods folder, with its manifest; returns the folder.</summary>
    internal static string LayIn(GameRun run)
    {
        string mods = Path.Combine(run.Game.Root, "Mods");
        Directory.CreateDirectory(Path.Combine(mods, "RedFixture"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "RedLoaderModFixture.dll"), Path.Combine(mods, "RedFixture.dll"));
        File.WriteAllText(Path.Combine(mods, "RedFixture", "manifest.json"), """{"id":"fixture.red","name":"Red Fixture","version":"1.0.0","type":"Mod"}""");
        return mods;
    }
}
