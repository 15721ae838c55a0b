// Stand-in for Assembly-CSharp (Sons.Wearable.Armour.PlayerArmourSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Wearable.Armour
{
    public partial class PlayerArmourSystem : global::UnityEngine.MonoBehaviour
    {
        public PlayerArmourSystem(nint pointer) : base(pointer) { }
        public PlayerArmourSystem() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::WearableSlots> _armourSlotOrder;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Wearable.Armour.PlayerArmourSystem.ArmourSlotData> _armourSlotData;
        public float _goldenArmourGeneralDamageMultiplier;
        public float _goldenArmourDemonicDamageMultiplier;
        public int _nextAvailableArmourSlotIndex;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryUnequipSlot(global::WearableSlots arg0, bool destroy) {  return default!; }
        public global::Sons.Wearable.Clothing.PlayerClothingSystem _clothingSystem;
        public global::Il2CppSystem.Action<global::ArmourPiece, global::WearableSlots> OnArmourBroken { get; set; }
        public bool _techArmourComplete;
        public global::Il2CppSystem.Action<global::ArmourPiece, global::WearableSlots> OnArmourEquipped { get; set; }
        public global::Il2CppSystem.Action<global::ArmourPiece, global::WearableSlots> OnArmourUnequipped { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Start() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EquipToNextAvailableSlot() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EquipToSlot() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CalculateRemainingDamageAfterArmourHit() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void WearArmourList() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnClothingEquippedEvent() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnValidate() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CheckForTechArmour() {  }
        public partial class ArmourSlotData : global::Il2CppSystem.Object
        {
            public ArmourSlotData(nint pointer) : base(pointer) { }
            public ArmourSlotData() : base(global::System.IntPtr.Zero) { }
            public float RemainingArmourpoints { get; set; }
            public global::ArmourPiece ArmourPiece { get; set; }
            public global::UnityEngine.Component ArmourInstance { get; set; }
            public int Count { get; set; }
            public object Slot { get; set; }
        }
        public partial class PlayerArmourSaveData : global::Il2CppSystem.Object
        {
            public PlayerArmourSaveData(nint pointer) : base(pointer) { }
            public PlayerArmourSaveData() : base(global::System.IntPtr.Zero) { }
        }
    }
}
