// Stand-in for Assembly-CSharp (Sons.Wearable.Clothing.PlayerClothingSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Wearable.Clothing
{
    public partial class PlayerClothingSystem : global::UnityEngine.MonoBehaviour
    {
        public PlayerClothingSystem(nint pointer) : base(pointer) { }
        public PlayerClothingSystem() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsWearingItem(int arg0) {  return default!; }
        public global::Il2CppSystem.Collections.Generic.List<int> _clothingIdsCurrentlyLoading;
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppSystem.Object> _delayedBlendShapeDataToApply;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Wearable.Clothing.PlayerClothingSystem.ClothingHookupData> _clothingHookupData;
        public global::Il2CppSystem.Collections.Generic.List<int> _itemIdsToAddBackToInventory;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.ItemInstance> _itemInstancesToAddBackToInventory;
        public global::Il2CppSystem.Collections.Generic.List<int> _cachedClothingPriorToGoldenArmour;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ApplyBlendShapeWeight(int arg0, int arg1, int arg2, int arg3) {  }
        public global::Il2CppSystem.Action<int, global::Sons.Inventory.ItemInstance> OnClothingEquipped { get; set; }
        public partial class ClothingHookupData : global::Il2CppSystem.Object
        {
            public ClothingHookupData(nint pointer) : base(pointer) { }
            public ClothingHookupData() : base(global::System.IntPtr.Zero) { }
            public global::Sons.Wearable.Clothing.ClothingPiece ClothingPiece { get; set; }
            public global::Sons.Inventory.ItemInstance ItemInstance { get; set; }
            public object Slot { get; set; }
        }
    }
}
