// Stand-in for Assembly-CSharp (PlayerZipLineAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerZipLineAction : global::UnityEngine.MonoBehaviour
{
    public PlayerZipLineAction(nint pointer) : base(pointer) { }
    public PlayerZipLineAction() : base(global::System.IntPtr.Zero) { }
    public bool IsOnZipLine { get; set; }
    public float _connectedHeightOffset;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnterZipLineMode(global::UnityEngine.Transform arg0, global::Sons.Gameplay.ZipLines.ZipLineController arg1) {  }
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _zipLineController;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnterZipLineMode() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DetachFromZipLine() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ExitZipLineMode() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DetachFromZipLine(global::UnityEngine.InputSystem.InputAction.CallbackContext arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ExitZipLineMode(global::Sons.Gameplay.ZipLines.ZiplineHook arg0) {  }
    public partial class _PreserveExitVelocity_d__17 : global::Sons.Gameplay.ZipLines.PlayerZipLineAction._PreserveExitVelocity_d__17
    {
        public _PreserveExitVelocity_d__17(nint pointer) : base(pointer) { }
        public _PreserveExitVelocity_d__17() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
        public new global::PlayerZipLineAction __4__this;
        public global::UnityEngine.Vector3 exitVelocity;
        public int __1__state;
        public float _t_5__2;
        public float _force_5__3;
    }
}
