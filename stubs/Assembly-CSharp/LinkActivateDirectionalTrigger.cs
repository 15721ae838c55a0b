// Stand-in for Assembly-CSharp (LinkActivateDirectionalTrigger): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class LinkActivateDirectionalTrigger : global::UnityEngine.MonoBehaviour
{
    public LinkActivateDirectionalTrigger(nint pointer) : base(pointer) { }
    public LinkActivateDirectionalTrigger() : base(global::System.IntPtr.Zero) { }
    public global::LinkActivateDirectionalTrigger _controllerTrigger;
    public bool _mirror;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _onEnterActivate;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _onEnterDeactivate;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _onExitActivate;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _onExitDeactivate;
}
