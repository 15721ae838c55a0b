namespace Dortelio.Loader;

/// <summary>
/// The console's in-game overlay, started, ticked and stopped by the runtime driver next to
/// RuntimeConsole. The first commit holds nothing the overlay draws or reads, so it only keeps
/// whether it is running.
/// </summary>
internal static class ConsoleOverlay
{
    internal static bool Running { get; private set; }

    internal static void Initialize() => Running = true;

    internal static void Update()
    {
    }

    internal static void Shutdown() => Running = false;
}
