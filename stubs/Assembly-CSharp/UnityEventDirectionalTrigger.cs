// Stand-in for Assembly-CSharp (UnityEventDirectionalTrigger): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class UnityEventDirectionalTrigger : global::Il2CppSystem.Object
{
    public UnityEventDirectionalTrigger(nint pointer) : base(pointer) { }
    public UnityEventDirectionalTrigger() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.Component _source;
}
