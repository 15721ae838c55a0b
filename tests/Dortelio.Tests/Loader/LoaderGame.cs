using Mono.Cecil;

namespace Dortelio.Tests.Loader;

/// <summary>
/// One game folder for all Loader tests, laid out once: the Loader resolves its paths (LoaderPaths,
/// Host) once per process. It holds a RedLoader mod and library, BepInEx plugins (FixturePlugins.dll:
/// "fixture.plugin", and "fixture.dependent" that needs an absent plugin), a non-plugin dll, and native
/// Dortelio mods: "good" (hooks Boot, Load, Enable), "needy" (requires a mod nobody installed),
/// "shadowed" (another assembly of the same identity is already loaded) and "broken" (its manifest is
/// not JSON).
/// </summary>
internal static class LoaderGame
{
    internal static readonly string Root = Create();

    internal static string NativeMods => Path.Combine(Root, "Dortelio", "Mods");

    internal static string GoodHooksLog => Path.Combine(NativeMods, "good", "hooks.log");

    internal static string PluginsLog => Path.Combine(Root, "BepInEx", "plugins", "Fixture", "loaded.log");

    private static string Create()
    {
        string root = Path.Combine(Path.GetTempPath(), "dortelio-loader-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
        // A dedicated server's executable, so the host (and its TCP channel) is on.
        string executable = Path.Combine(root, "SonsOfTheForestDS.exe");
        File.WriteAllBytes(executable, []);
        BepInEx.Paths.SetExecutablePath(executable);
        RedLoader.Utils.LoaderEnvironment.SetExecutablePath(executable, []);
        // In the game the preloader has run before the Loader, so its assembly (which the fixture mod
        // references) is already loaded, whichever test runs first.
        _ = typeof(Dortelio.Preloader.InteropGenericValueSupport).Assembly;

        string fixture = Path.Combine(AppContext.BaseDirectory, "NativeModFixture.dll");
        Write(root, "Mods/RedFoo/manifest.json", """{"id":"RedFoo","name":"Red Foo","version":"1.0.0","author":"Tester","type":"Mod"}""");
        Copy(fixture, root, "Mods/RedFoo.dll", "RedFoo");
        Write(root, "Libs/SharedLib/manifest.json", """{"id":"SharedLib","version":"2.0.0","type":"Library"}""");
        Copy(fixture, root, "Libs/SharedLib.dll", "SharedLib");
        Copy(fixture, root, "BepInEx/plugins/SomePlugin/SomePlugin.dll", "SomePlugin");
        Copy(Path.Combine(AppContext.BaseDirectory, "BepInExPluginFixture.dll"), root, "BepInEx/plugins/Fixture/FixturePlugins.dll", "FixturePlugins");
        Write(root, "Dortelio/Mods/good/openacai.mod.json",
            """{"id":"fixture.good","name":"Good","version":"1.0.0","assembly":"GoodMod","entryType":"NativeModFixture.Mod","entryMethod":"Boot","lifecycle":"Load,Enable","lifecycleMethods":"Load=Load,Enable=Enable"}""");
        Copy(fixture, root, "Dortelio/Mods/good/GoodMod.dll", "GoodMod");
        // The test process already resolves NativeModFixture from its own folder, so this package's
        // copy is not the assembly the runtime would bind.
        Write(root, "Dortelio/Mods/shadowed/openacai.mod.json",
            """{"id":"fixture.shadowed","version":"1.0.0","assembly":"NativeModFixture","entryType":"NativeModFixture.Mod","entryMethod":"Boot"}""");
        Copy(fixture, root, "Dortelio/Mods/shadowed/NativeModFixture.dll", null);
        Write(root, "Dortelio/Mods/needy/openacai.mod.json",
            """{"id":"fixture.needy","name":"Needy","version":"1.0.0","assembly":"NeedyMod","entryType":"NativeModFixture.Mod","entryMethod":"Boot","dortelioDependencies":{"schemaVersion":1,"required":[{"id":"fixture.absent","version":"1.0.0"}]}}""");
        Copy(fixture, root, "Dortelio/Mods/needy/NeedyMod.dll", "NeedyMod");
        Write(root, "Dortelio/Mods/broken/openacai.mod.json", "{ this is not json");
        return root;
    }

    private static void Write(string root, string relative, string text)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Copies the fixture mod, renamed to another assembly when a name is given.</summary>
    private static void Copy(string fixture, string root, string relative, string? assemblyName)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (assemblyName == null)
        {
            File.Copy(fixture, path);
            return;
        }
        using var assembly = AssemblyDefinition.ReadAssembly(fixture);
        assembly.Name.Name = assemblyName;
        assembly.MainModule.Name = assemblyName + ".dll";
        assembly.MainModule.Mvid = Guid.NewGuid();
        assembly.Write(path);
    }
}
