// Stand-in for UnityEngine.AssetBundleModule (UnityEngine.AssetBundle): a bundle file the game loads; the stand-in reads no contents, its assets are the ones the host adds.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class AssetBundle : Object
{
    private static readonly List<AssetBundle> Loaded = new();
    private readonly Dictionary<string, Object> _assets = new(StringComparer.OrdinalIgnoreCase);

    public AssetBundle(IntPtr pointer) : base(pointer)
    {
    }

    public AssetBundle()
    {
    }

    public bool isStreamedSceneAssetBundle { get; set; }

    /// <summary>The file the bundle was loaded from.</summary>
    public string? FilePath { get; private set; }

    /// <summary>Adds an asset to the bundle (the host's stand-in for the bundle's contents).</summary>
    public void Add(string assetName, Object asset) => _assets[assetName] = asset;

    public static AssetBundle? LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);

    public static AssetBundle? LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0ul);

    /// <summary>
    /// Ignores crc and offset and reads nothing: any existing file gives an empty bundle, where
    /// Unity parses the file.
    /// </summary>
    public static AssetBundle? LoadFromFile(string path, uint crc, ulong offset)
    {
        if (!File.Exists(path)) return null;
        var bundle = new AssetBundle { name = Path.GetFileName(path), FilePath = path };
        lock (Loaded) Loaded.Add(bundle);
        return bundle;
    }

    public static AssetBundle? LoadFromMemory(Il2CppStructArray<byte> binary) => LoadFromMemory(binary, 0u);

    public static AssetBundle? LoadFromMemory(Il2CppStructArray<byte> binary, uint crc)
    {
        // Any non-empty bytes give an empty bundle.
        if (binary.Length == 0) return null;
        var bundle = new AssetBundle { name = "memory" };
        lock (Loaded) Loaded.Add(bundle);
        return bundle;
    }

    public static Il2CppArrayBase<AssetBundle> GetAllLoadedAssetBundles()
    {
        lock (Loaded) return new EngineArray<AssetBundle>(Loaded.Where(b => b).ToList());
    }

    public bool Contains(string name) => _assets.ContainsKey(name);

    public Il2CppStringArray GetAllAssetNames() => new(_assets.Keys.ToArray<string?>());

    public Il2CppStringArray GetAllScenePaths() => new(System.Array.Empty<string?>());

    public Object? LoadAsset(string name) => _assets.TryGetValue(name, out var asset) ? asset : null;

    public T? LoadAsset<T>(string name) where T : Object => LoadAsset(name) as T;

    public Object? LoadAsset(string name, Il2CppSystem.Type type) =>
        LoadAsset(name) is { } asset && type.ManagedType?.IsInstanceOfType(asset) == true ? asset : null;

    public Il2CppReferenceArray<Object> LoadAllAssets() => new(_assets.Values.ToArray());

    public Il2CppArrayBase<T> LoadAllAssets<T>() where T : Object => new EngineArray<T>(_assets.Values.OfType<T>().ToList());

    public Il2CppReferenceArray<Object> LoadAllAssets(Il2CppSystem.Type type) =>
        new(_assets.Values.Where(a => type.ManagedType?.IsInstanceOfType(a) == true).ToArray());

    public void Unload(bool unloadAllLoadedObjects)
    {
        lock (Loaded) Loaded.Remove(this);
        if (unloadAllLoadedObjects)
        {
            foreach (var asset in _assets.Values) Destroy(asset);
        }

        Destroy(this);
    }
}
