// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorHolder): holds one registered world-object locator; plain field.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorHolder : global::UnityEngine.MonoBehaviour
    {
        public WorldObjectLocatorHolder(nint pointer) : base(pointer) { }
        public WorldObjectLocatorHolder() : base() { }
        public global::WorldObjectLocator _locator;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::WorldObjectLocator GetLocator() { return _locator; }
    }
}
