// Stand-in for Assembly-CSharp (TheForest.Items.Special.HeldOnlyItemController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Items.Special
{
    public partial class HeldOnlyItemController : global::UnityEngine.MonoBehaviour
    {
        public HeldOnlyItemController(nint pointer) : base(pointer) { }
        public HeldOnlyItemController() : base(global::System.IntPtr.Zero) { }
        public object _heldOnlyItems;
        public int _heldCount;
        public global::Sons.Inventory.ItemInstance _heldItemInstance;
        public object _ItemAddedEvent_k__BackingField;
        public object _ItemRemovedEvent_k__BackingField;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Lift(int arg0, global::Sons.Inventory.ItemInstance arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool PutDown(bool arg0, bool arg1, bool arg2, object arg3, int arg4, int arg5) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoveHeldItem(bool arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DropAll() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void IKnockDownReceiver_OnKnockDownStarted() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void IEnterSwimmingReceiver_OnEnterSwimming() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetInfiniteItemsHackSetting(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetPlaceFullLoadHackSetting(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object GetHeldItem() {  return default!; }
        public global::UnityEngine.Object _player;
        public float _logDropForce;
        public float _logDropUpForce;
        public global::UnityEngine.Transform transform;
        public int _heldItemId;
        public partial class __c__DisplayClass32_0 : global::Il2CppSystem.Object
        {
            public __c__DisplayClass32_0(nint pointer) : base(pointer) { }
            public __c__DisplayClass32_0() : base(global::System.IntPtr.Zero) { }
            public partial class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique : global::Il2CppSystem.Object
            {
                public ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique(nint pointer) : base(pointer) { }
                public ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique() : base(global::System.IntPtr.Zero) { }
            }
        }
        public partial class _DelaySetActive_d__36 : global::Il2CppSystem.Object
        {
            public _DelaySetActive_d__36(nint pointer) : base(pointer) { }
            public _DelaySetActive_d__36() : base(global::System.IntPtr.Zero) { }
        }
        public partial class _SpawnDropItemDelayed_d__39 : global::Il2CppSystem.Object
        {
            public _SpawnDropItemDelayed_d__39(nint pointer) : base(pointer) { }
            public _SpawnDropItemDelayed_d__39() : base(global::System.IntPtr.Zero) { }
            public object __4__this;
        }
        public partial class HeldOnlyItemSaveData : global::Il2CppSystem.Object
        {
            public HeldOnlyItemSaveData(nint pointer) : base(pointer) { }
            public HeldOnlyItemSaveData() : base(global::System.IntPtr.Zero) { }
        }
    }
}
