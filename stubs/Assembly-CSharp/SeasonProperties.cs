// Stand-in for Assembly-CSharp (SeasonProperties): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SeasonProperties : global::UnityEngine.MonoBehaviour
{
    public SeasonProperties(nint pointer) : base(pointer) { }
    public SeasonProperties() : base(global::System.IntPtr.Zero) { }
    public object _season;
}
