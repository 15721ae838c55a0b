using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.World;

/// <summary>
/// The start's dedicated server hosts a world as the game's server does: the main scene loads with
/// its clock, weather and save manager, the host reads the world's day, and the admin's save command
/// over the TCP channel has the game write the world's save archive.
/// </summary>
public class ServerWorldStartTests
{
    [Fact]
    public void TheDedicatedServerHostsAWorldThatTheAdminSaves()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var run = new GameRun(interop: true, server: true).Start(("DORTELIO_HOST_PORT", port.ToString()),
            ("DORTELIO_HOST_TOKEN", "admin-token-0123456789"));

        Assert.Contains("GameHost: world hosted: scene SonsMain, clock at 1.08:00:00", run.Output);
        Assert.Contains("\"world\":{\"slot\":null,\"day\":1,", run.Output);
        string archive = Path.Combine(run.Game.Root, "Saves", "Multiplayer", "1", "SaveData.zip");
        Assert.Contains("GameHost: world save written: " + archive, run.Output);
        Assert.True(new FileInfo(archive).Length > 0);
    }
}
