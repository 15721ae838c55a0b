// Stand-in for Assembly-CSharp (Sons.Ai.Vail.Group): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class Group : global::UnityEngine.MonoBehaviour
    {
        public Group(nint pointer) : base(pointer) { }
        public Group() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void TryRunThought(global::Sons.Ai.Vail.Thought arg0, global::Sons.Ai.Vail.VailActor arg1, bool arg2, bool arg3) {  }
    }
}
