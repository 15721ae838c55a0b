// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorSaveData): the recorded and unapplied locator states of a save; plain fields.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorSaveData : global::Il2CppSystem.Object
    {
        public WorldObjectLocatorSaveData(nint pointer) : base(pointer) { }
        public WorldObjectLocatorSaveData() : base() { }
        public global::Il2CppSystem.Collections.Generic.Dictionary<global::Sons.TerrainDetail.WorldLocatorId, global::Sons.TerrainDetail.WorldObjectState> _states;
        public global::Il2CppSystem.Collections.Generic.Dictionary<global::Sons.TerrainDetail.WorldLocatorId, global::Sons.TerrainDetail.WorldObjectState> _unappliedStates;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Collections.Generic.Dictionary<global::Sons.TerrainDetail.WorldLocatorId, global::Sons.TerrainDetail.WorldObjectState> GetStates() { return _states; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Collections.Generic.Dictionary<global::Sons.TerrainDetail.WorldLocatorId, global::Sons.TerrainDetail.WorldObjectState> GetUnappliedStates() { return _unappliedStates; }
    }
}
