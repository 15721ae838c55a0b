// Stand-in for Unity.Addressables (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator): a loaded catalog (a class, as the interop makes interfaces).
namespace UnityEngine.AddressableAssets.ResourceLocators;

public partial class IResourceLocator : Il2CppSystem.Object
{
    public IResourceLocator(IntPtr pointer) : base(pointer)
    {
    }

    public IResourceLocator(string locatorId)
    {
        LocatorId = locatorId;
    }

    public string LocatorId { get; } = string.Empty;
}
