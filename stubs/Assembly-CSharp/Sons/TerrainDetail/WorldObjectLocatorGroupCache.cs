// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorGroupCache): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorGroupCache : global::UnityEngine.MonoBehaviour
    {
        public WorldObjectLocatorGroupCache(nint pointer) : base(pointer) { }
        public WorldObjectLocatorGroupCache() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::WorldObjectLocatorData> _locatorDataAssetCache;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.TerrainDetail.WorldObjectLocatorGroupCache.GroupEntry> _groups;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.TerrainDetail.WorldObjectLocatorGroup> _ungroupedWorldIds;
        public global::Sons.TerrainDetail.WorldObjectLocatorGroup _ungrouped;
    }
}
