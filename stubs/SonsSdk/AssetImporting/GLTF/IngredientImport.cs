// Stand-in for SonsSdk (SonsSdk.AssetImporting.GLTF.IngredientImport): only the members Dortelio calls.
namespace SonsSdk.AssetImporting.GLTF;

/// <summary>The GLTF import plugin that reads blueprint ingredients.</summary>
public partial class IngredientImport
{
}
