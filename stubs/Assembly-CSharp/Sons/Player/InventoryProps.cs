// Stand-in for Assembly-CSharp (Sons.Player.InventoryProps): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Player
{
    public partial class InventoryProps : global::UnityEngine.MonoBehaviour
    {
        public InventoryProps(nint pointer) : base(pointer) { }
        public InventoryProps() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _playerInventory;
        public global::UnityEngine.Animator _playerAnimator;
        public global::Il2CppSystem.Collections.Generic.Dictionary<int, global::UnityEngine.GameObject> _gameObjectInstances;
        public object _leftHandWideBlendCoroutine;
        public global::PlayerAnimatorControl _playerAnimatorControl;
        public global::UnityEngine.Transform _leftHeldParent;
        public global::UnityEngine.Transform _rightHeldParent;
        public global::UnityEngine.Transform _playerTransform;
        public global::UnityEngine.GameObject _playerBase;
        public global::Sons.Animation.AnimationEventReceiver _playerAnimEventReceiver;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void MatchLocalTransforms(global::UnityEngine.Transform arg0, global::UnityEngine.Transform arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Player.InventoryProps.PropDefinition GetPropDefinitionForItem(int arg0, object arg1) {  return default!; }
        public global::Il2CppSystem.Action<int, bool> OnHeldItemRemoved { get; set; }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Player.InventoryProps.PropDefinition> _propDefinitions;
        public global::Il2CppSystem.Action<global::UnityEngine.GameObject, global::Sons.Player.InventoryProps.PropDefinition, global::Sons.Inventory.ItemInstance> OnHeldItemInitialized { get; set; }
        public float _leftHandWidePoseBlendSpeedMultiplier;
        public partial class PropDefinition : global::Il2CppSystem.Object
        {
            public PropDefinition(nint pointer) : base(pointer) { }
            public PropDefinition() : base(global::System.IntPtr.Zero) { }
            public int _itemId;
            public global::UnityEngine.Transform _heldLocator;
        }
    }
}
