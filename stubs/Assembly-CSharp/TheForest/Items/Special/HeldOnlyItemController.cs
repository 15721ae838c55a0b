// Stand-in for Assembly-CSharp (TheForest.Items.Special.HeldOnlyItemController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Items.Special
{
    public partial class HeldOnlyItemController : global::UnityEngine.MonoBehaviour
    {
        public HeldOnlyItemController(nint pointer) : base(pointer) { }
        public HeldOnlyItemController() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::TheForest.Items.Special.HeldOnlyItemController.ControllerItemData> _heldOnlyItems;
        public int _heldCount;
        public global::Sons.Inventory.ItemInstance _heldItemInstance;
        public global::Il2CppSystem.Object _ItemAddedEvent_k__BackingField;
        public global::Il2CppSystem.Object _ItemRemovedEvent_k__BackingField;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Lift(int arg0, global::Sons.Inventory.ItemInstance arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool PutDown(bool arg0, bool arg1, bool arg2, object arg3, int arg4, int arg5) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoveHeldItem(bool arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DropAll() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void IKnockDownReceiver_OnKnockDownStarted() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void IEnterSwimmingReceiver_OnEnterSwimming() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetInfiniteItemsHackSetting(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetPlaceFullLoadHackSetting(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::TheForest.Items.Special.HeldOnlyItemController.ControllerItemData GetHeldItem() {  return default!; }
        public global::TheForest.Items.Inventory.PlayerInventory _player;
        public float _logDropForce;
        public float _logDropUpForce;
        public int _heldItemId;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::TheForest.Items.Special.HeldOnlyItemController.ControllerItemData GetControlledItem(int arg0) {  return default!; }
        public global::UnityEngine.Vector3 _dropSpawnOffset;
        public global::UnityEngine.Vector3 _dropSpawnRotationOffsetMin;
        public global::UnityEngine.Vector3 _dropSpawnRotationOffsetMax;
        public global::UnityEngine.Vector3 _logDropTorqueMin;
        public global::UnityEngine.Vector3 _logDropTorqueMax;
        public int Amount { get; set; }
        public bool InfiniteHack { get; set; }
        public bool PlaceFullLoadHack { get; set; }
        public bool HasItem { get; set; }
        public global::Il2CppSystem.Object HeldItem { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateBoltEntity() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void InitSettings() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Sons_Save_ISaveGameSerializer_TheForest_Items_Special_HeldOnlyItemController_HeldOnlyItemSaveData__OnDeserialize() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DelaySetActive() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SpawnDropItemDelayed() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SpawnHeldItemDrop() {  }
        public partial class __c__DisplayClass32_0 : global::Il2CppSystem.Object
        {
            public __c__DisplayClass32_0(nint pointer) : base(pointer) { }
            public __c__DisplayClass32_0() : base(global::System.IntPtr.Zero) { }
            public partial class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique : global::Il2CppSystem.Object
            {
                public ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique(nint pointer) : base(pointer) { }
                public ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique() : base(global::System.IntPtr.Zero) { }
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext(bool arg0) {  return default!; }
            }
        }
        public partial class _DelaySetActive_d__36 : global::Il2CppSystem.Object
        {
            public _DelaySetActive_d__36(nint pointer) : base(pointer) { }
            public _DelaySetActive_d__36() : base(global::System.IntPtr.Zero) { }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext(bool arg0) {  return default!; }
        }
        public partial class _SpawnDropItemDelayed_d__39 : global::Il2CppSystem.Object
        {
            public _SpawnDropItemDelayed_d__39(nint pointer) : base(pointer) { }
            public _SpawnDropItemDelayed_d__39() : base(global::System.IntPtr.Zero) { }
            public global::TheForest.Items.Special.HeldOnlyItemController __4__this;
            public global::Sons.Inventory.ItemInstance _heldItemInstance_5__2;
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext(bool arg0) {  return default!; }
        }
        public partial class ControllerItemData : global::Il2CppSystem.Object
        {
            public ControllerItemData(nint pointer) : base(pointer) { }
            public ControllerItemData() : base(global::System.IntPtr.Zero) { }
            public int _itemId;
            public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.GameObject> _held;
            public global::Sons.Items.Core.ItemData _itemCache;
        }
        public partial class HeldOnlyItemSaveData : global::Il2CppSystem.Object
        {
            public HeldOnlyItemSaveData(nint pointer) : base(pointer) { }
            public HeldOnlyItemSaveData() : base(global::System.IntPtr.Zero) { }
        }
    }
}
