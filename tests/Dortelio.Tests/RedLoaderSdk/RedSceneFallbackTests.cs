using Dortelio.Loader;
using RedLoader;
using RedLoader.Support;
using UnityEngine.SceneManagement;

namespace Dortelio.Tests.RedLoaderSdk;

/// <summary>RedLoader's scene events come from the Loader's scene fallback driver.</summary>
[Collection(ProcessCollection.Name)]
public sealed class RedSceneFallbackTests : IDisposable
{
    private readonly ISceneHandlerFallbackDriver _driver = RedSceneFallback.Create();
    private readonly List<string> _loaded = new();
    private readonly List<string> _initialized = new();
    private readonly List<string> _unloaded = new();
    private readonly List<Scene> _scenes = new();
    private readonly LemonAction<int, string> _onLoaded;
    private readonly LemonAction<int, string> _onInitialized;
    private readonly LemonAction<int, string> _onUnloaded;

    public RedSceneFallbackTests()
    {
        // scenesLoaded is static and cleared both here and in Dispose, so scenes from other tests
        // never count.
        SceneHandler.scenesLoaded.Clear();
        _onLoaded = (_, name) => _loaded.Add(name);
        _onInitialized = (_, name) => _initialized.Add(name);
        _onUnloaded = (_, name) => _unloaded.Add(name);
        GlobalEvents.OnSceneWasLoaded.Subscribe(_onLoaded);
        GlobalEvents.OnSceneWasInitialized.Subscribe(_onInitialized);
        GlobalEvents.OnSceneWasUnloaded.Subscribe(_onUnloaded);
    }

    public void Dispose()
    {
        GlobalEvents.OnSceneWasLoaded.Unsubscribe(_onLoaded);
        GlobalEvents.OnSceneWasInitialized.Unsubscribe(_onInitialized);
        GlobalEvents.OnSceneWasUnloaded.Unsubscribe(_onUnloaded);
        // Scenes are loaded additively, so each one is unloaded here.
        foreach (var scene in _scenes) SceneManager.UnloadSceneAsync(scene);
        SceneHandler.scenesLoaded.Clear();
    }

    private Scene Load(string name)
    {
        var scene = SceneManager.LoadScene(name, LoadSceneMode.Additive);
        _scenes.Add(scene);
        // The driver sees only what the test reports, so every load is passed on by hand.
        _driver.OnSceneLoad(scene, LoadSceneMode.Additive);
        return scene;
    }

    [Fact]
    public void LoadedSceneIsInitializedOnTheSecondUpdate()
    {
        Load("tests.red.scene");
        Assert.Equal(["tests.red.scene"], _loaded);

        // Initialization is deferred: none on the first update, once on the second, never again.
        _driver.OnUpdate();
        Assert.Empty(_initialized);
        _driver.OnUpdate();
        Assert.Equal(["tests.red.scene"], _initialized);
        _driver.OnUpdate();
        Assert.Single(_initialized);
    }

    [Fact]
    public void SceneUnloadedBeforeItsUpdateIsNeverInitialized()
    {
        var gone = Load("tests.red.gone");
        Load("tests.red.kept");

        // The unload comes before any update, so only the kept scene is ever initialized.
        _driver.OnSceneUnload(gone);
        _driver.OnUpdate();
        _driver.OnUpdate();

        Assert.Equal(["tests.red.gone"], _unloaded);
        Assert.Equal(["tests.red.kept"], _initialized);
    }
}
