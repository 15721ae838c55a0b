// Stand-in for Assembly-CSharp (Construction.StructureElement): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public partial class StructureElement : global::UnityEngine.MonoBehaviour
    {
        public StructureElement(nint pointer) : base(pointer) { }
        public StructureElement() : base(global::System.IntPtr.Zero) { }
        public global::Construction.Templates.ElementProfile _profile;
        public global::UnityEngine.Vector3 _size;
    }
}
