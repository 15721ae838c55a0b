// Stand-in for Assembly-CSharp (playerScriptSetup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class playerScriptSetup : global::UnityEngine.MonoBehaviour
{
    public playerScriptSetup(nint pointer) : base(pointer) { }
    public playerScriptSetup() : base(global::System.IntPtr.Zero) { }
    public bool HitDetection { get; set; }
    public bool _HitDetection_k__BackingField;
}
