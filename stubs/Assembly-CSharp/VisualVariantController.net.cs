// Stand-in for Assembly-CSharp (VisualVariantController.Visual, VisualVariantController.Variant): one variant-switched visual and its variants; plain fields.
#nullable disable
public partial class VisualVariantController
{
    public partial class Visual : global::Il2CppSystem.Object
    {
        public Visual(nint pointer) : base(pointer) { }
        public Visual() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::VisualVariantController.Variant> _variants;
        public global::UnityEngine.Renderer _renderer;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.Renderer> _lods;
    }

    public partial class Variant : global::Il2CppSystem.Object
    {
        public Variant(nint pointer) : base(pointer) { }
        public Variant() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Material _material;
        public global::UnityEngine.Mesh _mesh;
    }
}
