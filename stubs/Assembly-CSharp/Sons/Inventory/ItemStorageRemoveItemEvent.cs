// Stand-in for Assembly-CSharp (Sons.Inventory.ItemStorageRemoveItemEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemStorageRemoveItemEvent : global::Bolt.Event
    {
        public ItemStorageRemoveItemEvent(nint pointer) : base(pointer) { }
        static ItemStorageRemoveItemEvent() => global::NativeGameClass.Register<ItemStorageRemoveItemEvent>();
        public ItemStorageRemoveItemEvent() : base(global::NativeGameClass.New<ItemStorageRemoveItemEvent>()) { }
        public int Count { get; set; }
        public int ItemId { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
        public global::Bolt.NetworkId TargetNetworkId { get; set; }
        public global::Bolt.IProtocolToken ItemInstance { get; set; }
        public int StorageSlotIndex { get; set; }
    }
}
