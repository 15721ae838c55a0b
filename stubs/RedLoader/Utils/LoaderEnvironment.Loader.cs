// Stand-in for RedLoader (RedLoader.Utils.LoaderEnvironment: mod data paths, loader version): only the members Dortelio calls.
using System.Reflection;

namespace RedLoader.Utils;

public static partial class LoaderEnvironment
{
    /// <summary>The RedLoader API version this stand-in provides.</summary>
    public static string RedloaderVersion => "0.9.0";

    /// <summary>Mods/_Blueprints: the GLTF blueprints the SDK loads at start; the loader makes the folder.</summary>
    public static string BlueprintDirectory => Directory.CreateDirectory(Path.Combine(ModsDirectory, "_Blueprints")).FullName;

    /// <summary>Mods/&lt;assembly name&gt;: the folder beside a mod's assembly that holds its data.</summary>
    public static PathObject GetModDataPath(Assembly assembly) => new PathObject(ModsDirectory) / (assembly.GetName().Name ?? "");

    public static PathObject GetModDataPath(ModBase mod) => GetModDataPath(mod.ModAssembly);
}
