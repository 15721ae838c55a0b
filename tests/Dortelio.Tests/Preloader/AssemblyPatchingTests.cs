using BepInEx.Preloader.Core.Patching;
using Dortelio.Preloader;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// BepInEx.Paths and the loaded assemblies are process-wide, so these tests run in the shared
/// collection rather than in parallel.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class AssemblyPatchingTests : IDisposable
{
    private readonly PreloaderGame _game = new();

    [Fact]
    public void PatcherFromPatchersFolderPatchesAndLoadsAnInteropAssembly()
    {
        // Loaded assemblies stay in the AppDomain, so each test needs a fresh name for its Single
        // and DoesNotContain checks.
        var target = PreloaderGame.UniqueName("PatchTarget");
        TestAssemblies.Library(_game.Interop, target, "Original");
        // The patcher goes into the process-wide BepInEx patcher folder, while its target sits in
        // this game's interop folder.
        TestAssemblies.Patcher(BepInEx.Paths.PatcherPluginPath, PreloaderGame.UniqueName("MarkerPatcher"), "test.marker", target + ".dll", "AddedByPatcher");
        var state = new AssemblyPatchingState();

        AssemblyPatching.Run(_game.Interop, state, null);

        Assert.Equal("completed", state.Status);
        Assert.Equal((1, 1, 1), (state.PatcherCount, state.AppliedPatchCount, state.LoadedAssemblyCount));
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Single(assembly => assembly.GetName().Name == target);
        Assert.NotNull(loaded.GetType("AddedByPatcher"));
    }

    [Fact]
    public void FailingPatchLeavesItsTargetUnloadedAndReportsErrors()
    {
        var target = PreloaderGame.UniqueName("FailTarget");
        TestAssemblies.Library(_game.Interop, target, "Original");
        TestAssemblies.Patcher(BepInEx.Paths.PatcherPluginPath, PreloaderGame.UniqueName("FailingPatcher"), "test.failing", target + ".dll", "Never", failing: true);
        var state = new AssemblyPatchingState();

        AssemblyPatching.Run(_game.Interop, state, null);

        Assert.Equal("completed-with-errors", state.Status);
        Assert.Equal((1, 0, 0), (state.PatchFailureCount, state.AppliedPatchCount, state.LoadedAssemblyCount));
        // Even the unpatched original is not loaded once its patch fails.
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == target);
    }

    [Fact]
    public void PatchTargetingAMissingAssemblyIsSkipped()
    {
        TestAssemblies.Library(_game.Interop, PreloaderGame.UniqueName("Other"), "Original");
        // A patch whose target is absent counts as a skip, not a failure.
        TestAssemblies.Patcher(BepInEx.Paths.PatcherPluginPath, PreloaderGame.UniqueName("MissPatcher"), "test.miss", "Absent.dll", "Never");
        var state = new AssemblyPatchingState();

        AssemblyPatching.Run(_game.Interop, state, null);

        Assert.Equal("completed-with-skips", state.Status);
        Assert.Equal(1, state.SkippedPatchCount);
    }

    [Fact]
    public void BackendForBepInExLoadsPatchedBytesThroughItsLoader()
    {
        var target = PreloaderGame.UniqueName("BackendTarget");
        TestAssemblies.Library(_game.Interop, target, "Original");
        TestAssemblies.Patcher(BepInEx.Paths.PatcherPluginPath, PreloaderGame.UniqueName("BackendPatcher"), "test.backend", target + ".dll", "AddedForBackend");
        var loadedPaths = new List<string>();
        // The loader receives the patched bytes rather than the file on disk, and the path is
        // recorded so the test can check which targets went through it.
        var backend = AssemblyPatcherCompatibility.Create((bytes, path) =>
        {
            loadedPaths.Add(path);
            return System.Reflection.Assembly.Load(bytes);
        });
        try
        {
            backend.AddPatchersFromDirectory(BepInEx.Paths.PatcherPluginPath);
            backend.LoadAssemblyDirectories([_game.Interop], ["dll"]);
            backend.PatchAndLoad();

            // Only the one patched target passes through the loader.
            Assert.Equal([Path.Combine(_game.Interop, target + ".dll")], loadedPaths);
            Assert.NotNull(backend.Context.LoadedAssemblies[target + ".dll"].GetType("AddedForBackend"));
        }
        finally
        {
            backend.Dispose();
        }
    }

    public void Dispose() => _game.Dispose();
}
