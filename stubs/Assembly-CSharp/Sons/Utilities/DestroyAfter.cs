// Stand-in for Assembly-CSharp (Sons.Utilities.DestroyAfter): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Utilities
{
    public partial class DestroyAfter : global::Il2CppSystem.Object
    {
        public DestroyAfter(nint pointer) : base(pointer) { }
        public DestroyAfter() : base(global::System.IntPtr.Zero) { }
        public bool _randomizeDelayTime;
        public float _destroyTime;
        public float _destroyDistance;
        public bool _useUnscaledTime;
        public bool _ignoreIfChildOfAttachedBoltEntity;
        public bool _despawnFromPool;
        public bool _destroyOnDisable;
        public string _poolName;
    }
}
