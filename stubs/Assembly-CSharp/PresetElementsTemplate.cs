// Stand-in for Assembly-CSharp (PresetElementsTemplate): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PresetElementsTemplate : global::UnityEngine.MonoBehaviour
{
    public PresetElementsTemplate(nint pointer) : base(pointer) { }
    public PresetElementsTemplate() : base(global::System.IntPtr.Zero) { }
    public object _elementsTr;
    public object _elementsOverride;
}
