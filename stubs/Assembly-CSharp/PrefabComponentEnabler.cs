// Stand-in for Assembly-CSharp (PrefabComponentEnabler): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PrefabComponentEnabler : global::UnityEngine.MonoBehaviour
{
    public PrefabComponentEnabler(nint pointer) : base(pointer) { }
    public PrefabComponentEnabler() : base(global::System.IntPtr.Zero) { }
    public global::PrefabComponentEnabler.ComponentList ComponentsToEnable { get; set; }
}
