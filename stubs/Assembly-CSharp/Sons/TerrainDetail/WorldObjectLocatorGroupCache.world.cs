// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectLocatorGroupCache): a keyed slot of the grouped locator list; plain field.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldObjectLocatorGroupCache
    {
        public partial class GroupEntry : global::Il2CppSystem.Object
        {
            public GroupEntry(nint pointer) : base(pointer) { }
            public GroupEntry() : base(global::System.IntPtr.Zero) { }
            public global::Sons.TerrainDetail.WorldObjectLocatorGroup _value;
        }
    }
}
