// Stand-in for Assembly-CSharp (Sons.Gameplay.GenericInteraction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class GenericInteraction : global::UnityEngine.MonoBehaviour
    {
        public GenericInteraction(nint pointer) : base(pointer) { }
        public GenericInteraction() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Object _proxyTriggerSource;
        public bool _playerNetworkInteractionWaiting;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void InputActionTriggered(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CheckInputAction() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool InputActionTriggered() {  return default!; }
    }
}
