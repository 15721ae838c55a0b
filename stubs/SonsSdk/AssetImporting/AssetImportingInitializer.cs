// Stand-in for SonsSdk (SonsSdk.AssetImporting.AssetImportingInitializer): only the members Dortelio calls.
namespace SonsSdk.AssetImporting;

/// <summary>Registers the SDK's GLTF import plugins, through the host's resource loader.</summary>
public static partial class AssetImportingInitializer
{
    public static void Init() => RedLoader.FallbackDrivers.Invoke("SdkResources", "RegisterAssetImporters");
}
