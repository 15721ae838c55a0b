// Stand-in for the game process: lays out the game folder, lets the Doorstop host stand-in start Dortelio, then reports.
using System.Text.Json;

namespace GameHost;

public static partial class Program
{
    /// <summary>
    /// GameHost [--game DIR] [--server]. Without --game a fresh folder "Game" beside GameHost.dll is
    /// laid out; a given folder that already holds the game executable is used as it is, any other is
    /// laid out. With --server the game is its dedicated server. Exit code 0 when Doorstop.Entrypoint.Start returned and the game's part ran, 1 when
    /// either threw.
    /// </summary>
    public static int Main(string[] args)
    {
        int given = Array.IndexOf(args, "--game");
        string root = given >= 0 && given + 1 < args.Length ? args[given + 1] : Path.Combine(AppContext.BaseDirectory, "Game");
        if (given < 0 && Directory.Exists(root)) Directory.Delete(root, true);

        GameFolder game = new GameFolder(root, args.Contains("--server"));
        // The server admin's token, read before the loader takes it out of the environment.
        string? token = Environment.GetEnvironmentVariable("DORTELIO_HOST_TOKEN");
        if (!File.Exists(game.ExecutablePath)) game.LayOut(GameFolder.DefaultPayload).LayOutInterop(GameFolder.DefaultPayload);
        Console.WriteLine("GameHost: game folder " + game.Root);
        DoorstopHost.SetEnvironment(game);
        int exitCode = 0;
        try
        {
            DoorstopHost.Start();
            Console.WriteLine("GameHost: Doorstop.Entrypoint.Start returned.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("GameHost: Doorstop.Entrypoint.Start failed: " + ex.GetType().FullName + ": " + ex.Message);
            exitCode = 1;
        }

        // The game's own part: the first scene change, frames, a console and a chat line, the quit.
        if (exitCode == 0)
        {
            try
            {
                GamePlay.Run(token);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GameHost: the game failed: " + ex.GetType().FullName + ": " + ex.Message);
                exitCode = 1;
            }
        }
        Report(game);
        return exitCode;
    }

    /// <summary>
    /// Prints the status of each state file the bootstrap and the loader wrote, and the preloader phases.
    /// </summary>
    private static void Report(GameFolder game)
    {
        Console.WriteLine("GameHost: trace log " + Path.Combine(game.Root, "solmerel-bootstrap.log"));
        foreach (string file in Directory.EnumerateFiles(game.RuntimePath, "*-state.json").Order())
        {
            using JsonDocument state = JsonDocument.Parse(File.ReadAllText(file));
            JsonElement document = state.RootElement;
            // The loader's state file carries no status, only its startup error (null once the loader started).
            Console.WriteLine("GameHost: " + Path.GetFileName(file) + ": " + (document.TryGetProperty("status", out _)
                ? Text(document, "status") + Suffix(Text(document, "detail"))
                : "startupError: " + (Text(document, "startupError") is { Length: > 0 } error ? error : "none")));
            if (!document.TryGetProperty("phases", out JsonElement phases) || phases.ValueKind != JsonValueKind.Array) continue;
            foreach (JsonElement phase in phases.EnumerateArray())
                Console.WriteLine("GameHost:   " + Text(phase, "name") + ": " + Text(phase, "status") +
                    (Text(phase, "status") == "FAILED" ? Suffix(Text(phase, "exceptionType") + ": " + Text(phase, "detail")) : ""));
        }
        ReportPluginStart(game);
    }

    /// <summary>
    /// Prints how far the plugin start got: the IL2CPP hook state the preloader writes, the plugins
    /// the BepInEx IL2CPP chainloader holds, and whether the Dortelio loader is in the process.
    /// </summary>
    private static void ReportPluginStart(GameFolder game)
    {
        string adapterState = Path.Combine(game.RuntimePath, "openacai-il2cpp-chainloader-state.json");
        if (!File.Exists(adapterState)) return;
        using (JsonDocument adapter = JsonDocument.Parse(File.ReadAllText(adapterState)))
        {
            JsonElement document = adapter.RootElement;
            Console.WriteLine("GameHost: chainloader adapter: " + (Text(document, "openAcaiDirectCoreInvocationExecuted") == "True" ? "direct core executed"
                : Text(document, "openAcaiDirectCoreInvocationArmed") == "True" ? "direct core armed"
                : "BepInEx IL2CPP chainloader fallback" + Suffix(Text(document, "chainloaderPortPlanDetail"))));
            // The hook state file where the adapter names it, else where the preloader wrote it.
            string named = Text(document, "runtimeInvokeHookStateFile");
            string? hookState = File.Exists(named) ? named : Directory.EnumerateFiles(Path.Combine(game.Root, "BepInEx", "plugins"),
                "*il2cpp-hook-state.json", SearchOption.AllDirectories).FirstOrDefault();
            if (hookState != null) ReportHookState(hookState, named);
        }
        Type? chainloader = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => assembly.GetName().Name == "BepInEx.Unity.IL2CPP")?.GetType("BepInEx.Unity.IL2CPP.IL2CPPChainloader");
        object? instance = chainloader?.GetProperty("Instance")?.GetValue(null);
        var plugins = instance?.GetType().GetProperty("Plugins")?.GetValue(instance) as System.Collections.IDictionary;
        Console.WriteLine("GameHost: IL2CPP chainloader: " + (instance == null ? "none" : "plugins loaded: " + (plugins?.Count ?? 0) +
            (plugins is { Count: > 0 } ? Suffix(string.Join(", ", plugins.Keys.Cast<object>())) : "")));
        // One line a loaded copy of the Loader, with the file it came from.
        string[] loaders = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.GetName().Name == "Dortelio.Loader")
            .Select(assembly => assembly.Location).ToArray();
        foreach (string location in loaders) Console.WriteLine("GameHost: Dortelio.Loader loaded from " + location);
        if (loaders.Length == 0) Console.WriteLine("GameHost: Dortelio.Loader not loaded");
    }

    private static void ReportHookState(string hookState, string named)
    {
        using JsonDocument state = JsonDocument.Parse(File.ReadAllText(hookState));
        Console.WriteLine("GameHost: " + Path.GetRelativePath(Path.GetDirectoryName(Path.GetDirectoryName(hookState))!, hookState) + ": " +
            Text(state.RootElement, "status") + Suffix(Text(state.RootElement, "detail")) +
            ", chainloader executed: " + Text(state.RootElement, "chainloaderExecuted") +
            (hookState == named ? "" : " (the adapter names " + named + ")"));
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) ? value.ToString() : "";

    private static string Suffix(string text) => text.Length == 0 ? "" : " (" + text + ")";
}
