// Stand-in for Assembly-CSharp (Sons.Inventory.VisualVariantItemInstanceModule): applying the variant to a controller: each visual's renderers take the chosen variant's material and mesh.
#nullable disable
namespace Sons.Inventory
{
    public partial class VisualVariantItemInstanceModule
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ApplyVariant(global::VisualVariantController controller)
        {
            foreach (var visual in controller._visuals)
            {
                var variant = visual._variants[global::System.Math.Max(0, _variantNum)];
                foreach (var renderer in new[] { visual._renderer }.Concat(visual._lods))
                {
                    renderer.sharedMaterial = variant._material;
                    if (variant._mesh != null) renderer.GetComponent<global::UnityEngine.MeshFilter>().sharedMesh = variant._mesh;
                }
            }
        }
    }
}
