// Stand-in for UnityEngine.CoreModule (UnityEngine.Resources): lookup of loaded objects and of assets the host registers by path.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class Resources
{
    private static readonly Dictionary<string, Object> Assets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Registers an asset under a Resources path (the host's stand-in for the game's resource files).</summary>
    public static void Register(string path, Object asset)
    {
        lock (Assets) Assets[path] = asset;
    }

    public static Object? Load(string path)
    {
        lock (Assets) return Assets.TryGetValue(path, out var asset) && asset ? asset : null;
    }

    public static T? Load<T>(string path) where T : Object => Load(path) as T;

    public static Object? Load(string path, Il2CppSystem.Type systemTypeInstance) =>
        Load(path) is { } asset && systemTypeInstance.ManagedType?.IsInstanceOfType(asset) == true ? asset : null;

    public static Il2CppArrayBase<T> LoadAll<T>(string path) where T : Object
    {
        lock (Assets)
        {
            // Any key that starts with path matches, so "ui" also takes "ui2/x". Unity loads only
            // that folder or file.
            return new EngineArray<T>(Assets.Where(p => p.Key.StartsWith(path, StringComparison.OrdinalIgnoreCase) && p.Value)
                .Select(p => p.Value).OfType<T>().ToList());
        }
    }

    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new EngineArray<T>(Object.LiveOf<T>(typeof(T)));

    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
        new(type.ManagedType == null ? System.Array.Empty<Object>() : Object.LiveOf<Object>(type.ManagedType).ToArray());

    public static void UnloadAsset(Object assetToUnload)
    {
        lock (Assets)
        {
            foreach (var key in Assets.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) Assets.Remove(key);
        }
    }

    public static AsyncOperation UnloadUnusedAssets() => AsyncOperation.Completed();
}
