// Stand-in for the game's install folder: the files the bootstrap looks for, plus the built Dortelio and stand-in assemblies.
using System.Text;

namespace GameHost;

/// <summary>
/// A game folder as the installed game and loader leave it: the game executable, its data folder
/// with the Unity version in globalgamemanagers, GameAssembly.dll, BepInEx/core with the
/// stand-ins (and the native Dobby stand-in), Dortelio/Runtime with the Dortelio assemblies, and the
/// Loader's BepInEx plugin folder BepInEx/plugins/OpenACAILoader with Dortelio.Loader.dll, which the
/// compatibility chainloader starts as the plugin com.solmerel.sotf.endnightloader.
/// </summary>
public sealed partial class GameFolder
{
    public const string ExecutableName = "SonsOfTheForest.exe";
    public const string ServerExecutableName = "SonsOfTheForestDS.exe";
    public const string UnityVersion = "2022.3.62f1";
    /// <summary>
    /// Where the bootstrap's reader takes the version from in globalgamemanagers (it tries 20, then 48).
    /// </summary>
    public const int UnityVersionOffset = 48;
    public const string LocalLibrarySource = "http://127.0.0.1/unity-libs/{VERSION}.zip";

    /// <summary>With server, the folder is the game's dedicated server.</summary>
    public GameFolder(string root, bool server = false)
    {
        Root = Path.GetFullPath(root);
        Server = server;
    }

    public string Root { get; }
    public bool Server { get; }
    public string ExecutablePath => Path.Combine(Root, Server ? ServerExecutableName : ExecutableName);
    public string DataPath => Path.Combine(Root, Path.GetFileNameWithoutExtension(ExecutablePath) + "_Data");
    public string BepInExCorePath => Path.Combine(Root, "BepInEx", "core");
    public string RuntimePath => Path.Combine(Root, "Dortelio", "Runtime");
    public string BootstrapPath => Path.Combine(RuntimePath, "Dortelio.Bootstrap.dll");
    /// <summary>
    /// The folder the bootstrap's resolvers probe and the preloader writes its hook state to; the
    /// native mode's direct core loads the Loader from Dortelio/Runtime instead.
    /// </summary>
    public string LoaderPluginPath => Path.Combine(Root, "BepInEx", "plugins", "OpenACAILoader");

    /// <summary>
    /// The payload that the build puts beside this assembly: payload/core and payload/Runtime.
    /// </summary>
    public static string DefaultPayload => Path.Combine(AppContext.BaseDirectory, "payload");

    /// <summary>
    /// Writes what is missing; files already there are kept.
    /// </summary>
    public GameFolder LayOut(string payload)
    {
        Directory.CreateDirectory(DataPath);
        WriteIfMissing(ExecutablePath, Encoding.ASCII.GetBytes("MZ"));
        WriteIfMissing(Path.Combine(Root, "GameAssembly.dll"), Encoding.ASCII.GetBytes("MZ"));
        byte[] managers = new byte[UnityVersionOffset + UnityVersion.Length + 1 + 16];
        Encoding.ASCII.GetBytes(UnityVersion).CopyTo(managers, UnityVersionOffset);
        WriteIfMissing(Path.Combine(DataPath, "globalgamemanagers"), managers);
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "plugins"));
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "patchers"));
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        // The stand-in game has no download host: the Unity base libraries come from BepInEx/unity-libs,
        // or from this local address.
        WriteIfMissing(Path.Combine(Root, "BepInEx", "config", "BepInEx.cfg"),
            Encoding.UTF8.GetBytes("[IL2CPP]\nUnityBaseLibrariesSource = " + LocalLibrarySource + "\n"));
        CopyAssemblies(Path.Combine(payload, "core"), BepInExCorePath);
        CopyAssemblies(Path.Combine(payload, "native"), BepInExCorePath, "dobby.*");
        CopyAssemblies(Path.Combine(payload, "Runtime"), RuntimePath);
        CopyAssemblies(Path.Combine(payload, "Runtime"), LoaderPluginPath, "Dortelio.Loader.dll");
        return this;
    }

    private static void WriteIfMissing(string path, byte[] content)
    {
        if (!File.Exists(path)) File.WriteAllBytes(path, content);
    }

    private static void CopyAssemblies(string from, string to, string pattern = "*.dll")
    {
        Directory.CreateDirectory(to);
        if (!Directory.Exists(from)) return;
        foreach (string file in Directory.EnumerateFiles(from, pattern))
        {
            string target = Path.Combine(to, Path.GetFileName(file));
            if (!File.Exists(target)) File.Copy(file, target);
        }
    }
}
