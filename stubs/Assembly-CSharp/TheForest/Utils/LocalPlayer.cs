// Stand-in for Assembly-CSharp (TheForest.Utils.LocalPlayer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class LocalPlayer : global::UnityEngine.MonoBehaviour
    {
        public LocalPlayer(nint pointer) : base(pointer) { }
        public LocalPlayer() : base(global::System.IntPtr.Zero) { }
        public static global::TheForest.Utils.LocalPlayer _instance;
        public static global::UnityEngine.Transform MainCamTr { get; set; }
        public static global::TheForest.Items.Inventory.PlayerInventory _Inventory_k__BackingField;
        public static bool ConstructionBlockingPrimaryInteraction { get; set; }
        public static bool IsInMidAction { get; set; }
        public static global::UnityEngine.Animator _Animator_k__BackingField;
        public static global::BoltEntity Entity { get; set; }
        public static global::UnityEngine.GameObject PlayerBase { get; set; }
        public static global::UnityEngine.Transform Transform { get; set; }
        public static global::FirstPersonCharacter FpCharacter { get; set; }
        public static global::UnityEngine.Rigidbody Rigidbody { get; set; }
        public static global::UnityEngine.Animator Animator { get; set; }
        public static global::PlayerAnimatorControl AnimControl { get; set; }
        public static global::SimpleMouseRotator MainRotator { get; set; }
        public static global::SimpleMouseRotator CamRotator { get; set; }
        public static global::UnityEngine.GameObject GameObject { get; set; }
        public static global::camFollowHead CamFollowHead { get; set; }
        public static global::playerScriptSetup ScriptSetup { get; set; }
        public static global::PlayerStats Stats { get; set; }
        public static global::TheForest.Items.Inventory.PlayerInventory Inventory { get; set; }
        public static global::Sons.Physics.WaterLevelSensor WaterLevelSensor { get; set; }
        public static bool InWater { get; set; }
        public static bool IsInCaves { get; set; }
        public static global::UnityEngine.Transform _Transform_k__BackingField;
        public static global::UnityEngine.Rigidbody _Rigidbody_k__BackingField;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void TeleportToForPlayerSpawn(global::UnityEngine.Vector3 arg0, global::UnityEngine.Quaternion arg1) {  }
        public static global::PlayerAnimatorControl _AnimControl_k__BackingField;
        public static global::FirstPersonCharacter _FpCharacter_k__BackingField;
        public static global::SimpleMouseRotator _MainRotator_k__BackingField;
        public static global::SimpleMouseRotator _CamRotator_k__BackingField;
        public static global::camFollowHead _CamFollowHead_k__BackingField;
        public static global::Sons.Ai.Vail.StimuliTypes.PlayerStimuli _PlayerStimuli_k__BackingField;
        public static global::Sons.Wearable.Clothing.PlayerClothingSystem ClothingSystem { get; set; }
        public static bool IsInWorld { get; set; }
        public static global::Vitals Vitals { get; set; }
        public static global::PlayerStats _Stats_k__BackingField;
        public static global::UnityEngine.Camera MainCam { get; set; }
        public static global::UnityEngine.GameObject SpecialActions { get; set; }
        public static global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase State { get; set; }
        public static global::Sons.Wearable.Race.PlayerRaceSystem RaceSystem { get; set; }
        public static global::UnityEngine.Object InventoryCam { get; set; }
        public static global::playerHitReactions HitReactions { get; set; }
        public static global::Sons.Physics.WaterLevelSensor _WaterLevelSensor_k__BackingField;
        public static global::BoltEntity _Entity_k__BackingField;
        public static global::UnityEngine.Object PlayerStimuli { get; set; }
        public static global::UnityEngine.Transform _MainCamTr_k__BackingField;
        public global::TheForest.Items.Inventory.PlayerInventory _inventory;
        public static global::Vitals _Vitals_k__BackingField;
        public static global::Endnight.Extensions.Grabber Grabber { get; set; }
        public static global::UnityEngine.Transform HeadTr { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _transform;
        public global::PlayerStats _stats;
        public global::Vitals _vitals;
        public global::UnityEngine.Object _animControl;
        public global::UnityEngine.Object _fpc;
        public global::UnityEngine.Object _waterLevelSensor;
    }
}
