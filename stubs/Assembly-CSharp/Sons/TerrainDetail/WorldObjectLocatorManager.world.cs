// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorManager): the save data and holder lookup the world-locator reads use; plain fields.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorManager
    {
        public static global::Sons.TerrainDetail.WorldObjectLocatorManager _instance;
        public global::Sons.TerrainDetail.WorldObjectLocatorSaveData _saveData;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetHolder(global::Sons.TerrainDetail.WorldLocatorId id, out global::Sons.TerrainDetail.WorldObjectLocatorHolder holder)
        {
            holder = null;
            return id != null && _locatorHolders != null && _locatorHolders.TryGetValue(id, out holder);
        }
    }
}
