// Stand-in for SonsSdk (SonsSdk.Attributes.AssetBundleAttribute.LoadBundle): only the members Dortelio calls.
namespace SonsSdk.Attributes;

public partial class AssetBundleAttribute
{
    /// <summary>Loads the bundle through the loader the host set; throws when it could not.</summary>
    public void LoadBundle()
    {
        if (BundleLoader == null || Mod == null)
            throw new InvalidOperationException("Asset bundle " + AssetBundleName + " has no loader.");
        if (!BundleLoader(this, Mod.ModAssembly))
            throw new InvalidOperationException("Asset bundle " + AssetBundleName + " could not be loaded.");
    }
}
