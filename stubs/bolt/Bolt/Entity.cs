// Stand-in for bolt (Bolt.Entity): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Entity : global::Il2CppSystem.Object
    {
        public Entity(nint pointer) : base(pointer) { }
        public Entity() : base(global::System.IntPtr.Zero) { }
        public bool IsOwner { get; set; }
        public global::Bolt.IEntitySerializer Serializer { get; set; }
        public global::UnityEngine.Object UnityObject { get; set; }
        public global::Bolt.NetworkId NetworkId { get; set; }
        public bool IsAttached { get; set; }
        public global::BoltConnection Source { get; set; }
        public global::Bolt.PrefabId PrefabId { get; set; }
        public global::BoltConnection Controller { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RevokeControl(object arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AssignControl(global::BoltConnection arg0, object arg1) {  }
        /// <summary>
        /// Plain flag here; Bolt derives it from the HAS_CONTROL bit of Flags.
        /// </summary>
        public bool HasControl { get; set; }
        public bool IsSceneObject { get; set; }
        public bool IsFrozen { get; set; }
        public bool isAttached;
        public bool isOwner;
        public object source;
        public global::Bolt.NetworkId networkId;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Render() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Simulate() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ExecuteCommand() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ExecuteCommand(global::Bolt.Command arg0, bool arg1) {  }
        public int LastFrameReceived { get; set; }
        public int UpdateRate { get; set; }
        /// <summary>
        /// Empty here; Bolt's TakeControl gives the owner control of the entity.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void TakeControl() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReleaseControl() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Detach() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void TakeControlInternal() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReleaseControlInternal() {  }
    }
}
