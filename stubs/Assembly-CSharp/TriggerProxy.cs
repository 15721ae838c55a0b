// Stand-in for Assembly-CSharp (TriggerProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TriggerProxy : global::UnityEngine.MonoBehaviour
{
    public TriggerProxy(nint pointer) : base(pointer) { }
    public TriggerProxy() : base(global::System.IntPtr.Zero) { }
    public bool _block;
    public string _tagFilter;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Collider> GetColliders() {  return default!; }
    public global::Il2CppSystem.Action<global::UnityEngine.Collider> TriggerEnterEvent { get; set; }
    public global::Il2CppSystem.Action<global::UnityEngine.Collider> TriggerExitEvent { get; set; }
    public global::Il2CppSystem.Action<global::UnityEngine.Collider> TriggerStayEvent { get; set; }
}
