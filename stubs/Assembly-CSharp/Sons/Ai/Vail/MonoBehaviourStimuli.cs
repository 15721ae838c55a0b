// Stand-in for Assembly-CSharp (Sons.Ai.Vail.MonoBehaviourStimuli): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class MonoBehaviourStimuli : global::UnityEngine.MonoBehaviour
    {
        public MonoBehaviourStimuli(nint pointer) : base(pointer) { }
        public MonoBehaviourStimuli() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Collider _transform;
    }
}
