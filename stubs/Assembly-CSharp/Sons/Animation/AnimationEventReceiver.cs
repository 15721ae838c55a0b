// Stand-in for Assembly-CSharp (Sons.Animation.AnimationEventReceiver): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation
{
    public partial class AnimationEventReceiver : global::UnityEngine.MonoBehaviour
    {
        public AnimationEventReceiver(nint pointer) : base(pointer) { }
        public AnimationEventReceiver() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Action OnRangeReload { get; set; }
        public global::Il2CppSystem.Action OnRangeShoot { get; set; }
        public global::Il2CppSystem.Action OnAttackStart { get; set; }
        public global::Il2CppSystem.Action OnAttackEnd { get; set; }
        public global::Il2CppSystem.Action OnItemLeavesHand { get; set; }
        public global::Il2CppSystem.Action OnItemShowRenderable { get; set; }
        public global::Il2CppSystem.Action OnItemHideRenderable { get; set; }
    }
}
