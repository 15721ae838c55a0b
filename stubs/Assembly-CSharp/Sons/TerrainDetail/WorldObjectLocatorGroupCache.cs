// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorGroupCache): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorGroupCache : global::UnityEngine.MonoBehaviour
    {
        public WorldObjectLocatorGroupCache(nint pointer) : base(pointer) { }
        public WorldObjectLocatorGroupCache() : base(global::System.IntPtr.Zero) { }
        public object _locatorDataAssetCache;
        public object _groups;
        public object _ungroupedWorldIds;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _ungrouped;
    }
}
