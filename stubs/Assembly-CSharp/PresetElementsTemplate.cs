// Stand-in for Assembly-CSharp (PresetElementsTemplate): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PresetElementsTemplate : global::UnityEngine.MonoBehaviour
{
    public PresetElementsTemplate(nint pointer) : base(pointer) { }
    public PresetElementsTemplate() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.Transform> _elementsTr;
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Construction.StructureElement> _elementsOverride;
}
