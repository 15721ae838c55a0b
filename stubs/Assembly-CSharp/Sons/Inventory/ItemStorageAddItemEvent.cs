// Stand-in for Assembly-CSharp (Sons.Inventory.ItemStorageAddItemEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemStorageAddItemEvent : global::Bolt.Event
    {
        public ItemStorageAddItemEvent(nint pointer) : base(pointer) { }
        static ItemStorageAddItemEvent() => global::NativeGameClass.Register<ItemStorageAddItemEvent>();
        public ItemStorageAddItemEvent() : base(global::NativeGameClass.New<ItemStorageAddItemEvent>()) { }
        public int Count { get; set; }
        public int ItemId { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
        public global::Bolt.NetworkId TargetNetworkId { get; set; }
        public global::Bolt.IProtocolToken ItemInstance { get; set; }
        public int StorageSlotIndex { get; set; }
    }
}
