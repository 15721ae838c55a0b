// Stand-in for Assembly-CSharp (Sons.Gameplay.MuzzleFlash): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class MuzzleFlash : global::UnityEngine.MonoBehaviour
    {
        public MuzzleFlash(nint pointer) : base(pointer) { }
        public MuzzleFlash() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject _particlesInstance;
        public global::UnityEngine.GameObject _particlesPrefab;
        public bool _hideTempVisual;
        public bool _attached;
        public bool _linkedDestroy;
        public bool _autoFire;
        public float _particleLifetime;
        public float _detachAfter;
        public global::UnityEngine.GameObject _tempVisual;
    }
}
