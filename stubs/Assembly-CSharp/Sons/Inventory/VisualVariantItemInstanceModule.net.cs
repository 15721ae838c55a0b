// Stand-in for Assembly-CSharp (Sons.Inventory.VisualVariantItemInstanceModule): applying the variant to a controller; the stand-in changes nothing.
#nullable disable
namespace Sons.Inventory
{
    public partial class VisualVariantItemInstanceModule
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ApplyVariant(global::VisualVariantController controller) {  }
    }
}
