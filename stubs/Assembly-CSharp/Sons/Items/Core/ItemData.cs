// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ItemData : global::UnityEngine.MonoBehaviour
    {
        public ItemData(nint pointer) : base(pointer) { }
        public ItemData() : base(global::System.IntPtr.Zero) { }
        public int _id;
        public global::UnityEngine.Transform PickupPrefab { get; set; }
        public global::UnityEngine.Transform _heldPrefab;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Items.Core.StatEffect> _ownedStatEffect;
        public global::Sons.Items.Core.EquipmentSlot _equipmentSlot;
        public bool _eachInstanceIsUnique;
        public bool _alwaysDropOnUnequip;
        public bool _canNotBeStored;
        public int _maxAmount;
        public global::AmmoProperties _ammoProperties;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Items.Core.StatEffect> _equippedStatEffect;
        public int Id { get; set; }
        public bool DropsOnDeath { get; set; }
        public bool _hasVisualVariant;
        public bool _canBePlated;
        public float _leftHandWidePoseBlend;
        public string _name;
        public bool _hasFirstLook;
        public bool _playFirstLookAtBeforeEveryEquip;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::Sons.Items.Core.AnimatorVariables> _equippedAnimVars;
        public global::Sons.Items.Core.ItemData.Types _type;
        public global::Sons.Items.Core.VolumeContainerItemData _volumeContainerData;
        public global::Sons.Items.Core.PerishableItemData _perishableData;
        public bool _isVolumeContainer;
        public bool _isPerishable;
        public global::UnityEngine.Object _pickupPrefab;
        public bool _canBeSpawned;
        public bool _isDismemberedLimb;
        public bool _hasBloodReveal;
        public bool _isStructureElement;
        public bool _isGPSLocator;
        public bool _isUpgradeableArrow;
        public bool _requiresBothHands;
        public bool _firstLookRequiresBothHands;
        public float AmmoDamageMult { get; set; }
        public bool IsPerishable { get; set; }
        public bool CanBePlated { get; set; }
        public bool HasVisualVariant { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Items.Core.StatEffect> _usedStatEffect;
    }
}
