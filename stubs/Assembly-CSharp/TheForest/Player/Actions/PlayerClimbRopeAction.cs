// Stand-in for Assembly-CSharp (TheForest.Player.Actions.PlayerClimbRopeAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Player.Actions
{
    public partial class PlayerClimbRopeAction : global::UnityEngine.MonoBehaviour
    {
        public PlayerClimbRopeAction(nint pointer) : base(pointer) { }
        public PlayerClimbRopeAction() : base(global::System.IntPtr.Zero) { }
        public bool _isClimbing;
        public global::UnityEngine.Transform _currentRopeRoot;
        public global::UnityEngine.Transform _bottomTriggerTr;
        public global::UnityEngine.Object _player;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool CheckForCeiling(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnterClimbRopeFromBottom(global::Bolt.activateClimb arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnterClimbRopeFromTop(global::Bolt.activateClimbTop arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool ExitClimbRopeAtBottom(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ExitClimbRopeAtTop(global::UnityEngine.Transform arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void resetClimbRope() {  }
    }
}
