// Stand-in for Unity.Addressables (UnityEngine.AddressableAssets.Addressables): asset loads by key, answered at once from the assets the host registers; catalogs load when their file exists.
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets;

public static partial class Addressables
{
    private static readonly Dictionary<string, Object> Assets = new(StringComparer.Ordinal);
    private static readonly List<IResourceLocator> Locators = new();

    /// <summary>Registers an asset under a key (the host's stand-in for the game's catalogs).</summary>
    public static void Register(string key, Object asset)
    {
        lock (Assets) Assets[key] = asset;
    }

    public static IEnumerable<IResourceLocator> ResourceLocators
    {
        get
        {
            lock (Locators) return Locators.ToList();
        }
    }

    public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(Il2CppSystem.Object key)
    {
        var name = key.ToString() ?? string.Empty;
        Object? asset;
        lock (Assets) Assets.TryGetValue(name, out asset);
        return asset is TObject typed && asset
            ? new AsyncOperationHandle<TObject>(new AsyncOperationBase<TObject>(typed, null))
            : new AsyncOperationHandle<TObject>(new AsyncOperationBase<TObject>(default!, new InvalidOperationException($"No asset of type {typeof(TObject).Name} under key '{name}'.")));
    }

    public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, string? providerSuffix = null) =>
        LoadContentCatalogAsync(catalogPath, true, providerSuffix);

    public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, bool autoReleaseHandle, string? providerSuffix = null)
    {
        if (!File.Exists(catalogPath))
            return new AsyncOperationHandle<IResourceLocator>(new AsyncOperationBase<IResourceLocator>(null!, new FileNotFoundException("Catalog not found.", catalogPath)));
        var locator = new IResourceLocator(catalogPath);
        lock (Locators) Locators.Add(locator);
        return new AsyncOperationHandle<IResourceLocator>(new AsyncOperationBase<IResourceLocator>(locator, null));
    }

    public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
    {
        if (!handle.IsValid()) throw new InvalidOperationException("Attempting to use an invalid operation handle");
        handle.m_InternalOp!.Release();
    }

    /// <summary>
    /// Does nothing in this stub; Addressables releases the load that produced the asset.
    /// </summary>
    public static void Release<TObject>(TObject obj)
    {
    }

    /// <summary>
    /// Destroys any object and returns true; Addressables returns false for instances it did not
    /// create.
    /// </summary>
    public static bool ReleaseInstance(GameObject instance)
    {
        Object.Destroy(instance);
        return true;
    }
}
