// Stand-in for Assembly-CSharp (Sons.Gameplay.GolfCartRadio): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class GolfCartRadio : global::UnityEngine.MonoBehaviour
    {
        public GolfCartRadio(nint pointer) : base(pointer) { }
        public GolfCartRadio() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Items.RadioPlayer _radioPlayer;
        public global::UnityEngine.GameObject _radioScreenVisuals;
        public bool _hasLocalDriver;
        public global::IPlayerState _driverState;
        public bool _areRadioControlsActive;
        public bool _uiIsActive;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnLocalDriverDisconnected() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnNetworkDriverDisconnected() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ShowUiButtons(bool arg0) {  }
        public global::Sons.Gameplay.GolfCartController _golfCartController;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnLocalDriverConnected() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnNetworkDriverConnected(global::IPlayerState arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PushLocalPlayerRadioDataToNetwork() {  }
        public int Length { get; set; }
        public global::Sons.Gameplay.GolfCartRadio this[int index] { get => default!; set { } }
    }
}
