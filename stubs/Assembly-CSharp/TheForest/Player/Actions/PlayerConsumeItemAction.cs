// Stand-in for Assembly-CSharp (TheForest.Player.Actions.PlayerConsumeItemAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Player.Actions
{
    public partial class PlayerConsumeItemAction : global::UnityEngine.MonoBehaviour
    {
        public PlayerConsumeItemAction(nint pointer) : base(pointer) { }
        public PlayerConsumeItemAction() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject _cursorState;
        public float _inventoryUpperBodyBlendTime;
        public bool _isConsuming;
        public bool _updateHeldAnimator;
        public global::UnityEngine.Object _heldInstance;
        public global::UnityEngine.Object _heldAnimator;
        public global::Sons.Inventory.ItemInstance _itemInstance;
        public global::TheForest.Player.Actions.PlayerConsumeItemAction.OnConsumeComplete _onConsumeComplete;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ClearPlayerState() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnInterrupted() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ConsumeItem(global::Sons.Inventory.ItemInstance arg0, bool arg1, global::TheForest.Player.Actions.PlayerConsumeItemAction.OnConsumeComplete arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ApplyStats(global::Sons.Inventory.ItemInstance arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ConsumeComplete() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FadeInLayer(float arg0, int arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FadeOutLayer(float arg0, int arg1) {  }
        public partial class _ConsumeItemRoutine_d__16 : global::Il2CppSystem.Object
        {
            public _ConsumeItemRoutine_d__16(nint pointer) : base(pointer) { }
            public _ConsumeItemRoutine_d__16() : base(global::System.IntPtr.Zero) { }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
        }
        public partial class _FadeInLayer_d__22 : global::Il2CppSystem.Object
        {
            public _FadeInLayer_d__22(nint pointer) : base(pointer) { }
            public _FadeInLayer_d__22() : base(global::System.IntPtr.Zero) { }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
            public int __1__state;
            public int targetLayer;
            public float blendTime;
        }
        public partial class _FadeOutLayer_d__21 : global::Il2CppSystem.Object
        {
            public _FadeOutLayer_d__21(nint pointer) : base(pointer) { }
            public _FadeOutLayer_d__21() : base(global::System.IntPtr.Zero) { }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
            public int __1__state;
            public int targetLayer;
            public float blendTime;
        }
        public partial class OnConsumeComplete : global::Il2CppSystem.Object
        {
            public OnConsumeComplete(nint pointer) : base(pointer) { }
            public OnConsumeComplete() : base(global::System.IntPtr.Zero) { }
            /// <summary>
            /// Both arguments are ignored and only a zero pointer is wrapped, so this stub binds no
            /// target or method, unlike the game's delegate constructor.
            /// </summary>
            public OnConsumeComplete(global::Sons.Inventory.InventoryEdibleItem arg0, nint arg1) : base(global::System.IntPtr.Zero) {  }
        }
    }
}
