using System.Diagnostics;
using System.Text.Json;
using GameHost;

namespace Dortelio.Tests.Bootstrap;

/// <summary>
/// One start of the stand-in game: a game folder in a temporary directory, and GameHost run on it
/// in a child process, so every start has its own process as in the game.
/// </summary>
internal sealed class GameRun : IDisposable
{
    private static readonly string[] ClearedVariables =
    {
        "SOLMEREL_BOOTSTRAP_MODE", "SOLMEREL_BOOTSTRAP_COMPATIBILITY_BRIDGE", "SOLMEREL_HARMONY_BACKEND",
        "SOLMEREL_MONOMOD_DMD_TYPE", "MONOMOD_DMD_TYPE", "DOORSTOP_PROCESS_PATH", "DOORSTOP_MANAGED_FOLDER_DIR",
        "DOORSTOP_DLL_SEARCH_DIRS", "DOORSTOP_INVOKE_DLL_PATH"
    };

    /// <summary>
    /// With interop, the folder also holds what interop generation reads, as GameHost lays out a fresh
    /// game; with server, it is the game's dedicated server.
    /// </summary>
    internal GameRun(bool interop = false, bool server = false)
    {
        Game = new GameFolder(Path.Combine(Path.GetTempPath(), "dortelio-game-" + Guid.NewGuid().ToString("N")), server)
            .LayOut(GameFolder.DefaultPayload);
        if (interop) Game.LayOutInterop(GameFolder.DefaultPayload);
    }

    internal GameFolder Game { get; }
    internal int ExitCode { get; private set; }
    internal string Output { get; private set; } = "";
    internal string TraceLog => File.ReadAllText(Path.Combine(Game.Root, "solmerel-bootstrap.log"));
    internal string PluginFolder => Path.Combine(Game.Root, "BepInEx", "plugins", "Fixture");
    internal string ModFolder => Path.Combine(Game.Root, "Dortelio", "Mods", "good");

    /// <summary>
    /// The folder the running Loader was loaded from: its assembly resolver searches there first.
    /// </summary>
    internal string LoaderFolder => State("openacai-loader-state.json").GetProperty("assemblyResolver")
        .GetProperty("searchDirectories")[0].GetProperty("path").GetString()!;

    /// <summary>
    /// Lays in the fixture BepInEx plugin (BepInEx/plugins/Fixture) and the fixture native mod
    /// (Dortelio/Mods/good, with its Load and Enable lifecycle).
    /// </summary>
    internal GameRun WithFixtures()
    {
        Directory.CreateDirectory(PluginFolder);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "BepInExPluginFixture.dll"), Path.Combine(PluginFolder, "BepInExPluginFixture.dll"));
        Directory.CreateDirectory(ModFolder);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "NativeModFixture.dll"), Path.Combine(ModFolder, "NativeModFixture.dll"));
        File.WriteAllText(Path.Combine(ModFolder, "openacai.mod.json"), """{"id":"fixture.good","version":"1.0.0","assembly":"NativeModFixture","entryType":"NativeModFixture.Mod","entryMethod":"Boot","lifecycle":"Load,Enable","lifecycleMethods":"Load=Load,Enable=Enable"}""");
        return this;
    }

    internal GameRun Start(params (string Name, string Value)[] environment)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameHost.dll"));
        start.ArgumentList.Add("--game");
        start.ArgumentList.Add(Game.Root);
        if (Game.Server) start.ArgumentList.Add("--server");
        foreach (string name in ClearedVariables) start.Environment.Remove(name);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using Process process = Process.Start(start)!;
        Task<string> error = process.StandardError.ReadToEndAsync();
        Output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        ExitCode = process.ExitCode;
        return this;
    }

    internal JsonElement State(string fileName) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Game.RuntimePath, fileName))).RootElement;

    internal JsonElement PreloaderState => State("openacai-il2cpp-preloader-state.json");

    internal string[] PhaseStatuses() =>
        PreloaderState.GetProperty("phases").EnumerateArray().Select(phase => phase.GetProperty("status").GetString()!).ToArray();

    internal string PhaseStatus(string name) =>
        PreloaderState.GetProperty("phases").EnumerateArray().Single(phase => phase.GetProperty("name").GetString() == name).GetProperty("status").GetString()!;

    internal void Move(string from, string to)
    {
        string target = Path.Combine(Game.Root, to);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(Path.Combine(Game.Root, from), target);
    }

    public void Dispose()
    {
        try { Directory.Delete(Game.Root, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
