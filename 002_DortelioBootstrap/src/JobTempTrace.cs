namespace Dortelio.Bootstrap;

/// <summary>
/// Early trace hook of the native start, called once the game root, the runtime folder and the
/// bootstrap trace are known. Nothing else in the bootstrap names what it should capture, so it
/// only records where this start runs.
/// </summary>
internal static class JobTempTrace
{
    internal static void Initialize(string gameRoot, string runtimeDirectory, Action<string> trace)
    {
        trace?.Invoke("Dortelio bootstrap trace started; game root " + gameRoot + ", runtime directory " + runtimeDirectory + ".");
    }
}
