// Stand-in for Assembly-CSharp (IPlayerState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IPlayerState : global::Il2CppSystem.Object
{
    public IPlayerState(nint pointer) : base(pointer) { }
    public IPlayerState() : base(global::System.IntPtr.Zero) { }
    public bool FX_Fire { get; set; }
    public bool IsInMidAction { get; set; }
    public int Dying { get; set; }
    public bool RadioIsOn { get; set; }
    public int RadioTrackHash { get; set; }
    public global::Bolt.NetworkTransform Transform { get; set; }
    public global::Bolt.NetworkArray_Integer PlayerArmourIds { get; set; }
    public global::Bolt.NetworkArray_Integer HeldItems { get; set; }
    public global::Bolt.NetworkArray_Integer PlayerClothingIds { get; set; }
    public int RightHandItemPlatingState { get; set; }
    public int RightHandVisualVariantNum { get; set; }
    public bool ShowLoadedAmmo { get; set; }
    public global::HeldItemSlotTransfer HeldItemEquipSlotTransfer { get; set; }
    public bool RightHandItemIsLit { get; set; }
    public int PlayerRace { get; set; }
    public int CurrentView { get; set; }
    public int TiedUpState { get; set; }
    public int HeldOnlyItemId { get; set; }
    public int HeldOnlyItemCount { get; set; }
    public global::Bolt.NetworkArray_Objects<global::HeldItemWeaponMods> HeldItemsWeaponMods { get; set; }
    public global::PerishableItemInstanceModuleBoltData HeldRightHandItemPerishableState { get; set; }
    public global::DismemberItemInstanceModuleBoltData HeldRightHandItemDismemberState { get; set; }
    public bool IsWaitingToSleep { get; set; }
    public bool InMenus { get; set; }
    public bool DisableBodyColliders { get; set; }
    public bool DrivingGolfCart { get; set; }
    public bool PassengerGolfCart { get; set; }
    public bool onRaft;
    public bool zipLineAttach;
    public bool HeadIsUnderwater { get; set; }
    public float spineBlendX;
    public bool clampSpine;
    public float tiredFloat;
    public float coldFloat;
    public float treeHeightBlend;
    public bool rightHandActive;
    public bool HasBackpack { get; set; }
    public bool IsGoldArmorPlated { get; set; }
    public int RightHandHeldItemId { get; set; }
    public float hSpeed;
    public float vSpeed;
    public float overallSpeed;
    public float crouch;
    public float climbSpeed;
    public float inWaterBlend;
    public bool inWater;
    public int caveMask;
    public int Expression { get; set; }
    public float RightHandHeldItemIdFloat { get; set; }
    public bool LeftHandItemIsInactive { get; set; }
    public global::Bolt.NetworkTransform RaftTransform { get; set; }
    public global::Bolt.NetworkTransform HeadVR { get; set; }
    public global::Bolt.NetworkTransform RightHandVR { get; set; }
    public global::Bolt.NetworkTransform LeftHandVR { get; set; }
    public global::Bolt.NetworkTransform ConnectedTransform { get; set; }
    public object OnknockBackTrigger { get; set; }
}
