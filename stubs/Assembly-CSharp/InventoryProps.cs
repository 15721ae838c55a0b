// Stand-in for Assembly-CSharp (InventoryProps): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class InventoryProps : global::UnityEngine.MonoBehaviour
{
    public InventoryProps(nint pointer) : base(pointer) { }
    public InventoryProps() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _playerInventory;
    public global::UnityEngine.Animator _playerAnimator;
    public object _gameObjectInstances;
    public object _leftHandWideBlendCoroutine;
    public global::PlayerAnimatorControl _playerAnimatorControl;
    public global::UnityEngine.Transform _leftHeldParent;
    public global::UnityEngine.Transform _rightHeldParent;
    public global::UnityEngine.Transform _playerTransform;
    public global::UnityEngine.GameObject _playerBase;
    public partial class PropDefinition : global::Il2CppSystem.Object
    {
        public PropDefinition(nint pointer) : base(pointer) { }
        public PropDefinition() : base(global::System.IntPtr.Zero) { }
        public int _itemId;
        public global::UnityEngine.Transform _heldLocator;
    }
}
