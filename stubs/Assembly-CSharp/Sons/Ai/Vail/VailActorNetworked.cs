// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailActorNetworked): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class VailActorNetworked : global::UnityEngine.MonoBehaviour
    {
        public VailActorNetworked(nint pointer) : base(pointer) { }
        public VailActorNetworked() : base(global::System.IntPtr.Zero) { }
        public global::BoltEntity entity;
        public global::BoltEntity _entity;
        public global::Sons.Ai.Vail.VailActor _vailActor;
    }
}
