/*
 * Gathers every loaded Unity material, sprite, texture, shader and TMP font into name-keyed
 * dictionaries, then refills the matching GameResources dictionaries with them. Separately, it
 * registers the IngredientImport glTF plugin once per process, guarded by a static flag.
 */
using System.Collections.Generic;
using RedLoader.Utils;
using SonsSdk;
using SonsSdk.AssetImporting.GLTF;
using TMPro;
using UnityEngine;
using UnityGLTF;

namespace Dortelio.Loader;


internal static class SdkResources
{
    internal static void Load()
    {
        TimingLogger timer = new("GameResources", true);

        // Each collection is built in full before any GameResources dictionary is cleared.
        Dictionary<string, Material> materials = Collect<Material>();
        Dictionary<string, Sprite> sprites = Collect<Sprite>();
        Dictionary<string, Texture2D> textures = Collect<Texture2D>();
        Dictionary<string, Shader> shaders = Collect<Shader>();
        Dictionary<string, TMP_FontAsset> fonts = Collect<TMP_FontAsset>();

        ReplaceContents(GameResources.Materials, materials);
        ReplaceContents(GameResources.Sprites, sprites);
        ReplaceContents(GameResources.Textures, textures);
        ReplaceContents(GameResources.Shaders, shaders);
        ReplaceContents(GameResources.Fonts, fonts);

        timer.Stop("Loading resources");
    }

    private static Dictionary<string, T> Collect<T>() where T : UnityEngine.Object
    {
        Dictionary<string, T> result = new();

        foreach (T item in Resources.FindObjectsOfTypeAll<T>())
        {
            // Unity's implicit bool conversion skips null and destroyed objects.
            if (item)
            {
                // When several objects share a name, the indexer overwrites silently, so the last
                // one enumerated wins.
                result[item.name] = item;
            }
        }

        return result;
    }

    // Refills the existing dictionary instead of swapping it, so references
    // captured earlier see the new contents.
    private static void ReplaceContents<T>(Dictionary<string, T> target, Dictionary<string, T> source)
    {
        target.Clear();

        foreach (KeyValuePair<string, T> kvp in source)
        {
            // Add cannot throw here because source keys are already unique.
            target.Add(kvp.Key, kvp.Value);
        }
    }

    private static bool _importersRegistered;

    internal static void RegisterAssetImporters()
    {
        // Repeated calls return early, so the plugin is registered only once.
        if (_importersRegistered)
        {
            return;
        }

        GLTFSettings.RegisterPlugin<IngredientImport>();
        _importersRegistered = true;
    }
}
