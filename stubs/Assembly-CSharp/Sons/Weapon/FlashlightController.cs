// Stand-in for Assembly-CSharp (Sons.Weapon.FlashlightController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class FlashlightController : global::UnityEngine.MonoBehaviour
    {
        public FlashlightController(nint pointer) : base(pointer) { }
        public FlashlightController() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Inventory.ItemInstance _itemInstance;
        public global::Sons.Inventory.VolumeContainerItemInstanceModule _powerCapacity;
        public float _fullChargeDurationMinutes;
        public float _powerDrainRate;
        public float _autoRefilThreshold;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsLocalPlayer() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
    }
}
