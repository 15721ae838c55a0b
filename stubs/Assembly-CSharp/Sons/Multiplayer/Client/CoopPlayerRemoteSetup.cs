// Stand-in for Assembly-CSharp (Sons.Multiplayer.Client.CoopPlayerRemoteSetup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer.Client
{
    public partial class CoopPlayerRemoteSetup : global::UnityEngine.MonoBehaviour
    {
        public CoopPlayerRemoteSetup(nint pointer) : base(pointer) { }
        public CoopPlayerRemoteSetup() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Animator _playerAnimator;
        public global::BoltEntity entity;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _visibilityLinkedGameObjects;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _activeLinkedObjects;
        public global::Il2CppSystem.Object _bodyDamageCollider;
        public global::BoltEntity _entity;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.ItemInstance> _equippedItemInstances;
        public int Length { get; set; }
        public object this[int index] { get => default!; set { } }
    }
}
