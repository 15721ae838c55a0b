// Stand-in for Assembly-CSharp (playerHitReactions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class playerHitReactions : global::UnityEngine.MonoBehaviour
{
    public playerHitReactions(nint pointer) : base(pointer) { }
    public playerHitReactions() : base(global::System.IntPtr.Zero) { }
    public bool doingExplodeShake;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Awake() {  }
    public partial class _doHardfallRoutine_d__19 : global::Il2CppSystem.Object
    {
        public _doHardfallRoutine_d__19(nint pointer) : base(pointer) { }
        public _doHardfallRoutine_d__19() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _enableExplodeCamera_d__11 : global::Il2CppSystem.Object
    {
        public _enableExplodeCamera_d__11(nint pointer) : base(pointer) { }
        public _enableExplodeCamera_d__11() : base(global::System.IntPtr.Zero) { }
    }
    public partial class _enablePushBack_d__22 : global::Il2CppSystem.Object
    {
        public _enablePushBack_d__22(nint pointer) : base(pointer) { }
        public _enablePushBack_d__22() : base(global::System.IntPtr.Zero) { }
    }
}
