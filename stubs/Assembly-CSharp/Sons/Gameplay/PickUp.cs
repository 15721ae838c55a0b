// Stand-in for Assembly-CSharp (Sons.Gameplay.PickUp): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PickUp : global::UnityEngine.MonoBehaviour
    {
        public PickUp(nint pointer) : base(pointer) { }
        public PickUp() : base(global::System.IntPtr.Zero) { }
        public int _itemId;
        public global::Sons.Inventory.ItemInstance _ItemInstance_k__BackingField;
        public global::Sons.Gameplay.PickUp.AmountRange _amount;
        public int _amountToAdd;
        public bool _infinite;
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppSystem.Object> _additionalItems;
        public object _spawnOnPickup;
        public object _spawnAfterPickupPrefab;
        public object _spawnAfterPickupPrefab2;
        public bool _spawnSpiders;
        public int _remainingItemCountNotCollected;
        public bool _pendingDestroyThroughBolt;
        public bool _isBeingDestroyed;
        public bool _isCollected;
        public bool _Used_k__BackingField;
        public global::UnityEngine.GameObject _destroyTarget;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetDynamic(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetItemInstance(global::Sons.Inventory.ItemInstance arg0, bool arg1) {  }
        public bool _forceDisabled;
        public bool _disableInsteadOfDestroy;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _cachedBoltEntity;
        public bool _destroyIfAlreadyOwned;
        public bool _destroyIfFull;
        public bool _forceAutoEquip;
        public bool _needsFullBodyInteraction;
        public bool _poolManagerDespawnCreature;
        public object _spawnAfterPickupTr;
        public bool isKinematic;
        public global::UnityEngine.Vector3 position;
        public global::UnityEngine.Quaternion rotation;
        public global::UnityEngine.Object entity;
        public global::UnityEngine.Object _armourSystem;
        public global::UnityEngine.Object _clothingSystem;
        public global::UnityEngine.Object _raceSystem;
        public global::UnityEngine.Object _inventoryProps;
    }
}
