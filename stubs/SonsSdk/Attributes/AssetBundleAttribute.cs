// Stand-in for SonsSdk (SonsSdk.Attributes.AssetBundleAttribute): only the members Dortelio calls.
using System.Reflection;
using RedLoader;
using UnityEngine;

namespace SonsSdk.Attributes;

/// <summary>
/// Marks a class whose static [AssetReference] properties come from one asset bundle in the mod's
/// data folder. The host links the references and sets the loader before the mod registers.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public partial class AssetBundleAttribute(string assetBundleName) : Attribute
{
    public string AssetBundleName { get; } = assetBundleName;

    public ModBase? Mod { get; set; }

    /// <summary>Loads the bundle and maps its references; false when it could not.</summary>
    public Func<AssetBundleAttribute, Assembly, bool>? BundleLoader { get; set; }

    public AssetBundle? LoadedBundle { get; set; }

    public List<AssetReferenceAttribute> AssetReferences { get; } = new();
}
