// Stand-in for Assembly-CSharp (ElectricDeviceScrewStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ElectricDeviceScrewStructure : global::UnityEngine.MonoBehaviour
{
    public ElectricDeviceScrewStructure(nint pointer) : base(pointer) { }
    public ElectricDeviceScrewStructure() : base(global::System.IntPtr.Zero) { }
    public global::Sons.Crafting.Structures.StructureRecipe _recipe;
    public global::Sons.Electricity.ElectricDevice _device;
}
