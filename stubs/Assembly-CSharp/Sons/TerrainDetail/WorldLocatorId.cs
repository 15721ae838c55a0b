// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldLocatorId): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldLocatorId : global::Il2CppSystem.Object
    {
        public WorldLocatorId(nint pointer) : base(pointer) { }
        public WorldLocatorId() : base() { }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> _bytes;
    }
}
