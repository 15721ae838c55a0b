// Stand-in for Assembly-CSharp (PlayerGatheringAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerGatheringAction : global::Il2CppSystem.Object
{
    public PlayerGatheringAction(nint pointer) : base(pointer) { }
    public PlayerGatheringAction() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnHeldItemChanged(object arg0, object arg1) {  }
    public bool _isRemote;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReplicateHeldItem(object arg0, object arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDestroy() {  }
    public partial class LocatorSide : global::Il2CppSystem.Object
    {
        public LocatorSide(nint pointer) : base(pointer) { }
        public LocatorSide() : base(global::System.IntPtr.Zero) { }
        public static global::PlayerGatheringAction.LocatorSide Right { get; set; }
        public static global::PlayerGatheringAction.LocatorSide Left { get; set; }
    }
}
