// Stand-in for Assembly-CSharp (Sons.Inventory.VolumeContainerItemInstanceModule): whether the container holds any volume.
#nullable disable
namespace Sons.Inventory
{
    public partial class VolumeContainerItemInstanceModule
    {
        public bool IsEmpty => CurrentVolume <= 0f;
    }
}
