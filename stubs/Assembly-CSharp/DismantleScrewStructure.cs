// Stand-in for Assembly-CSharp (DismantleScrewStructure): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class DismantleScrewStructure : global::Bolt.Event
{
    public DismantleScrewStructure(nint pointer) : base(pointer) { }
    static DismantleScrewStructure() => global::NativeGameClass.Register<DismantleScrewStructure>();
    public DismantleScrewStructure() : base(global::NativeGameClass.New<DismantleScrewStructure>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetStructureNetworkIdValue() { return TargetStructureNetworkId; }
    public global::Bolt.NetworkId TargetStructureNetworkId { get; set; }
}
