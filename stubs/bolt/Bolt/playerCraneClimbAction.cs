// Stand-in for bolt (Bolt.playerCraneClimbAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class playerCraneClimbAction : global::UnityEngine.MonoBehaviour
    {
        public playerCraneClimbAction(nint pointer) : base(pointer) { }
        public playerCraneClimbAction() : base(global::System.IntPtr.Zero) { }
        public bool _onCrane;
        public global::UnityEngine.Transform _triggerTr;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnterCraneClimb(global::UnityEngine.Transform arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ExitCraneClimb() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ForceCraneReset() {  }
    }
}
