// Stand-in for Assembly-CSharp (Sons.Gameplay.PlayerGolfCartDriverAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PlayerGolfCartDriverAction : global::Sons.Gameplay.PlayerGolfCartAction
    {
        public PlayerGolfCartDriverAction(nint pointer) : base(pointer) { }
        public PlayerGolfCartDriverAction() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Action<global::UnityEngine.InputSystem.InputAction.CallbackContext> _zoomMapAction;
        public object _driverConnectIkCoroutine;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdate() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisconnectPlayerHook(global::Sons.Gameplay.GolfCartController arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ClearInputs() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisconnectIk(global::Sons.Gameplay.GolfCartController arg0) {  }
    }
}
