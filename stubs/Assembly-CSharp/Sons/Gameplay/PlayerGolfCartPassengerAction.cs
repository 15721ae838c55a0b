// Stand-in for Assembly-CSharp (Sons.Gameplay.PlayerGolfCartPassengerAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PlayerGolfCartPassengerAction : global::Sons.Gameplay.PlayerGolfCartAction
    {
        public PlayerGolfCartPassengerAction(nint pointer) : base(pointer) { }
        public PlayerGolfCartPassengerAction() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Action<global::UnityEngine.InputSystem.InputAction.CallbackContext> _zoomMapAction;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LastUpdate() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisconnectPlayerHook(global::Sons.Gameplay.GolfCartController arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ClearInputs() {  }
    }
}
