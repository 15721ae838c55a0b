// Stand-in for Assembly-CSharp (Sons.Cutscenes.InventoryCutscene): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Cutscenes
{
    public partial class InventoryCutscene : global::UnityEngine.MonoBehaviour
    {
        public InventoryCutscene(nint pointer) : base(pointer) { }
        public InventoryCutscene() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Inventory.InventoryCameraController _inventoryCameraController;
        public bool _initialized;
        public bool _isPlayingLocally;
        public bool _isShuttingDown;
        public bool _isCleaningUp;
        public bool _inQuickSelectMode;
        public bool _inConstructionMaterialMode;
        public global::Il2CppSystem.Object _playerAnimator;
    }
}
