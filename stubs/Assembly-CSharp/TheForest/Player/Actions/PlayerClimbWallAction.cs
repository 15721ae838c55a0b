// Stand-in for Assembly-CSharp (TheForest.Player.Actions.PlayerClimbWallAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Player.Actions
{
    public partial class PlayerClimbWallAction : global::UnityEngine.MonoBehaviour
    {
        public PlayerClimbWallAction(nint pointer) : base(pointer) { }
        public PlayerClimbWallAction() : base(global::System.IntPtr.Zero) { }
        public bool doingClimb;
        public global::UnityEngine.Object _player;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void enterClimbWall(global::UnityEngine.Transform arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void enterClimbWallTop(global::UnityEngine.Transform arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void exitClimbWallGround() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void exitClimbWallTop(global::UnityEngine.Transform arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void resetClimbWall() {  }
    }
}
