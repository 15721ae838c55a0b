// Stand-in for Unity.Addressables (UnityEngine.AddressableAssets.AssetReference): a reference to an addressable asset by its key.
namespace UnityEngine.AddressableAssets;

public partial class AssetReference : Il2CppSystem.Object
{
    public AssetReference(IntPtr pointer) : base(pointer)
    {
    }

    public AssetReference(string guid) : base(IntPtr.Zero)
    {
        AssetGUID = guid;
    }

    public string AssetGUID { get; set; } = "";

    public virtual object RuntimeKey => AssetGUID;
}
