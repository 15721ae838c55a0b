// Stand-in for bolt (PlayerState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerState : global::Bolt.NetworkState
{
    /// <summary>
    /// Properties here only store values; a Bolt state property write is also marked for sending to
    /// other peers.
    /// </summary>
    public PlayerState(nint pointer) : base(pointer) { }
    public PlayerState() : base(global::System.IntPtr.Zero) { }
    public float CharacterScale { get; set; }
    public float MecanimSpeed { get; set; }
    public int PlayerRace { get; set; }
    public int PlayerVariationHair { get; set; }
    public float hSpeed;
    public int itemAtFeet;
    public float vSpeed;
    public float overallSpeed;
    public float weaponHit;
    public float normCamX;
    public float normCamY;
    public float spineBlendX;
    public float tiredFloat;
    public float aimAtTarget;
    public float crouch;
    public float groundHeight;
    public bool logHeld;
    public int HeldOnlyItemId { get; set; }
    public int HeldOnlyItemCount { get; set; }
    public float coldFloat;
    public float inWaterBlend;
    public bool bodyHeld;
    public int CurrentView { get; set; }
    public bool FX_Fire { get; set; }
    public bool Bloody { get; set; }
    public bool Muddy { get; set; }
    public bool Cold { get; set; }
    public bool ShowLoadedAmmo { get; set; }
    public float TreeDensity { get; set; }
    public bool MolotovFire { get; set; }
    public bool DynamiteFire { get; set; }
    public bool isTargetting;
    public float axeBlend1;
    public float terrainAngle;
    public float singleArmBlock;
    public bool inWater;
    public bool onRaft;
    public bool IsWaitingToSleep { get; set; }
    public float climbSpeed;
    public int UnderfootSurface { get; set; }
    public bool UnderfootGore { get; set; }
    public bool zipLineAttach;
    public int LoopingEventPath { get; set; }
    public float shellBlend;
    public bool arrowFire;
    public bool clampSpine;
    public int SpearedFishType { get; set; }
    public float bowSpeed;
    public bool RightHandItemIsLit { get; set; }
    public bool LeftHandItemIsInactive { get; set; }
    public bool VREnabled { get; set; }
    public int RightHandHeldItemId { get; set; }
    public float RightHandHeldItemIdFloat { get; set; }
    public bool rightHandActive;
    public bool HeadIsUnderwater { get; set; }
    public int caveMask;
    public int Dying { get; set; }
    public int StimuliFlags { get; set; }
    public float VisibilityRangeMult { get; set; }
    public int TiedUpState { get; set; }
    public int MarkerHash { get; set; }
    public bool IsInMidAction { get; set; }
    public bool HasBackpack { get; set; }
    public int RightHandVisualVariantNum { get; set; }
    public int RightHandItemPlatingState { get; set; }
    public bool IsGoldArmorPlated { get; set; }
    public bool TactiPenHeld { get; set; }
    public bool TactiPadHeld { get; set; }
    public int Expression { get; set; }
    public bool DisableBodyColliders { get; set; }
    public int StandUpProps { get; set; }
    public float treeHeightBlend;
    public int HeldScrewStructureID { get; set; }
    public float RideLeanRightLeft { get; set; }
    public float RideLeanForwardBack { get; set; }
    public bool DrivingGolfCart { get; set; }
    public bool PassengerGolfCart { get; set; }
    public float PassengerGolfCartIndex { get; set; }
    public bool RadioIsOn { get; set; }
    public int RadioTrackHash { get; set; }
    public bool VirginiaLikesPlayer { get; set; }
    public int LeftGatherItem { get; set; }
    public int RightGatherItem { get; set; }
    public bool InMenus { get; set; }
    public int SpearedFishCount { get; set; }
    public bool IsRobbyDead { get; set; }
    public global::Bolt.NetworkArray_Integer HeldItems { get; set; }
    public global::Bolt.NetworkArray_Integer PlayerClothingIds { get; set; }
    public global::Bolt.NetworkArray_Integer PlayerArmourIds { get; set; }
    public global::Bolt.NetworkArray_Integer MapPieces { get; set; }
    public global::Bolt.NetworkArray_Integer ClothWeapons { get; set; }
    public global::Bolt.NetworkArray_Integer WeaponUpgrades { get; set; }
    public global::Bolt.NetworkArray_Integer QuickSelectItemIds { get; set; }
    public global::Bolt.NetworkArray_Integer MecanimLayerHashes { get; set; }
    public global::Bolt.NetworkArray_Float MecanimLayerWeights { get; set; }
    public global::Bolt.NetworkArray_Float MecanimLayerTimes { get; set; }
    public global::Bolt.NetworkTransform Transform { get; set; }
    public global::Bolt.NetworkTransform RaftTransform { get; set; }
    public global::Bolt.NetworkTransform HeadVR { get; set; }
    public global::Bolt.NetworkTransform RightHandVR { get; set; }
    public global::Bolt.NetworkTransform LeftHandVR { get; set; }
    public global::Bolt.NetworkTransform ConnectedTransform { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void GetDynamicInternal(string arg0, out int arg1) { arg1 = default!; }
    public new global::Il2CppSystem.Collections.Generic.List<global::Bolt.NetworkObj> RootObjects { get; set; }
    public new global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase RootState { get; set; }
    public new int OffsetProperties { get; set; }
    public new int OffsetStorage { get; set; }
    public new global::Bolt.NetworkStorage Storage { get; set; }
    public global::UnityEngine.Color PlayerColor { get; set; }
    public global::UnityEngine.Vector3 LoopingEventPosition { get; set; }
    public global::Bolt.IProtocolToken LoadedAmmoVisualInstance { get; set; }
    public global::BoltEntity RaftEntity { get; set; }
    public new global::Bolt.Entity Entity { get; set; }
    public string name;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetRaftEntityNetworkIdValue() { return RaftEntityNetworkId; }
    public global::Bolt.NetworkId RaftEntityNetworkId { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetCrafted(int arg0) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Get(string arg0, bool arg1) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void IncCrafted(int arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Set(string arg0, bool arg1) {  }
    public global::Bolt.NetworkArray_Objects<global::Bolt.ItemInfo> SharableStorage { get; set; }
    public global::Bolt.NetworkArray_Objects<global::HeldItemWeaponMods> HeldItemsWeaponMods { get; set; }
    public global::PerishableItemInstanceModuleBoltData HeldRightHandItemPerishableState { get; set; }
    public global::DismemberItemInstanceModuleBoltData HeldRightHandItemDismemberState { get; set; }
    public global::Bolt.StoredItemsData StoringItems { get; set; }
    public global::HeldItemSlotTransfer HeldItemEquipSlotTransfer { get; set; }
    public object OnknockBackTrigger { get; set; }
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Animator> Animators { get; set; }
}
