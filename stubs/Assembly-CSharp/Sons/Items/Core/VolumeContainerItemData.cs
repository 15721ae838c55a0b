// Stand-in for Assembly-CSharp (Sons.Items.Core.VolumeContainerItemData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class VolumeContainerItemData : global::UnityEngine.ScriptableObject
    {
        public VolumeContainerItemData(nint pointer) : base(pointer) { }
        public VolumeContainerItemData() : base(global::System.IntPtr.Zero) { }
    }
}
