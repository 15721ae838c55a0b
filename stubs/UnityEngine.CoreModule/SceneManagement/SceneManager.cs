// Stand-in for UnityEngine.CoreModule (UnityEngine.SceneManagement.SceneManager): the loaded scenes; loading one fires sceneLoaded, sceneUnloaded and activeSceneChanged.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public partial class SceneManager
{
    internal sealed class SceneData
    {
        public required string Name { get; init; }
        public string Path { get; init; } = string.Empty;
        public int BuildIndex { get; init; }
        public bool Loaded { get; set; } = true;
        public List<GameObject> RootObjects { get; } = new();
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<int, SceneData> Scenes = new();
    private static readonly List<int> LoadOrder = new();
    private static readonly List<string> BuildScenes = new();
    private static int _nextHandle = 1;
    private static int _active;
    private static int _dontDestroyOnLoad;

    static SceneManager()
    {
        _active = Create(string.Empty, buildIndex: 0);
    }

    public static UnityAction<Scene, LoadSceneMode>? sceneLoaded { get; set; }

    public static UnityAction<Scene>? sceneUnloaded { get; set; }

    public static UnityAction<Scene, Scene>? activeSceneChanged { get; set; }

    /// <summary>The game's scene files: makes the objects a scene holds as it loads, before sceneLoaded (the host sets it).</summary>
    public static Action<Scene>? SceneContent { get; set; }

    public static int sceneCount
    {
        get
        {
            lock (Gate) return LoadOrder.Count;
        }
    }

    public static int loadedSceneCount => sceneCount;

    public static int sceneCountInBuildSettings
    {
        get
        {
            lock (Gate) return BuildScenes.Count;
        }
    }

    /// <summary>The game's scene list (the host names the scenes the build would have, in order).</summary>
    public static void SetBuildScenes(IEnumerable<string> names)
    {
        lock (Gate)
        {
            BuildScenes.Clear();
            BuildScenes.AddRange(names);
        }
    }

    public static Scene GetActiveScene() => new(_active);

    public static bool SetActiveScene(Scene scene)
    {
        if (!scene.IsValid() || !scene.isLoaded) return false;
        var previous = GetActiveScene();
        _active = scene.handle;
        if (previous != scene) Internal_ActiveSceneChanged(previous, scene);
        return true;
    }

    public static Scene GetSceneAt(int index)
    {
        lock (Gate) return new Scene(LoadOrder[index]);
    }

    public static Scene GetSceneByName(string name)
    {
        lock (Gate)
        {
            foreach (var handle in LoadOrder)
            {
                if (Scenes[handle].Name == name || Scenes[handle].Path == name) return new Scene(handle);
            }
        }

        return default;
    }

    public static Scene GetSceneByBuildIndex(int buildIndex)
    {
        lock (Gate)
        {
            foreach (var handle in LoadOrder)
            {
                if (Scenes[handle].BuildIndex == buildIndex) return new Scene(handle);
            }
        }

        return default;
    }

    public static Scene GetSceneByPath(string scenePath) => GetSceneByName(scenePath);

    public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

    public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

    public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
    {
        string name;
        // An index past the build list gets a generated name here; Unity reports an error instead.
        lock (Gate) name = sceneBuildIndex >= 0 && sceneBuildIndex < BuildScenes.Count ? BuildScenes[sceneBuildIndex] : "Scene" + sceneBuildIndex;
        LoadScene(name, mode);
    }

    /// <summary>Loads a scene at once: Single unloads the others (their objects are destroyed, save DontDestroyOnLoad),
    /// makes the new one active and fires the engine's scene events.</summary>
    public static Scene LoadScene(string sceneName, LoadSceneMode mode)
    {
        // This stub does all the work within this call, unlike Unity, which finishes the load on
        // the next frame. A name outside the build list is added to it instead of failing.
        if (mode == LoadSceneMode.Single)
        {
            List<int> old;
            lock (Gate) old = LoadOrder.Where(h => h != _dontDestroyOnLoad).ToList();
            var previous = GetActiveScene();
            var handle = Create(sceneName, BuildIndexOf(sceneName));
            var scene = new Scene(handle);
            _active = handle;
            foreach (var h in old) Unload(h);
            SceneContent?.Invoke(scene);
            Internal_SceneLoaded(scene, mode);
            if (previous != scene) Internal_ActiveSceneChanged(previous, scene);
            return scene;
        }
        else
        {
            var scene = new Scene(Create(sceneName, BuildIndexOf(sceneName)));
            SceneContent?.Invoke(scene);
            Internal_SceneLoaded(scene, mode);
            return scene;
        }
    }

    public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

    public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
    {
        // The load is already finished on return; Unity loads asynchronous scenes over later
        // frames.
        LoadScene(sceneName, mode);
        return AsyncOperation.Completed();
    }

    public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
    {
        LoadScene(sceneBuildIndex, mode);
        return AsyncOperation.Completed();
    }

    public static AsyncOperation? UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

    public static AsyncOperation? UnloadSceneAsync(Scene scene)
    {
        if (!scene.IsValid()) return null;
        Unload(scene.handle);
        if (_active == scene.handle)
        {
            lock (Gate) _active = LoadOrder.FirstOrDefault(h => h != _dontDestroyOnLoad);
        }

        return AsyncOperation.Completed();
    }

    public static void MoveGameObjectToScene(GameObject go, Scene scene)
    {
        if (!scene.IsValid()) return;
        var root = go.transform.root.gameObject;
        lock (Gate)
        {
            foreach (var data in Scenes.Values) data.RootObjects.Remove(root);
            Scenes[scene.handle].RootObjects.Add(root);
        }

        SetSceneRecursive(root.transform, scene.handle);
    }

    internal static SceneData? Data(int handle)
    {
        lock (Gate) return Scenes.TryGetValue(handle, out var data) ? data : null;
    }

    internal static List<GameObject> Roots(int handle)
    {
        lock (Gate) return Scenes.TryGetValue(handle, out var data) ? data.RootObjects.Where(g => g).ToList() : new List<GameObject>();
    }

    /// <summary>A new GameObject lands in the active scene as a root object.</summary>
    internal static int AdoptNew(GameObject go)
    {
        lock (Gate)
        {
            Scenes[_active].RootObjects.Add(go);
            return _active;
        }
    }

    internal static void Reparented(GameObject go)
    {
        lock (Gate)
        {
            foreach (var data in Scenes.Values) data.RootObjects.Remove(go);
            if (!go.Destroyed && go.transform.parent == null && Scenes.TryGetValue(go.SceneHandle, out var scene)) scene.RootObjects.Add(go);
        }

        if (go.transform.parent != null) SetSceneRecursive(go.transform, go.transform.parent.gameObject.SceneHandle);
    }

    internal static int RootIndex(GameObject go)
    {
        lock (Gate) return Scenes.TryGetValue(go.SceneHandle, out var data) ? data.RootObjects.IndexOf(go) : 0;
    }

    internal static void MoveToDontDestroyOnLoad(GameObject root)
    {
        if (_dontDestroyOnLoad == 0) _dontDestroyOnLoad = Create("DontDestroyOnLoad", -1);
        MoveGameObjectToScene(root, new Scene(_dontDestroyOnLoad));
    }

    private static void SetSceneRecursive(Transform t, int handle)
    {
        t.gameObject.SceneHandle = handle;
        foreach (var child in t.Children) SetSceneRecursive(child, handle);
    }

    private static int BuildIndexOf(string name)
    {
        lock (Gate)
        {
            var index = BuildScenes.IndexOf(name);
            if (index >= 0) return index;
            BuildScenes.Add(name);
            return BuildScenes.Count - 1;
        }
    }

    private static int Create(string name, int buildIndex)
    {
        lock (Gate)
        {
            var handle = _nextHandle++;
            Scenes[handle] = new SceneData { Name = name, BuildIndex = buildIndex, Path = name.Length == 0 ? string.Empty : "Assets/Scenes/" + name + ".unity" };
            LoadOrder.Add(handle);
            return handle;
        }
    }

    private static void Unload(int handle)
    {
        SceneData? data;
        lock (Gate)
        {
            if (!Scenes.TryGetValue(handle, out data) || !data.Loaded) return;
            data.Loaded = false;
            LoadOrder.Remove(handle);
        }

        foreach (var go in data.RootObjects.ToList()) Object.DestroyImmediate(go);
        data.RootObjects.Clear();
        Internal_SceneUnloaded(new Scene(handle));
    }

    /// <summary>The engine's call when a scene finished loading: raises sceneLoaded.</summary>
    public static void Internal_SceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

    /// <summary>The engine's call when a scene was unloaded: raises sceneUnloaded.</summary>
    public static void Internal_SceneUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);

    /// <summary>The engine's call when the active scene changed: raises activeSceneChanged.</summary>
    public static void Internal_ActiveSceneChanged(Scene previousActiveScene, Scene newActiveScene) =>
        activeSceneChanged?.Invoke(previousActiveScene, newActiveScene);
}
