// Stand-in for Assembly-CSharp (DirectionalTrigger): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DirectionalTrigger : global::UnityEngine.MonoBehaviour
{
    public DirectionalTrigger(nint pointer) : base(pointer) { }
    public DirectionalTrigger() : base(global::System.IntPtr.Zero) { }
    public global::FilterTriggerCollider _colliderA;
    public global::FilterTriggerCollider _colliderB;
    public bool _useInnerBoundary;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _trackedA;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _trackedB;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _toRemoveA;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _toRemoveB;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _trackedObjects;
    public global::Il2CppSystem.Collections.Generic.List<int> _trackedDirections;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _inTransitions;
    public global::Il2CppSystem.Action<global::UnityEngine.GameObject> _onExitedAEvent;
    public global::Il2CppSystem.Action<global::UnityEngine.GameObject> _onExitedBEvent;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdateManaged() {  }
}
