// Stand-in for Assembly-CSharp (PlayerRetrieveDroppedInventoryAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerRetrieveDroppedInventoryAction : global::UnityEngine.MonoBehaviour
{
    public PlayerRetrieveDroppedInventoryAction(nint pointer) : base(pointer) { }
    public PlayerRetrieveDroppedInventoryAction() : base(global::System.IntPtr.Zero) { }
    public bool _loadInventoryFromSave;
    public object _onRetrievalComplete;
    public object _targetTransform;
    public global::Sons.Inventory.ItemInstanceManager _itemInstanceManager;
    public global::UnityEngine.GameObject _pickupObject;
    public bool _isInventoryDropped;
    public global::UnityEngine.Vector3 _droppedInventoryPosition;
    public global::UnityEngine.Vector3 _droppedInventoryRotation;
}
