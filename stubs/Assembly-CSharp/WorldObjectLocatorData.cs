// Stand-in for Assembly-CSharp (WorldObjectLocatorData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorldObjectLocatorData : global::UnityEngine.MonoBehaviour
{
    public WorldObjectLocatorData(nint pointer) : base(pointer) { }
    public WorldObjectLocatorData() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.GameObject _lod0Prefab;
    public global::UnityEngine.GameObject _lod1Prefab;
    public global::UnityEngine.GameObject _lod2Prefab;
    public global::Sons.Items.Core.ArrowUpgradeItemData.Type _type;
}
