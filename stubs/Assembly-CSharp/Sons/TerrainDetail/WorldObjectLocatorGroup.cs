// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorGroup : global::Il2CppSystem.Object
    {
        public WorldObjectLocatorGroup(nint pointer) : base(pointer) { }
        public WorldObjectLocatorGroup() : base(global::System.IntPtr.Zero) { }
        public object _uids;
        public object _positions;
        public object _rotations;
        public object _scales;
        public object _locatorDataCacheIndexes;
    }
}
