using System.Reflection;
using System.Runtime.Loader;
using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.World;

/// <summary>
/// This test assembly and the game's stand-ins loaded once more beside a laid-out game folder's native
/// runtime stand-in (its GameAssembly), as InteropWrapperTests loads the wrappers: there the game's event
/// classes are the runtime's and an event the game creates is a native object. A scenario is a static
/// method of this assembly run in that copy; it takes and hands back only framework values.
/// </summary>
internal sealed class NativeGameWorld : AssemblyLoadContext
{
    private static readonly Lazy<NativeGameWorld> World = new(() =>
    {
        var game = new GameRun(interop: true);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => game.Dispose();
        return new NativeGameWorld(game.Game.Root);
    });

    /// <summary>The test framework and the patching libraries stay those of the test process.</summary>
    private static readonly string[] Shared = ["xunit", "0Harmony", "MonoMod", "Mono.Cecil"];

    private readonly string _root;

    private NativeGameWorld(string root) : base("native-game") => _root = root;

    internal static T Run<T>(Type type, string scenario, params object[] arguments) =>
        (T)World.Value.LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName!, true)!
            .GetMethod(scenario, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, arguments)!;

    /// <summary>
    /// Each copy gets a module version id of its own: Harmony finds a patch method again by its module's
    /// id, so a copy under the test process's id would stand in for the test process's patches.
    /// </summary>
    protected override Assembly? Load(AssemblyName name)
    {
        string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
        if (Shared.Any(name.Name!.StartsWith) || !File.Exists(path)) return null;
        byte[] image = File.ReadAllBytes(path);
        using (var reader = new System.Reflection.PortableExecutable.PEReader(new MemoryStream(image)))
        {
            var metadata = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(reader);
            byte[] id = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
            Guid.NewGuid().ToByteArray().CopyTo(image, image.AsSpan().IndexOf(id));
        }
        return LoadFromStream(new MemoryStream(image));
    }

    protected override IntPtr LoadUnmanagedDll(string name) =>
        name == "GameAssembly" ? LoadUnmanagedDllFromPath(Path.Combine(_root, "GameAssembly.so")) : IntPtr.Zero;
}
