// Stand-in for Assembly-CSharp (BoltFactories): the Bolt state serializer ids the building profiles compare; each id stands for its own state.
public static partial class BoltFactories
{
    public const string StructureCraftingNodeState = "StructureCraftingNodeState";
    public const string ScrewStructureState = "ScrewStructureState";
    public const string ElectricDeviceScrewStructureState = "ElectricDeviceScrewStructureState";
}
