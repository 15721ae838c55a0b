// Stand-in for bolt (Bolt.StoredItemsData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class StoredItemsData : global::Il2CppSystem.Object
    {
        public StoredItemsData(nint pointer) : base(pointer) { }
        public StoredItemsData() : base(global::System.IntPtr.Zero) { }
        public bool AreUnique { get; set; }
        public int ItemId { get; set; }
        public int Count { get; set; }
        public global::Bolt.NetworkArray_ProtocolToken ItemInstances { get; set; }
    }
}
