using System.Reflection;
using System.Runtime.Loader;

namespace Dortelio.Tests.Loader;

/// <summary>
/// The core's start, as the chainloader adapter calls it, on the stand-in game. It runs in its own
/// load context (a fresh copy of the Loader and the stand-ins), since the start installs hooks and
/// state for the whole process once.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class LoaderStartTests
{
    private sealed class Isolated() : AssemblyLoadContext("loader-start", isCollectible: false)
    {
        protected override Assembly? Load(AssemblyName name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return File.Exists(path) && !name.Name!.StartsWith("xunit", StringComparison.Ordinal) ? LoadFromAssemblyPath(path) : null;
        }
    }

    [Fact]
    public void LoadRunsTheCoreOnceAndALaterCallReturnsQuietly()
    {
        var context = new Isolated();
        Type Type(string assembly, string name) => context.LoadFromAssemblyName(new AssemblyName(assembly)).GetType(name, throwOnError: true)!;
        string executable = Path.Combine(LoaderGame.Root, "SonsOfTheForestDS.exe");
        Type("BepInEx.Core", "BepInEx.Paths").GetMethod("SetExecutablePath")!.Invoke(null, [executable, null, null, null]);
        Type("RedLoader", "RedLoader.Utils.LoaderEnvironment").GetMethod("SetExecutablePath")!.Invoke(null, [executable, Array.Empty<string>()]);
        Type logType = Type("BepInEx.Core", "BepInEx.Logging.ManualLogSource");
        Type entry = Type("Dortelio.Loader", "Dortelio.Loader.RuntimeEntryPoint");
        MethodInfo load = entry.GetMethod("Load", BindingFlags.Static | BindingFlags.NonPublic)!;
        object log = Activator.CreateInstance(logType, "LoaderStartTests")!;

        load.Invoke(null, [log]);
        load.Invoke(null, [Activator.CreateInstance(logType, "second")]);

        Assert.True((bool)entry.GetProperty("StartupCompleted", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!);
        Assert.Same(log, entry.GetField("LogSource", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null));
    }
}
