// Stand-in for Assembly-CSharp (Sons.Inventory.PerishableItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class PerishableItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public PerishableItemInstanceModule(nint pointer) : base(pointer) { }
        public PerishableItemInstanceModule() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Items.Core.PerishableItemData.State _currentState;
        public new bool _isInstantiated;
        public bool _PauseDecay_k__BackingField;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetState(global::Sons.Items.Core.PerishableItemData.State arg0, float arg1, bool arg2) {  }
        public float _remainingSecondsUntilDecay;
        public global::Sons.Items.Core.PerishableItemData.StateData _CurrentStateData_k__BackingField;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Inventory.ItemInstanceModule.SaveData GetSaveData() {  return default!; }
        public object _itemObject;
        public new int ItemId { get; set; }
        public global::Sons.Items.Core.PerishableItemData _data;
        public global::Sons.Items.Core.PerishableItemData.StateData CurrentStateData { get; set; }
        public float TimeRemainingInState { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void Update() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Decay() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void LoadFromSave(global::Sons.Inventory.ItemInstanceModule.SaveData arg0) {  }
        public partial class PerishableSaveData : global::Il2CppSystem.Object
        {
            public PerishableSaveData(nint pointer) : base(pointer) { }
            public PerishableSaveData() : base(global::System.IntPtr.Zero) { }
            public float TimeRemainingInState { get; set; }
            public bool PauseDecay { get; set; }
        }
    }
}
