// Stand-in for SonsSdk (SonsSdk.Attributes.AssetReferenceAttribute): only the members Dortelio calls.
using System.Reflection;

namespace SonsSdk.Attributes;

/// <summary>A static property that takes the asset of this name (the property's name when empty) from its class's bundle.</summary>
[AttributeUsage(AttributeTargets.Property)]
public partial class AssetReferenceAttribute(string? assetName = null) : Attribute
{
    public string? AssetName { get; set; } = assetName;

    public AssetBundleAttribute AssetBundle { get; set; } = null!;

    public PropertyInfo Property { get; set; } = null!;
}
