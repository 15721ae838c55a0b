// Stand-in for Assembly-CSharp (Sons.Gameplay.PlayerGolfCartDriverAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PlayerGolfCartDriverAction : global::Sons.Gameplay.PlayerGolfCartAction
    {
        public PlayerGolfCartDriverAction(nint pointer) : base(pointer) { }
        public PlayerGolfCartDriverAction() : base(global::System.IntPtr.Zero) { }
        public object _zoomMapAction;
        public object _driverConnectIkCoroutine;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdate() {  }
    }
}
