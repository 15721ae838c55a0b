// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorGroup : global::Il2CppSystem.Object
    {
        public WorldObjectLocatorGroup(nint pointer) : base(pointer) { }
        public WorldObjectLocatorGroup() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.TerrainDetail.WorldLocatorId> _uids;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Vector3> _positions;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Quaternion> _rotations;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Vector3> _scales;
        public global::Il2CppSystem.Collections.Generic.List<int> _locatorDataCacheIndexes;
    }
}
