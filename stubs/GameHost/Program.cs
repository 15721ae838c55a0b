// Stand-in for the game process: lays out the game folder, lets the Doorstop host stand-in start Dortelio, then reports.
using System.Text.Json;

namespace GameHost;

public static partial class Program
{
    /// <summary>
    /// GameHost [--game DIR]. Without --game a fresh folder "Game" beside GameHost.dll is laid
    /// out; a given folder that already holds the game executable is used as it is, any other is
    /// laid out. Exit code 0 when Doorstop.Entrypoint.Start returned, 1 when it threw.
    /// </summary>
    public static int Main(string[] args)
    {
        int given = Array.IndexOf(args, "--game");
        string root = given >= 0 && given + 1 < args.Length ? args[given + 1] : Path.Combine(AppContext.BaseDirectory, "Game");
        if (given < 0 && Directory.Exists(root)) Directory.Delete(root, true);

        GameFolder game = new GameFolder(root);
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

        // The game's own part (first scene change, frames, quit) joins here once the chainloader's
        // runtime-invoke trigger and the loader are built.
        Report(game);
        return exitCode;
    }

    /// <summary>
    /// Prints the status of each state file the bootstrap wrote, and the preloader phases.
    /// </summary>
    private static void Report(GameFolder game)
    {
        Console.WriteLine("GameHost: trace log " + Path.Combine(game.Root, "solmerel-bootstrap.log"));
        foreach (string file in Directory.EnumerateFiles(game.RuntimePath, "*-state.json").Order())
        {
            using JsonDocument state = JsonDocument.Parse(File.ReadAllText(file));
            JsonElement document = state.RootElement;
            Console.WriteLine("GameHost: " + Path.GetFileName(file) + ": " + Text(document, "status") + Suffix(Text(document, "detail")));
            if (!document.TryGetProperty("phases", out JsonElement phases) || phases.ValueKind != JsonValueKind.Array) continue;
            foreach (JsonElement phase in phases.EnumerateArray())
                Console.WriteLine("GameHost:   " + Text(phase, "name") + ": " + Text(phase, "status") +
                    (Text(phase, "status") == "FAILED" ? Suffix(Text(phase, "exceptionType") + ": " + Text(phase, "detail")) : ""));
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) ? value.ToString() : "";

    private static string Suffix(string text) => text.Length == 0 ? "" : " (" + text + ")";
}
