// Stand-in for Assembly-CSharp (Sons.Inventory.InWorldLayoutItemGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class InWorldLayoutItemGroup : global::UnityEngine.MonoBehaviour
    {
        public InWorldLayoutItemGroup(nint pointer) : base(pointer) { }
        public InWorldLayoutItemGroup() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Inventory.StructureStorage _storage;
        public int _itemId;
        public bool _validateArrowType;
        public bool _mustBeFacingInteraction;
        public float _facingThreshold;
        public global::UnityEngine.Collider _interactionCollider;
        public bool _disableInteraction;
        public bool _bypassPlayerInventoryUpdate;
        public bool _forceEquip;
        public int _transferAmount;
        public bool _blockAddItemInteraction;
        public int Length { get; set; }
        public object this[int index] { get => default!; set { } }
    }
}
