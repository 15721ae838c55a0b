// Stand-in for Assembly-CSharp (Sons.Gameplay.PlayerGolfCartAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PlayerGolfCartAction : global::UnityEngine.MonoBehaviour
    {
        public PlayerGolfCartAction(nint pointer) : base(pointer) { }
        public PlayerGolfCartAction() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Gameplay.GolfCartPlayerState _state;
        public bool _hasSetupInputs;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Animation.ILayerBehaviourActivator> _cachedFullBodyActivators;
        public global::UnityEngine.GameObject _inputStateHolder;
        public global::UnityEngine.Transform _networkProxyConnectedTransform;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Disconnect(global::Sons.Gameplay.GolfCartController arg0, bool arg1) {  }
    }
}
