// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailActor): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class VailActor : global::UnityEngine.MonoBehaviour
    {
        public VailActor(nint pointer) : base(pointer) { }
        public VailActor() : base() { }
        public global::Sons.Ai.Vail.VailActorNetworked _actorNetworked;
        public object _id;
        public int _worldSimUniqueId;
        public bool _isDead;
        public global::Sons.Ai.Vail.State _currentState;
        public global::Sons.Animation.Mae.MaeSequence _activeActionAsset;
        public global::Sons.Animation.Mae.MaeSequence _activeActionInstance;
        public global::Sons.Ai.Vail.VailActor.ActiveStimuliInfo _activeStimuli;
        public global::Sons.Weapon.DamageController _damageController;
        public int UniqueId { get; set; }
        public global::Sons.Ai.Vail.Thought _activeThought;
        public global::UnityEngine.Animator _animator;
        public global::Sons.Ai.Vail.StimuliTypes.GolfCartStimuli _golfCartStimuli;
        public global::Sons.Ai.Vail.MonoBehaviourStimuli _capturedStimuli;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Ai.Vail.MonoBehaviourStimuli> _recentlySeenStimuli;
        public global::VailStatsManager _statsManager;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Ai.Vail.State GetState() {  return default!; }
        public object _activeGroup;
        public bool _isFollowingSequence;
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppSystem.Object> _nextInSequence;
        public global::Sons.Ai.Vail.VailActorTypeId TypeId { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Ai.Vail.Group GetActiveGroup() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Ai.Vail.Thought GetActiveThought() {  return default!; }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Ai.Vail.MeleeWeapon> _meleeWeapons;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsDead() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsDying() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsRobbyInjured() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateActiveAction(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Tick(float arg0, float arg1, bool arg2, int arg3) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool UpdateActiveAction() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PerformAction(global::Sons.Ai.Vail.Group arg0, global::Sons.Ai.Vail.IStimuli arg1, global::Sons.Ai.Vail.Thought arg2, bool arg3) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ChooseNextAction(global::Sons.Ai.Vail.Priority arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Deactivate(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnActorEnabled() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDisable() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDeath() {  }
        public global::Sons.Ai.Vail.Priority CurrentThoughtPriority { get; set; }
        public partial class ActiveStimuliInfo : global::Il2CppSystem.Object
        {
            public ActiveStimuliInfo(nint pointer) : base(pointer) { }
            public ActiveStimuliInfo() : base(global::System.IntPtr.Zero) { }
            public bool _active;
            public bool _hasPosition;
            public global::UnityEngine.Vector3 _position;
            public global::UnityEngine.Transform _transform;
            public global::Il2CppSystem.Object Stimuli { get; set; }
            public global::Sons.Ai.Vail.IStimuli _stimuli;
            public global::Sons.Ai.Vail.MonoBehaviourStimuli _stimuliSource;
            public global::UnityEngine.Transform _lastKnownLocation;
        }
    }
}
