// Stand-in for Assembly-CSharp (Sons.Inventory.ItemStorageRemoveItemEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemStorageRemoveItemEvent : global::Bolt.Event
    {
        public ItemStorageRemoveItemEvent(nint pointer) : base(pointer) { }
        public ItemStorageRemoveItemEvent() : base(global::System.IntPtr.Zero) { }
        public int Count { get; set; }
        public int ItemId { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
        public global::Bolt.NetworkId TargetNetworkId { get; set; }
        public global::Bolt.IProtocolToken ItemInstance { get; set; }
        public int StorageSlotIndex { get; set; }
    }
}
