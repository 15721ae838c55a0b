// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Il2CppInteropManager): only the members Dortelio calls.
using System.Reflection;
using RedLoader.Utils;

namespace RedLoader.Unity.IL2CPP;

/// <summary>The generated interop assemblies, in the loader's "Game" folder.</summary>
public static partial class Il2CppInteropManager
{
    public static string InteropAssemblyDirectory => Path.Combine(LoaderEnvironment.LoaderDirectory, "Game");

    /// <summary>Loads every interop assembly up front, so later type lookups find them.</summary>
    public static void PreloadInteropAssemblies()
    {
        if (!Directory.Exists(InteropAssemblyDirectory)) return;
        foreach (string path in Directory.EnumerateFiles(InteropAssemblyDirectory, "*.dll"))
        {
            try { Assembly.LoadFrom(path); }
            catch (BadImageFormatException) { }
        }
    }
}
