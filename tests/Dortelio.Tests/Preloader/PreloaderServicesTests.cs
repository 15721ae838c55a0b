using System.Text.Json;
using BepInEx.Configuration;
using Dortelio.Preloader;
using Il2CppInterop.Runtime;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// One life of the process-wide PreloaderServices in this test process, in the bootstrap's order:
/// the GameAssembly resolver, interop initialization from a validated output, assembly patching,
/// the interop preload and the runtime invoke hook. The services exist once per process, so the
/// fixture runs the phases once and each test checks one of them.
/// </summary>
public sealed class PreloaderServicesRun : IDisposable
{
    private readonly PreloaderGame _game = new();

    public PreloaderServicesRun()
    {
        // This file never exists, so the first GameAssembly import fails, and its error names the
        // path.
        GameAssembly = Path.Combine(_game.Root, "NoSuchGameAssembly.so");
        // Set before the services are created, so the resolver reads this path.
        Environment.SetEnvironmentVariable("BEPINEX_GAME_ASSEMBLY_PATH", GameAssembly);
        Library = PreloaderGame.UniqueName("ServicesLibrary");
        TestAssemblies.InteropOutput(_game.Interop, Library);
        TestAssemblies.Patcher(BepInEx.Paths.PatcherPluginPath, PreloaderGame.UniqueName("ServicesPatcher"), "test.services",
            Library + ".dll", "AddedForServices");
        // With updates off, the existing output is validated and used, not generated.
        ConfigFile.CoreConfig.Bind("IL2CPP", "UpdateInteropAssemblies", true).Value = false;
        // The instance is shared by the whole process, so every phase below runs only once.
        Services = (PreloaderServices)PreloaderServices.GetSharedInstance();

        // Patching before interop initialization is expected to throw.
        PatchingBeforeInitialization = Record(Services.RunAssemblyPatchers);
        Services.InstallGameAssemblyResolver();
        // The second install must not throw.
        Services.InstallGameAssemblyResolver();
        // The first native call goes through the resolver installed above.
        GameAssemblyImport = Record(() => IL2CPP.il2cpp_domain_get());
        // Initialization succeeds here, then the preload throws because patching has not run yet.
        PreloadBeforePatching = Record(() => { Services.InitializeInterop(); Services.PreloadInteropAssemblies(); });
        Services.RunAssemblyPatchers();
        // Patching a second time is expected to throw.
        SecondPatching = Record(Services.RunAssemblyPatchers);
        Services.PreloadInteropAssemblies();
        // With no detour provider, preparing the hook throws.
        RuntimeInvokeHook = Record(() => Services.PrepareRuntimeInvokeHook(0x3000, (Action)(static () => { }), out _, out _));
        // The state is captured once, after every phase has run.
        State = JsonDocument.Parse(Services.CreateStateJson()).RootElement;
    }

    internal PreloaderServices Services { get; }
    internal string GameAssembly { get; }
    internal string Library { get; }
    internal Exception? PatchingBeforeInitialization { get; }
    internal Exception? GameAssemblyImport { get; }
    internal Exception? PreloadBeforePatching { get; }
    internal Exception? SecondPatching { get; }
    internal Exception? RuntimeInvokeHook { get; }
    internal JsonElement State { get; }

    private static Exception? Record(Action action)
    {
        try
        {
            action();
            return null;
        }
        catch (Exception error)
        {
            return error;
        }
    }

    public void Dispose()
    {
        // Cleared so later tests in this process do not resolve the missing file.
        Environment.SetEnvironmentVariable("BEPINEX_GAME_ASSEMBLY_PATH", null);
        _game.Dispose();
    }
}

[Collection(ProcessCollection.Name)]
public sealed class PreloaderServicesTests(PreloaderServicesRun run) : IClassFixture<PreloaderServicesRun>
{
    [Fact]
    public void GameAssemblyImportsLoadTheConfiguredGameAssembly()
    {
        Assert.NotNull(run.GameAssemblyImport);
        Assert.Contains(run.GameAssembly, run.GameAssemblyImport!.ToString());
        Assert.True(run.State.GetProperty("nativeDllResolverInstalled").GetBoolean());
    }

    [Fact]
    public void InteropStartsFromTheValidatedOutput()
    {
        Assert.IsType<InvalidOperationException>(run.PatchingBeforeInitialization);
        Assert.Equal("ready", run.State.GetProperty("initialization").GetString());
        Assert.Equal("updates-disabled", run.State.GetProperty("generation").GetProperty("status").GetString());
        Assert.True(run.State.GetProperty("managedAssemblyResolverInstalled").GetBoolean());
        Assert.True(Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime.Instance.Started);
    }

    [Fact]
    public void PatchingRunsOnceOverTheInteropAssemblies()
    {
        Assert.IsType<InvalidOperationException>(run.SecondPatching);
        var patching = run.State.GetProperty("assemblyPatching");
        Assert.Equal("completed", patching.GetProperty("status").GetString());
        Assert.Equal(1, patching.GetProperty("appliedPatchCount").GetInt32());
        var patched = AppDomain.CurrentDomain.GetAssemblies().Single(assembly => assembly.GetName().Name == run.Library);
        Assert.NotNull(patched.GetType("AddedForServices"));
    }

    [Fact]
    public void PreloadLoadsEveryInteropAssemblyAfterPatching()
    {
        Assert.IsType<InvalidOperationException>(run.PreloadBeforePatching);
        Assert.Equal("completed", run.State.GetProperty("preload").GetString());
        Assert.Equal(3, run.State.GetProperty("preloadedAssemblies").GetInt32());
        Assert.Equal(0, run.State.GetProperty("preloadFailures").GetInt32());
    }

    [Fact]
    public void RuntimeInvokeHookNeedsADetourProvider()
    {
        Assert.IsType<InvalidOperationException>(run.RuntimeInvokeHook);
        Assert.StartsWith("No native detour provider is available.", run.RuntimeInvokeHook!.Message);
    }
}
