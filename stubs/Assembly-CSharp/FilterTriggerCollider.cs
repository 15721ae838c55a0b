// Stand-in for Assembly-CSharp (FilterTriggerCollider): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FilterTriggerCollider : global::UnityEngine.MonoBehaviour
{
    public FilterTriggerCollider(nint pointer) : base(pointer) { }
    public FilterTriggerCollider() : base(global::System.IntPtr.Zero) { }
    public object _layerMask;
    public string _tagFilter;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _trackedObjects;
    public global::Il2CppSystem.Action<global::UnityEngine.GameObject> _onEnter;
    public global::Il2CppSystem.Action<global::UnityEngine.GameObject> _onExit;
}
