// Stand-in for SonsSdk (SonsSdk.GameResources): only the members Dortelio calls.
using TMPro;
using UnityEngine;

namespace SonsSdk;

/// <summary>The game's loaded materials, sprites, textures, shaders and fonts by name; the host's resource loader fills them.</summary>
public static partial class GameResources
{
    public static readonly Dictionary<string, Material> Materials = new();

    public static readonly Dictionary<string, Sprite> Sprites = new();

    public static readonly Dictionary<string, Texture2D> Textures = new();

    public static readonly Dictionary<string, Shader> Shaders = new();

    public static readonly Dictionary<string, TMP_FontAsset> Fonts = new();

    public static void Load() => RedLoader.FallbackDrivers.Invoke("SdkResources", "Load");
}
