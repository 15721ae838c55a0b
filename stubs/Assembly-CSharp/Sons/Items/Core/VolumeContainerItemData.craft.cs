// Stand-in for Assembly-CSharp (Sons.Items.Core.VolumeContainerItemData): the container's authored capacity; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class VolumeContainerItemData
    {
        public float TotalVolume { get; set; }
    }
}
