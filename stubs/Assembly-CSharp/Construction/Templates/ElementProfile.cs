// Stand-in for Assembly-CSharp (Construction.Templates.ElementProfile): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction.Templates
{
    public partial class ElementProfile : global::UnityEngine.MonoBehaviour
    {
        public ElementProfile(nint pointer) : base(pointer) { }
        public ElementProfile() : base(global::System.IntPtr.Zero) { }
        public ushort _id;
        public bool _middleHoleProfile;
        public float _extremityToSnapPositionOffset;
        public bool _ignoreInElementsCount;
        public global::Construction.StructureElement Prefab { get; set; }
    }
}
