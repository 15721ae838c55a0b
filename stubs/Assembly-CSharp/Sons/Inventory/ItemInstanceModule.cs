// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstanceModule : global::Il2CppSystem.Object
    {
        public ItemInstanceModule(nint pointer) : base(pointer) { }
        public ItemInstanceModule() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LoadFromSave(global::Sons.Inventory.ItemInstanceModule.SaveData arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Instantiate() {  }
        public int ItemId { get; set; }
        public bool _isInstantiated;
        public partial class SaveData : global::Il2CppSystem.Object
        {
            public SaveData(nint pointer) : base(pointer) { }
            public SaveData() : base(global::System.IntPtr.Zero) { }
            public int ModuleId { get; set; }
        }
    }
}
