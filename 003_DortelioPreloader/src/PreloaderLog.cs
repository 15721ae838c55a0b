/*
 * Creates one shared BepInEx log source, named Preloader, when the class is first used.
 */
using BepInEx.Logging;

namespace Dortelio.Preloader;

internal static class PreloaderLog
{
	internal static readonly ManualLogSource Log = Logger.CreateLogSource("Preloader");
}
