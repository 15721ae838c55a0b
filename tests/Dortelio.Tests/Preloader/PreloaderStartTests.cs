using System.Text.Json;
using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The preloader's services as the start runs them (stubs/GameHost in its own process): logging,
/// the GameAssembly resolver, interop initialization and assembly patching. The bootstrap writes
/// the services' state into its preloader state file.
/// </summary>
public sealed class PreloaderStartTests : IDisposable
{
    private readonly GameRun _run = new();

    private string BepInExRoot => Path.Combine(_run.Game.Root, "BepInEx");

    /// <summary>
    /// The bootstrap stores the services' state under this key.
    /// </summary>
    private JsonElement Services => _run.PreloaderState.GetProperty("interopServices");

    private void Configure(string settings) =>
        File.WriteAllText(Path.Combine(BepInExRoot, "config", "BepInEx.cfg"), "[IL2CPP]\n" + settings + "\n");

    [Fact]
    public void StartUsesTheExistingInteropOutputAndPatchesIt()
    {
        TestAssemblies.InteropOutput(Path.Combine(BepInExRoot, "interop"), "PatchedLibrary");
        Configure("UpdateInteropAssemblies = false");
        TestAssemblies.Patcher(Path.Combine(BepInExRoot, "patchers"), "StartPatcher", "test.start", "PatchedLibrary.dll", "AddedAtStart");

        _run.Start();

        Assert.Equal("ready", Services.GetProperty("initialization").GetString());
        Assert.Equal("updates-disabled", Services.GetProperty("generation").GetProperty("status").GetString());
        Assert.True(Services.GetProperty("nativeDllResolverInstalled").GetBoolean());
        Assert.True(Services.GetProperty("managedAssemblyResolverInstalled").GetBoolean());
        var patching = Services.GetProperty("assemblyPatching");
        Assert.Equal("completed", patching.GetProperty("status").GetString());
        // One patcher, one applied patch and one loaded assembly.
        Assert.Equal((1, 1, 1), (patching.GetProperty("patcherCount").GetInt32(),
            patching.GetProperty("appliedPatchCount").GetInt32(), patching.GetProperty("loadedAssemblyCount").GetInt32()));
        // A count above 0 shows the buffered events were replayed.
        Assert.True(Services.GetProperty("logging").GetProperty("replayedEvents").GetInt32() > 0);
    }

    [Fact]
    public void ChainloaderHookStateReportsTheUnloadableGameAssembly()
    {
        TestAssemblies.InteropOutput(Path.Combine(BepInExRoot, "interop"));
        Configure("UpdateInteropAssemblies = false");

        _run.Start();

        // The hook records its state in its own file under plugins.
        var hook = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(BepInExRoot, "plugins", "OpenACAILoader", "openacai-il2cpp-hook-state.json"))).RootElement;
        Assert.Equal("game-assembly-missing", hook.GetProperty("status").GetString());
        Assert.False(hook.GetProperty("runtimeInvokePatched").GetBoolean());
        Assert.False(hook.GetProperty("chainloaderExecutionStarted").GetBoolean());
    }

    [Fact]
    public void TheCompatibilityChainloaderOpensTheBepInExLogOutput()
    {
        TestAssemblies.InteropOutput(Path.Combine(BepInExRoot, "interop"));
        Configure("UpdateInteropAssemblies = false");

        _run.Start();

        // The preloader's buffered entries are rewritten into the BepInEx log, then the chainloader's own.
        var log = File.ReadAllText(Path.Combine(BepInExRoot, "LogOutput.log"));
        Assert.Contains("[Message: Preloader] Dortelio Loader", log);
        Assert.Contains("[Message:   BepInEx] Chainloader initialized", log);
        Assert.Contains("Could not load the configured Il2Cpp game assembly.", log);
    }

    [Fact]
    public void DiskLoggingOffLeavesNoBepInExLogOutput()
    {
        TestAssemblies.InteropOutput(Path.Combine(BepInExRoot, "interop"));
        // The Logging.Disk section follows the IL2CPP settings in the same text.
        Configure("UpdateInteropAssemblies = false\n[Logging.Disk]\nEnabled = false");

        _run.Start();

        // The chainloader still initializes with disk logging off.
        Assert.Equal("READY", _run.PhaseStatus("compatibility.il2cpp-chainloader-initialize"));
        Assert.False(File.Exists(Path.Combine(BepInExRoot, "LogOutput.log")));
    }

    [Fact]
    public void InvalidExistingOutputWithUpdatesOffStopsTheStart()
    {
        TestAssemblies.InteropOutput(Path.Combine(BepInExRoot, "interop"));
        // Deleting one expected module makes the existing output invalid.
        File.Delete(Path.Combine(BepInExRoot, "interop", "UnityEngine.CoreModule.dll"));
        Configure("UpdateInteropAssemblies = false");

        _run.Start();

        Assert.Equal("failed", Services.GetProperty("initialization").GetString());
        Assert.StartsWith("Existing interop output is invalid and UpdateInteropAssemblies is disabled",
            Services.GetProperty("generation").GetProperty("detail").GetString());
        Assert.Equal("FAILED", _run.PhaseStatus("openacai.il2cpp-interop-initialize"));
        // Patching never starts once initialization has failed.
        Assert.Equal("PENDING", _run.PhaseStatus("openacai.assembly-patcher-orchestration"));
    }

    [Fact]
    public void MissingUnityLibrariesFailTheGenerationWithoutDownloading()
    {
        // Updates stay on, so generation runs. It fails because this file is absent, and no
        // interop folder is created.
        Configure("UnityBaseLibrariesSource = absent-unity-libs.zip");

        _run.Start();

        Assert.Equal("failed", Services.GetProperty("initialization").GetString());
        Assert.Contains("absent-unity-libs.zip", Services.GetProperty("initializationDetail").GetString());
        Assert.False(Directory.Exists(Path.Combine(BepInExRoot, "interop")));
    }

    public void Dispose() => _run.Dispose();
}
