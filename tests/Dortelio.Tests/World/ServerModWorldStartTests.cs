using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.World;

/// <summary>
/// On the start's dedicated server, the fixture mod acts on the hosted world once its scene is
/// initialized: the time API refuses a bad hour and sets a good one, the world's clock reads it back,
/// and the autosave it asks for has the game write the world's save archive; heavy rain it asks for is
/// read back from the world's weather, and a role it stores from the world's role data.
/// </summary>
public class ServerModWorldStartTests
{
    [Fact]
    public void AModSetsTheServerWorldsTimeAndSavesIt()
    {
        using var run = new GameRun(interop: true, server: true).WithFixtures().Start();

        string world = File.ReadAllText(Path.Combine(run.ModFolder, "world.log"));
        Assert.Equal("time 25:00: InvalidTime\ntime 18:30: Ready\nclock: 1.18:30:00\nsave: Queued\n", world);
        Assert.True(new FileInfo(Path.Combine(run.Game.Root, "Saves", "Multiplayer", "1", "SaveData.zip")).Length > 0, run.Output);
    }

    [Fact]
    public void AModSetsHeavyRainAndAStoredRoleOnTheHostedWorldAndReadsThemBack()
    {
        using var run = new GameRun(interop: true, server: true).WithFixtures().Start();

        Assert.Equal("rain: Requested\nweather: Heavy GrowingClouds\nrole: Updated\nstored: Admin\n",
            File.ReadAllText(Path.Combine(run.ModFolder, "rules.log")));
    }
}
