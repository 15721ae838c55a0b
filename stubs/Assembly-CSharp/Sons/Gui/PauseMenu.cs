// Stand-in for Assembly-CSharp (Sons.Gui.PauseMenu): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class PauseMenu : global::UnityEngine.MonoBehaviour
    {
        public PauseMenu(nint pointer) : base(pointer) { }
        public PauseMenu() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _activateForMenu;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _deactivateForOptions;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _deactivateForPlayers;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _deactivateForSave;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _deactivateForLoad;
        public bool _isActive;
        public bool _optionsMenuActive;
        public bool _playersMenuActive;
        public bool _saveMenuActive;
        public bool _loadMenuActive;
        public static global::Sons.Gui.PauseMenu _instance;
        public static bool IsActive { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Start() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Open() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetActiveInternal() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Close() {  }
    }
}
