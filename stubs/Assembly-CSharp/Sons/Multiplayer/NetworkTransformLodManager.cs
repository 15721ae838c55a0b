// Stand-in for Assembly-CSharp (Sons.Multiplayer.NetworkTransformLodManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class NetworkTransformLodManager : global::UnityEngine.MonoBehaviour
    {
        public NetworkTransformLodManager(nint pointer) : base(pointer) { }
        public NetworkTransformLodManager() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Multiplayer.TransformsBinder _transformsBinder;
        public global::UnityEngine.Transform _originalBoundTransform;
        public global::UnityEngine.Transform _proxyBoundTransform;
        public bool _isInitialized;
        public bool _currentlyBoundTransform;
        public global::UnityEngine.Rigidbody _cachedRigidbody;
        public bool _hasRigidbody;
        public bool _registeredLastUpdate;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetNetworkTransformBinder(global::Sons.Multiplayer.TransformsBinder arg0) {  }
    }
}
