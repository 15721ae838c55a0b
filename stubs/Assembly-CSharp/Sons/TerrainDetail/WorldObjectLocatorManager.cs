// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorManager : global::UnityEngine.MonoBehaviour
    {
        public WorldObjectLocatorManager(nint pointer) : base(pointer) { }
        public WorldObjectLocatorManager() : base() { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::Sons.TerrainDetail.WorldObjectLocatorManager arg0) { arg0 = _instance; return arg0 != null; }
        public static global::Il2CppSystem.Collections.Generic.Dictionary<global::Sons.TerrainDetail.WorldLocatorId, global::Sons.TerrainDetail.WorldObjectLocatorHolder> _locatorHolders;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.TerrainDetail.WorldObjectLocatorGroupCache GetCache() {  return default!; }
    }
}
