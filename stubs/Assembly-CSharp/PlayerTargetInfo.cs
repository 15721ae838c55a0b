// Stand-in for Assembly-CSharp (the component playerScriptSetup.targetInfo points at): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerTargetInfo : global::UnityEngine.MonoBehaviour
{
    public PlayerTargetInfo(nint pointer) : base(pointer) { }
    public PlayerTargetInfo() : base(global::System.IntPtr.Zero) { }
    public bool inWater;
}
