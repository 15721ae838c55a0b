// Stand-in for Assembly-CSharp (Crest.OceanRenderer): the flow provider the server world checks; plain field.
#nullable disable
namespace Crest
{
    public partial class OceanRenderer
    {
        public global::Il2CppSystem.Object _FlowProvider_k__BackingField;
    }
}
