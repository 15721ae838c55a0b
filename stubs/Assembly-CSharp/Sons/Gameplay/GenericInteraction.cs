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
    }
}
