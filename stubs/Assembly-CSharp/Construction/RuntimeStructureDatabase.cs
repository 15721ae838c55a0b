// Stand-in for Assembly-CSharp (Construction.RuntimeStructureDatabase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public partial class RuntimeStructureDatabase : global::UnityEngine.MonoBehaviour
    {
        public RuntimeStructureDatabase(nint pointer) : base(pointer) { }
        public RuntimeStructureDatabase() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetStructure(int arg0, int arg1, out global::Construction.Structure arg2) { arg2 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::Construction.RuntimeStructureDatabase arg0) { arg0 = default!; return default!; }
        public static bool IsLoadingSave { get; set; }
        public static bool IsLoadingPrefab { get; set; }
        public static global::Il2CppSystem.Collections.Generic.List<global::Construction.IStructure> DirtiedStructureCache { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetStructureDirty(global::Construction.IStructure arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ClearDirtiedStructuresCache() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Endnight_Animation_ILastUpdateProxyReceiver_LastUpdate() {  }
        public global::Sons.Crafting.CraftingRecipeDatabase _database;
        public object _structures;
        public object _playerRoleData;
        public bool IsLocked { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LoadStructuresFromData(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Il2CppSystem.Collections.Generic.List<global::Construction.RuntimeStructureDatabase.StructureData>> arg0, ref global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Construction.Structure>> arg1, bool arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ExecutePendingActions() {  }
        public static global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Il2CppSystem.Object> StructureGenerators { get; set; }
        public partial class RegisterStructureAction : global::Il2CppSystem.Object
        {
            public RegisterStructureAction(nint pointer) : base(pointer) { }
            public RegisterStructureAction() : base(global::System.IntPtr.Zero) { }
            public global::Construction.Structure Structure { get; set; }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Execute() {  }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Execute(global::Construction.RuntimeStructureDatabase arg0) {  }
        }
        public partial class StructureData : global::Il2CppSystem.Object
        {
            public StructureData(nint pointer) : base(pointer) { }
            public StructureData() : base(global::System.IntPtr.Zero) { }
        }
    }
}
